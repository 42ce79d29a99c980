/*
 * Stand-in for Windows' advapi32.dll calls, done natively over the process's Unix groups
 * (group g is the SID S-1-5-32-g). Only the SID and token functions the plug-in calls.
 */
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    uint8_t Revision, SubAuthorityCount, IdentifierAuthority[6];
    uint32_t SubAuthority[];
} SID;
typedef struct { void *Sid; int32_t Attributes; } SID_AND_ATTRIBUTES;
typedef struct { uint32_t GroupCount; SID_AND_ATTRIBUTES Groups[]; } TOKEN_GROUPS;

#define TOKEN_GROUPS_CLASS 2
#define GROUP_ENABLED 7 /* SE_GROUP_MANDATORY | SE_GROUP_ENABLED_BY_DEFAULT | SE_GROUP_ENABLED */
#define GROUP_SID_SIZE (sizeof(SID) + 2 * sizeof(uint32_t))

int AllocateAndInitializeSid(const uint8_t *authority, uint8_t count, uint32_t s0, uint32_t s1,
        uint32_t s2, uint32_t s3, uint32_t s4, uint32_t s5, uint32_t s6, uint32_t s7, SID **sid)
{
    uint32_t sub[8] = { s0, s1, s2, s3, s4, s5, s6, s7 };
    SID *p;

    if (!authority || !sid || count < 1 || count > 8 || !(p = malloc(sizeof(SID) + count * 4))) {
        errno = EINVAL;
        return 0;
    }
    p->Revision = 1;
    p->SubAuthorityCount = count;
    memcpy(p->IdentifierAuthority, authority, 6);
    memcpy(p->SubAuthority, sub, count * 4);
    *sid = p;
    return 1;
}

void *FreeSid(SID *sid)
{
    free(sid);
    return NULL;
}

int IsValidSid(const SID *sid)
{
    return sid && sid->Revision == 1 && sid->SubAuthorityCount <= 15;
}

/* Revision, count and authority are the first 8 bytes; the sub-authorities follow. */
int EqualSid(const SID *a, const SID *b)
{
    return IsValidSid(a) && IsValidSid(b) && !memcmp(a, b, sizeof(SID) + a->SubAuthorityCount * 4);
}

/* TokenGroups only: the count, the SID_AND_ATTRIBUTES array, then the SIDs it points to. */
int GetTokenInformation(void *token, int cls, TOKEN_GROUPS *info, uint32_t length, uint32_t *needed)
{
    int n = getgroups(0, NULL), i;
    size_t size;
    gid_t *gids;
    SID *sid;

    (void)token;
    if (cls != TOKEN_GROUPS_CLASS || n < 0) {
        errno = EINVAL;
        return 0;
    }
    size = offsetof(TOKEN_GROUPS, Groups) + n * (sizeof(SID_AND_ATTRIBUTES) + GROUP_SID_SIZE);
    if (needed)
        *needed = size;
    if (!info || length < size) {
        errno = ERANGE;
        return 0;
    }
    if (!(gids = malloc((n + 1) * sizeof(gid_t))) || getgroups(n, gids) != n) {
        free(gids);
        errno = EAGAIN;
        return 0;
    }
    info->GroupCount = n;
    sid = (SID *)&info->Groups[n];
    for (i = 0; i < n; i++) {
        sid->Revision = 1;
        sid->SubAuthorityCount = 2;
        memcpy(sid->IdentifierAuthority, "\0\0\0\0\0\5", 6);
        sid->SubAuthority[0] = 32;
        sid->SubAuthority[1] = gids[i];
        info->Groups[i].Sid = sid;
        info->Groups[i].Attributes = GROUP_ENABLED;
        sid = (SID *)((char *)sid + GROUP_SID_SIZE);
    }
    free(gids);
    return 1;
}
