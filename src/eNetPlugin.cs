/*
 * Plugs a user control into a host framework, tracks the on/off and connection state of a separate
 * tray window, and turns that state into the hover image, tooltip and form image the host shows.
 * The state arrives in two ways: the tray posts window messages that WndProc handles, and a
 * WinForms timer polls for the tray window and for a running service. Each visual change is
 * reported through the OnUpdateApp handler. The main page and the widget are created lazily, and
 * each posts a message to the other when it appears or goes away. This control's window handle and
 * the page's handle are written to the current user's registry. Optional logging to a shared file
 * is switched on by a machine-wide registry value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Drawing.Design;
using System.Threading;
using System.ServiceProcess;

using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

using Alririo.Empowering.Framework.Interface;
using Alririo.Empowering.Windows.Forms;
using Alririo.Empowering.Windows.Forms.Util;
using eNet.Resources;
using MultiLanguage;

namespace eNet
{
    public class eNetPlugin : Alririo.Empowering.Windows.Forms.UserControl, IPlugin
    {
        /// <summary>
        /// Used only as the SizeConst of TOKEN_GROUPS.Groups. IsGuestUser reads the array by
        /// pointer arithmetic for GroupCount entries, so this size limits neither how many groups
        /// are read nor the buffer, which comes from GetTokenInformation.
        /// </summary>
        public const int ANYSIZE_ARRAY = 100;
        /// <summary>
        /// Values for the sixth byte of a SID identifier authority. In the shown code only
        /// SECURITY_NT_AUTHORITY is used, together with SECURITY_BUILTIN_DOMAIN_RID and
        /// DOMAIN_ALIAS_RID_GUESTS, to build the built-in Guests SID S-1-5-32-546.
        /// </summary>
        public const int SECURITY_NULL_SID_AUTHORITY = 0;
        public const int SECURITY_WORLD_SID_AUTHORITY = 1;
        public const int SECURITY_LOCAL_SID_AUTHORITY = 2;
        public const int SECURITY_CREATOR_SID_AUTHORITY = 3;
        public const int SECURITY_NT_AUTHORITY = 5;
        public const int SECURITY_BUILTIN_DOMAIN_RID = 32;
        public const int DOMAIN_ALIAS_RID_ADMINS = 544;
        public const int DOMAIN_ALIAS_RID_USERS = 545;
        public const int DOMAIN_ALIAS_RID_GUESTS = 546;
        public const int DOMAIN_ALIAS_RID_POWER_USERS = 547;
        public const int DOMAIN_ALIAS_RID_ACCOUNT_OPS = 548;
        public const int DOMAIN_ALIAS_RID_SYSTEM_OPS = 549;
        public const int DOMAIN_ALIAS_RID_PRINT_OPS = 550;
        public const int DOMAIN_ALIAS_RID_BACKUP_OPS = 551;
        public const int DOMAIN_ALIAS_RID_REPLICATOR = 552;
        public const int DOMAIN_ALIAS_RID_RAS_SERVERS = 553;
        public const int DOMAIN_ALIAS_RID_PREW2KCOMPACCESS = 554;
        public const int DOMAIN_ALIAS_RID_REMOTE_DESKTOP_USERS = 555;
        public const int DOMAIN_ALIAS_RID_NETWORK_CONFIGURATION_OPS = 556;
        public const int DOMAIN_ALIAS_RID_INCOMING_FOREST_TRUST_BUILDERS = 557;
        public const int DOMAIN_ALIAS_RID_MONITORING_USERS = 558;
        public const int DOMAIN_ALIAS_RID_LOGGING_USERS = 559;
        public const int DOMAIN_ALIAS_RID_AUTHORIZATIONACCESS = 560;
        public const int DOMAIN_ALIAS_RID_TS_LICENSE_SERVERS = 561;
        public const int DOMAIN_ALIAS_RID_DCOM_USERS = 562;
        public const int DOMAIN_ALIAS_RID_IUSERS = 568;
        public const int DOMAIN_ALIAS_RID_CRYPTO_OPERATORS = 569;
        public const int DOMAIN_ALIAS_RID_CACHEABLE_PRINCIPALS_GROUP = 571;
        public const int DOMAIN_ALIAS_RID_NON_CACHEABLE_PRINCIPALS_GROUP = 572;

        /// <summary>
        /// Numbering starts at 1 to match the Windows enumeration, so TokenGroup is 2, the class
        /// under which GetTokenInformation returns a TOKEN_GROUPS buffer.
        /// </summary>
        public enum TOKEN_INFORMATION_CLASS : int
        {
            TokenUser = 1,
            TokenGroup,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId,
            TokenGroupsAndPrivileges,
            TokenSessionReference,
            TokenSandBoxInert,
            TokenAuditPolicy,
            TokenOrigin,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TOKEN_USER
        {
            public SID_AND_ATTRIBUTES User;
        }

        /// <summary>
        /// Called twice in IsGuestUser: first with a null, zero-length buffer to learn the required
        /// size in ReturnLength, then with a buffer of that size.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern bool GetTokenInformation(IntPtr TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass, IntPtr TokenInformation, UInt32 TokenInformationLength, out UInt32 ReturnLength);

        /// <summary>
        /// Builds a SID from a six-byte authority and the first nSubAuthorityCount of the eight
        /// sub-authority values, ignoring the rest. The SID returned in pSid must be released with
        /// FreeSid.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern bool AllocateAndInitializeSid(
            ref SID_IDENTIFIER_AUTHORITY pIdentifierAuthority,
            byte nSubAuthorityCount,
            Int32 dwSubAuthority0, Int32 dwSubAuthority1,
            Int32 dwSubAuthority2, Int32 dwSubAuthority3,
            Int32 dwSubAuthority4, Int32 dwSubAuthority5,
            Int32 dwSubAuthority6, Int32 dwSubAuthority7,
            out IntPtr pSid);

        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern IntPtr FreeSid(IntPtr pSid);

        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern bool ConvertSidToStringSid(IntPtr Sid, [MarshalAs(UnmanagedType.LPTStr)] string StringSid);

        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern bool EqualSid(IntPtr pSid1, IntPtr pSid2);

        /// <summary>
        /// Returns false for a zero pointer, which is how IsGuestUser detects that
        /// AllocateAndInitializeSid produced nothing.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern bool IsValidSid(IntPtr pSid);

        /// <summary>
        /// Returns true only when the built-in Guests SID appears in the group list of the current
        /// Windows identity's token. Any failure along the way (size query, SID creation, second
        /// query) ends in false.
        /// </summary>
        public static bool IsGuestUser
        {
            get
            {
                uint dwLength = 0;
                bool result = false;

                // The principal policy applies to the whole AppDomain. The code below reads the
                // identity directly through WindowsIdentity.GetCurrent, not through
                // Thread.CurrentPrincipal.
                AppDomain myDomain = Thread.GetDomain();

                myDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);

                using (WindowsIdentity wi = WindowsIdentity.GetCurrent())
                {
                    //Get Identity Privileges
                    dwLength = 0;

                    // The null buffer makes this call report the needed size in dwLength. Its
                    // result is overwritten by the second call, so its failure is expected.
                    result = GetTokenInformation(wi.Token, TOKEN_INFORMATION_CLASS.TokenGroup, IntPtr.Zero, dwLength, out dwLength);

                    // Freed on both exits: just before returning true inside the loop, and after
                    // the loop otherwise.
                    IntPtr tgPtr = Marshal.AllocHGlobal((int)dwLength);

                    SID_IDENTIFIER_AUTHORITY NtAuthority = new SID_IDENTIFIER_AUTHORITY();
                    // The authority is six bytes, most significant first, so only the last byte
                    // carries the value 5 (NT authority). With sub-authorities 32 and 546 the SID
                    // is S-1-5-32-546.
                    NtAuthority.value = new byte[] { 0, 0, 0, 0, 0, SECURITY_NT_AUTHORITY };
                    IntPtr Guest = IntPtr.Zero;
                    AllocateAndInitializeSid(ref NtAuthority, 2,
                                  SECURITY_BUILTIN_DOMAIN_RID, DOMAIN_ALIAS_RID_GUESTS,
                                  0, 0, 0, 0, 0, 0, out Guest);

                    // If AllocateAndInitializeSid failed, Guest stays zero, IsValidSid returns
                    // false and the token groups are never read.
                    if (IsValidSid(Guest))
                    {
                        result = GetTokenInformation(wi.Token,
                            TOKEN_INFORMATION_CLASS.TokenGroup, tgPtr, dwLength, out dwLength);

                        if (result)
                        {
                            // A TOKEN_GROUPS buffer starts with a 32-bit count. The array's start
                            // comes from OffsetOf, not from a fixed 4, because SID_AND_ATTRIBUTES
                            // holds a pointer. That puts the array at offset 4 in a 32-bit process
                            // and 8 in a 64-bit one.
                            UInt32 GroupCount = (UInt32)Marshal.ReadInt32(tgPtr);
                            IntPtr pSID_AND_ATTRIBUTES = (IntPtr)((Int64)tgPtr + (Int64)Marshal.OffsetOf(typeof(TOKEN_GROUPS), "Groups"));

                            for (UInt32 i = 0; i < GroupCount; i++)
                            {
                                // The Sid pointers point into tgPtr's memory, so they must be
                                // compared before tgPtr is freed.
                                SID_AND_ATTRIBUTES saa = (SID_AND_ATTRIBUTES)Marshal.PtrToStructure(
                                                pSID_AND_ATTRIBUTES, typeof(SID_AND_ATTRIBUTES));

                                if (IsValidSid(saa.Sid) && EqualSid(saa.Sid, Guest))
                                {
                                    // Both buffers are released before the early return, since the
                                    // cleanup after the loop is skipped on this path.
                                    FreeSid(Guest);
                                    Marshal.FreeHGlobal(tgPtr);
                                    return true;
                                }

                                // Step by the managed-computed struct size: 8 bytes in a 32-bit
                                // process (4 + 4), 16 in a 64-bit one (8 + 4, padded to pointer
                                // alignment).
                                pSID_AND_ATTRIBUTES = (IntPtr)((Int64)pSID_AND_ATTRIBUTES + Marshal.SizeOf(typeof(SID_AND_ATTRIBUTES)));
                            }

                        }
                    }

                    Marshal.FreeHGlobal(tgPtr);
                    FreeSid(Guest);
                }

                // Reached when the SID or token query failed, or when no group matched.
                return false;
            }

        }

        /// <summary>
        /// Mirrors the Windows SID_AND_ATTRIBUTES layout. Its size and alignment drive the pointer
        /// walk in IsGuestUser.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public Int32 Attributes;
        }

        /// <summary>
        /// Marshaled as exactly six inline bytes, matching the native six-byte authority.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SID_IDENTIFIER_AUTHORITY
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] value;
        }
    
        /// <summary>
        /// Used only through Marshal.OffsetOf to find where Groups begins in the native buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct TOKEN_GROUPS
        {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 GroupCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ANYSIZE_ARRAY)]
            public SID_AND_ATTRIBUTES[] Groups;
        }  

        /// <summary>
        /// Used by createCursor to load the drag cursor from cursorFile, which is looked up under
        /// the install path's res folder.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadCursorFromFile(string str);
        private readonly string cursorFile = "eNM.cur";

        /// <summary>
        /// getTrayHandle passes a null class name, so any top-level window whose title matches
        /// exactly is returned.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow([MarshalAs(UnmanagedType.LPTStr)] string className, [MarshalAs(UnmanagedType.LPTStr)] string windowName);

        [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Queues the message and returns without waiting for the target window. Every cross-window
        /// notification in this class uses it.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	    public static extern int PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Key under which SetRegValue stores the window handles. It is opened, not created, so it
        /// must already exist.
        /// </summary>
        private const string REG_ROOT_PATH = @"SOFTWARE\Alririo\Empowering Technology 2.5\Framework\Plugins\eNet";
        /// <summary>
        /// The value "UI" under this machine-wide key switches logging on when non-zero.
        /// </summary>
        private const string REG_LOG_PATH = @"SOFTWARE\Alririo\Empowering Technology 2.5\Log\eNet";
        /// <summary>
        /// Holds "AppearanceChange", read by IsAspire, and "BaseFolder", the root of the log
        /// directory.
        /// </summary>
        private const string REG_ETF_PATH = @"SOFTWARE\Alririo\Empowering Technology 2.5\Framework"; 

        /// <summary>
        /// Value names written as DWORDs: this control's handle (in the constructor) and the page's
        /// eNet handle (in AppPage).
        /// </summary>
        private const string REG_VAL_PLUGIN_HANDLE = @"HWND_Plugin";
        private const string REG_VAL_UI_HANDLE = @"HWND_MainUI";

        /// <summary>
        /// Mode 0 writes under HKEY_CURRENT_USER and any other mode under HKEY_LOCAL_MACHINE; both
        /// callers here pass 0. A missing key means nothing is written and no error is raised. The
        /// handle is stored through ToInt32, so it must fit 32 bits.
        /// </summary>
        private void SetRegValue(int Mode, string key, int value)
        {
            RegistryKey subKey;
            string strRegPath = REG_ROOT_PATH;

            if (Mode == 0)
            {
                subKey = Registry.CurrentUser.OpenSubKey(strRegPath, true);
            }
            else
            {
                subKey = Registry.LocalMachine.OpenSubKey(strRegPath, true);
            }

            if (subKey != null)
            {
                subKey.SetValue(key, value, RegistryValueKind.DWord);
                subKey.Close();
            }
        }

        #region Members
        //mode define
        public enum ALRIRIO_eNET_LAUNCH_BAR_STATE
        {
            eNetConnected = 0,
            eNetConnecting,
            eNetDisconnected,
            eNetDisable,
            eNetOff
        };
        
        /// <summary>
        /// Starting at eNetOff means the first queryTrayStatus that finds the tray moves the state
        /// to eNetDisconnected and refreshes the visuals.
        /// </summary>
        ALRIRIO_eNET_LAUNCH_BAR_STATE m_eNetState = ALRIRIO_eNET_LAUNCH_BAR_STATE.eNetOff;
        private string szeNetDisable = "";
        private string szeNetConnecting = "";  

        /// <summary>
        /// Cached once in the constructor; chooses which form text image AppFormTextImage returns.
        /// </summary>
        private bool m_bIsAspire = false;

        /// <summary>
        /// Reads AppearanceChange from the machine-wide framework key and is true only when the
        /// value parses to 1. A missing value makes ToString throw, and non-numeric text makes
        /// Convert throw. Both are caught and give false.
        /// </summary>
        public static bool IsAspire {
            get
            {
                int flag = 0;
                try
                {
                    RegistryKey reg_aspire_VAL = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REG_ETF_PATH);
                    if (reg_aspire_VAL != null)
                    {
                        flag = Convert.ToInt32(reg_aspire_VAL.GetValue("AppearanceChange").ToString());
                        reg_aspire_VAL.Close();
                    }
                }
                catch
                {
                    flag = 0;
                }
                if (flag == 1)
                {
                    return true;
                }
                return false;
            }
        }

        // File for Log
        string szLogFile;
        /// <summary>
        /// When false, writelog returns at once, so mtLogFile, which exists only when logging is
        /// on, is never touched while null.
        /// </summary>
        bool bEnableLog;
        Mutex mtLogFile;

        /// <summary>
        /// Any non-zero "UI" value enables logging. A missing key gives false directly. A missing
        /// value (null cannot be unboxed to int) or a non-DWORD value throws inside the try, is
        /// swallowed, and also gives false.
        /// </summary>
        private bool GetLogValue()
        {
	        int fLog=0;
	        try
	        {
                RegistryKey baseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REG_LOG_PATH);
		        if(baseKey!=null)
		        {
                    fLog = (int)baseKey.GetValue("UI");
			        baseKey.Close();
		        }
	        }
	        catch{}
	        if(fLog==0)
	        {
		        return false;
	        }
	        else
	        {
		        return true;
	        }
        }

        /// <summary>
        /// Returns BaseFolder with "\Logs" appended, for example "D:\App" becomes "D:\App\Logs". It
        /// returns an empty string when the key or value is missing, and the constructor treats
        /// that as "logging off".
        /// </summary>
        private string GetLogPath()
        {
            string strLogPath = string.Empty;

            try
            {
                RegistryKey baseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REG_ETF_PATH);

                if (baseKey != null)
                {
                    strLogPath = baseKey.GetValue("BaseFolder").ToString();
                    strLogPath += "\\Logs";
                    baseKey.Close();
                }
            }
            catch
            {
            }

            return strLogPath;
        }
    
        /// <summary>
        /// Each call opens the file in append mode (creating it if needed), writes one block of
        /// header, timestamp, message and separator lines, then closes it. The named mutex
        /// serializes writers across every process that opens it. It is released in finally even if
        /// the write throws, and the exception still reaches the caller.
        /// </summary>
        private void writelog(string msg)
        {
            if(bEnableLog)
            {
                mtLogFile.WaitOne();
                StreamWriter sw;
                try
                {
                    sw=File.AppendText(szLogFile);
                    if(sw!=null)
                    {
                        sw.Write("\r\nLog Entry : ");
                        // Writes the long date, the long time and the millisecond count, so
                        // entries within the same second can be told apart.
                        sw.WriteLine("{0} {1}:{2}",DateTime.Now.ToLongDateString(),DateTime.Now.ToLongTimeString(),DateTime.Now.Millisecond.ToString());
                        sw.WriteLine("  :");
                        sw.WriteLine("  :{0}",msg);
                        sw.WriteLine("-------------------------------");

                        sw.Flush();
                        sw.Close();
                    }
                }
                finally
                {
                    mtLogFile.ReleaseMutex();
                }
            }
        }        
        #endregion

        #region Variables
        private string szeNetConnected;
        private string szeNetDisconnected;
        private string szeNetOff;
        private string toolTip;
        /// <summary>
        /// Both widget and appPage are built lazily by their getters and reset to null by their
        /// Disposed handlers. Each getter tells the new object whether the other one exists.
        /// </summary>
        eNetWidget widget;
        MainControl appPage;
        /// <summary>
        /// Holds Icon1, Icon2 and Icon3 in that order. Getters treat it as stale and rebuild it
        /// when it is null or holds fewer than three buttons.
        /// </summary>
        ArrayList appFuncBtns;
        private readonly string appName = "Alririo eNet Management";
        /// <summary>
        /// Sent as UpdateEventArgs.ID so the host knows which plugin raised an update.
        /// </summary>
        private readonly int id = 4000;
        private readonly int order = 1000;
        private readonly AppFeatureCollection appFeatures = new AppFeatureCollection();
        private readonly Version version = typeof(eNetPlugin).Assembly.GetName().Version;

        /// <summary>
        /// Polls the tray and the service: every 60 s while the service runs, otherwise every 3 s
        /// after construction and every 5 s after the service stops.
        /// </summary>
        private System.Windows.Forms.Timer         UpdateTimer = new System.Windows.Forms.Timer();        
        /// <summary>
        /// Holds exactly one image. updateStatus replaces it by removing index 0 and adding the new
        /// one, which relies on the constructor having added the first image.
        /// </summary>
        private AlphaImageList    appHoverImage = new AlphaImageList();

        private CMultiLang multiLangText = new CMultiLang();

        /// <summary>
        /// Refreshed on every queryTrayStatus call; zero while no tray window is found.
        /// </summary>
        private IntPtr hwd_Tray = IntPtr.Zero;

        private Cursor appDNDCursor;

        /// <summary>
        /// Reset to null by AppFunBtn_Disposed, which tells buildAppFunButtonList to create a new
        /// button; the message handlers skip null buttons.
        /// </summary>
        private ImageRadio Icon1 = null;
        private ImageRadio Icon2 = null;
        private ImageRadio Icon3 = null;
        #endregion

        #region Constructor and Destructor

        /// <summary>
        /// Order matters. Logging is set up first so later writelog calls can use the file. The
        /// initial Off visuals are seeded before queryTrayStatus may call updateStatus, which
        /// removes the existing hover image. Reading this.Handle creates the window handle, which
        /// queryTrayStatus posts to the tray and which is then stored in the registry.
        /// </summary>
        public eNetPlugin() 
        {
	        bEnableLog=GetLogValue();
	        if(bEnableLog)
	        {
                string strLogPath = GetLogPath();

                if (strLogPath != string.Empty)
                {
                    if (!Directory.Exists(strLogPath))
                    {
                        Directory.CreateDirectory(strLogPath);   
                    }

                    // Gives one log per domain and user, for example
                    // "<BaseFolder>\Logs\eNet_Plugin_CORP_jdoe.log".
                    szLogFile = strLogPath + "\\eNet_Plugin_" + Environment.UserDomainName + "_" + Environment.UserName + ".log";       
                    // Named, so the lock is shared by every process using the same name, not just
                    // this instance.
                    mtLogFile = new Mutex(false, "eNetPluginLogFileMutex");
                    writelog("Enter eNetPlugin()");
                }
                else
                {
                    // No base folder means no log file name, so logging stays off and mtLogFile
                    // stays null.
                    bEnableLog = false;
                }
	        }   
	        // init string
	        szeNetConnected = multiLangText.getText("IDS_BALLOON_STR03");
	        szeNetDisconnected = multiLangText.getText("IDS_BALLOON_STR04");
            szeNetOff = multiLangText.getText("TAG_WIDGET_DISABLED_LABEL");
            szeNetConnecting = multiLangText.getText("IDS_BALLOON_CONNECTING");
            szeNetDisable = multiLangText.getText("IDS_BALLOON_DISABLE");
			
            // Matches the starting eNetOff state; updateStatus replaces it when the state changes.
            toolTip = szeNetOff;
            
            m_bIsAspire = IsAspire;
            appFeatures.Add(AppFeature.Function);
            appFeatures.Add(AppFeature.HoverImage);
            // Seeds the single hover image for the Off state, so updateStatus always has an entry
            // at index 0 to remove.
            appHoverImage.Add(eNetPluginCommonResources.eNetDisabled);

            // Sets the initial ready flag and poll rate. The flag is not reported here;
            // setReadyStatus runs only when a later tick sees it change.
            if (checkServiceStatus())
            {
                ready = true;
                UpdateTimer.Interval = 60000;
            }
            else
            {
                ready = false;
                UpdateTimer.Interval = 3000;
            }

            UpdateTimer.Tick += new EventHandler(UpdateTimer_Tick);

            UpdateTimer.Enabled = true;

            queryTrayStatus();

            // Mode 0, so the handle goes under HKEY_CURRENT_USER, and only if the plugin key
            // already exists there.
            SetRegValue(0, REG_VAL_PLUGIN_HANDLE, this.Handle.ToInt32());
        }

        #endregion

        #region Process Window Proc
        public void BarCloseHandler(object sender, EventArgs args)
        {
        }

        /// <summary>
        /// Custom message numbers that the tray, the page and the widget must use with the same
        /// values. Those used here are 1334–1337, 1290 and 1345 with the tray, and 1291–1294
        /// between the page and the widget.
        /// </summary>
        const int ALRIRIO_eNET_LAUNCH_BAR_STATE_ID        = 1335;
        const int ALRIRIO_eNET_TRAY_LAUNCH_ID             = 1334;
        const int ALRIRIO_eNET_TRAY_ENABLE_LID            = 1336;
        const int ALRIRIO_eNET_TRAY_DISABLE_BUTTON_LID    = 1337;
        const int ALRIRIO_eNET_TRAY_PROFILE_INDEX_LID     = 1290;
        const int ALRIRIO_eNET_TRAY_OFF_ID                = 1345;
        const int ALRIRIO_eNET_UI_UPDATE                  = 1293;
        const int ALRIRIO_eNET_WIDGET_UPDATE              = 1294;
        const int ALRIRIO_eNET_UI_UPDATE_PROFILE          = 1292;
        const int ALRIRIO_eNET_WIDGET_UPDATE_PROFILE      = 1291;

        /// <summary>
        /// Handles the tray's messages and then always passes every message on to base.WndProc.
        /// 1335 carries a new state in WParam, 1334 asks for a fresh tray query, and 1336 and 1337
        /// enable or disable whichever buttons currently exist.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case ALRIRIO_eNET_LAUNCH_BAR_STATE_ID:
                    // Acts only on a real change, so repeated reports of the same state do not
                    // refire the host update. A WParam outside 0–4 is stored anyway and falls into
                    // updateStatus's default branch.
                    if ((int)m_eNetState != m.WParam.ToInt32())
                    {
                        m_eNetState = (ALRIRIO_eNET_LAUNCH_BAR_STATE)m.WParam.ToInt32();
                        updateStatus();
                        writelog(string.Format("Current Tray state: {0}",m_eNetState));
                    }
                    break;

                case ALRIRIO_eNET_TRAY_LAUNCH_ID:
                    queryTrayStatus();
                    break;

                case ALRIRIO_eNET_TRAY_ENABLE_LID: {
                    if (Icon1 != null) Icon1.Enabled = true;
                    if (Icon2 != null) Icon2.Enabled = true;
                    if (Icon3 != null) Icon3.Enabled = true;
                    break;
                }
                
                // Unlike the enable case, the break sits after the braces; the effect is the same.
                case ALRIRIO_eNET_TRAY_DISABLE_BUTTON_LID: {
                    if (Icon1 != null) Icon1.Enabled = false;
                    if (Icon2 != null) Icon2.Enabled = false;
                    if (Icon3 != null) Icon3.Enabled = false;
                }
                    break;
                case ALRIRIO_eNET_TRAY_PROFILE_INDEX_LID:
                    break;
                case 1320:
                    break;
                default:
                    break;
            }
            base.WndProc(ref m);      
        }
        #endregion


        /// <summary>
        /// Reuses buttons that are still alive, creates the missing ones, and then resets every
        /// property on all three. The list is cleared and refilled, so it ends with exactly Icon1,
        /// Icon2 and Icon3 in that order.
        /// </summary>
        private void buildAppFunButtonList()
        {
            writelog("buildAppFunButtonList() is called");
            writelog(Environment.StackTrace);

            if (appFuncBtns == null)
            {
                appFuncBtns = new ArrayList();
            }
            appFuncBtns.Clear();

            if (Icon1 == null)
            {
                Icon1 = new ImageRadio();
            }
            if (Icon2 == null)
            {
                Icon2 = new ImageRadio();
            }
            if (Icon3 == null)
            {
                Icon3 = new ImageRadio();
            }

			// 
			// Icon1
			//
            this.Icon1.BackColor = System.Drawing.Color.Transparent;
            this.Icon1.DisabledImage = eNetPluginCommonResources.Icon1_Disabled;
            // Buttons start disabled and become usable only when the tray posts message 1336.
            this.Icon1.Enabled = false;
            this.Icon1.NormalImage = eNetPluginCommonResources.Icon1_Normal;
            this.Icon1.HoveredImage = eNetPluginCommonResources.Icon1_Hovered;
            this.Icon1.PressedImage = eNetPluginCommonResources.Icon1_Pressed;
            this.Icon1.Name = "eNet Management";
            this.Icon1.TextVisiable = true;
            this.Icon1.Checked = true;
            //
            // Icon2
            //
            this.Icon2.BackColor = System.Drawing.Color.Transparent;
            this.Icon2.DisabledImage = eNetPluginCommonResources.Icon2_Disabled;
            this.Icon2.Enabled = false;
            this.Icon2.NormalImage = eNetPluginCommonResources.Icon2_Normal;
            this.Icon2.HoveredImage = eNetPluginCommonResources.Icon2_Hovered;
            this.Icon2.PressedImage = eNetPluginCommonResources.Icon2_Pressed;
            this.Icon2.TextVisiable = true;
            this.Icon2.Name = "Profile Manager";
            //
            // Icon3
            //
            this.Icon3.BackColor = System.Drawing.Color.Transparent;
            this.Icon3.DisabledImage = eNetPluginCommonResources.Icon3_Disabled;
            this.Icon3.Enabled = false;
            this.Icon3.NormalImage = eNetPluginCommonResources.Icon3_Normal;
            this.Icon3.HoveredImage = eNetPluginCommonResources.Icon3_Hovered;
            this.Icon3.PressedImage = eNetPluginCommonResources.Icon3_Pressed;
            this.Icon3.TextVisiable = true;
            this.Icon3.Name = "Settings";
			
            this.Icon1.Text = multiLangText.getText("TAG_MAIN_BUTTON");
            this.Icon2.Text = multiLangText.getText("ProfileManager_title");
            this.Icon3.Text = multiLangText.getText("MainForm_Options");
      

            appFuncBtns.Add(Icon1);
            appFuncBtns.Add(Icon2);
            appFuncBtns.Add(Icon3);

            // Handlers are detached before they are attached, so a button that survives a rebuild
            // keeps one of each. The Disposed handler keeps the fields and the list in step with
            // the live controls.
            Icon1.Disposed -= new EventHandler(AppFunBtn_Disposed);
            Icon2.Disposed -= new EventHandler(AppFunBtn_Disposed);
            Icon3.Disposed -= new EventHandler(AppFunBtn_Disposed);
            Icon1.Disposed += new EventHandler(AppFunBtn_Disposed);
            Icon2.Disposed += new EventHandler(AppFunBtn_Disposed);
            Icon3.Disposed += new EventHandler(AppFunBtn_Disposed);

            Icon1.CheckedChanged -= new EventHandler(Icon1CheckChange);
            Icon2.CheckedChanged -= new EventHandler(Icon2CheckChange);
            Icon3.CheckedChanged -= new EventHandler(Icon3CheckChange);
            Icon1.CheckedChanged += new EventHandler(Icon1CheckChange);
            Icon2.CheckedChanged += new EventHandler(Icon2CheckChange);
            Icon3.CheckedChanged += new EventHandler(Icon3CheckChange);
        }
        /// <summary>
        /// The three CheckChange handlers together keep exactly one of the page's sections visible.
        /// Each acts only when its own button becomes checked, so an uncheck does nothing and the
        /// newly checked button's handler makes the switch. They read appPage and need it to be
        /// non-null.
        /// </summary>
        public void Icon1CheckChange(object sender, System.EventArgs e)
        {
            if (Icon1.Checked)
            {
                appPage.eNet.Visible = true;
                appPage.pfMgr.Visible = false;
                appPage.Settings.Visible = false;
            }
        }
        public void Icon2CheckChange(object sender, System.EventArgs e)
        {
            if (Icon2.Checked)
            {
                appPage.eNet.Visible = false;
                appPage.pfMgr.Visible = true;
                appPage.Settings.Visible = false;
            }
        }
        public void Icon3CheckChange(object sender, System.EventArgs e)
        {
            if (Icon3.Checked)
            {
                appPage.eNet.Visible = false;
                appPage.pfMgr.Visible = false;
                appPage.Settings.Visible = true;
            }
        }

        #region IPlugin Member
        /// <summary>
        /// Set in the constructor and on timer ticks; each change after construction is reported to
        /// the host through setReadyStatus.
        /// </summary>
        private bool ready;
        
		public bool Ready
        {
            get
            {
                return ready;
            }
        }

        private StringCollection versionCollection;

        public StringCollection Version
        {
            get
            {
                // Built once and then returned as the same collection on every later call.
                if (versionCollection == null)
                {
                    versionCollection = new StringCollection();
                    // Gives AppName followed by major, two-digit minor and four-digit build. For
                    // example, 2.5.123 becomes "Alririo eNet Management,2.05.0123".
                    versionCollection.Add(String.Format("{0},{1}.{2:D2}.{3:D4}", AppName, version.Major, version.Minor, version.Build));
                }
                return versionCollection;
            }
        }

        public AppFeatureCollection AppFeatures
        {
            get 
            {
                return appFeatures; 
            }
        }

        public string AppName
        {
            get 
            {
                return appName; 
            }
        }

        public string Tooltip
        {
            get 
            {
                return toolTip; 
            }
        }

        public int ID
        {
            get
            {
                return id;
            }
        }

        public int Order
        {
            get 
            {
                return order;
            }
        }

        public Image AppIcon 
        {
            get
            {
                return eNetPluginCommonResources.AppIcon;
            }
        }

        public AlphaImageList AppHoverImage 
        {
            get 
            {
                return appHoverImage;
            }
        }

        public Image AppHoverTextImage
        {
            get 
            {
                return eNetPluginCommonResources.AppHoverTextImage;
            }
        }

        private Image appFormImage;
        /// <summary>
        /// Stays null until updateStatus first runs. If the constructor finds no tray, the state is
        /// already eNetOff, so updateStatus is not called and this getter returns null.
        /// </summary>
        public Image AppFormImage
        {
            get
            {
                return appFormImage;
            }
        }

        public Image AppFormTextImage
        {
            get 
            {
                // The choice is fixed for the control's lifetime, because m_bIsAspire is read once
                // in the constructor.
                return (m_bIsAspire? eNetPluginCommonResources.AppFormTextImage_Aspire: eNetPluginCommonResources.AppFormTextImage);
            }
        }

        
        /// <summary>
        /// Creates the widget on first access, telling it whether the page already exists. If it
        /// does, the page's eNet control receives message 1294.
        /// </summary>
        public Form Widget
        {
            get 
            {
                if (widget == null)
                {
                    widget = new eNetWidget(multiLangText, Handle, appPage != null);
                    widget.Disposed += new EventHandler(eNetWidget_Disposed);

                    if (appPage != null)
                    {
                        PostMessage(appPage.eNet.Handle, ALRIRIO_eNET_WIDGET_UPDATE, IntPtr.Zero, IntPtr.Zero);
                    }
                }

                return widget;
            }
        }

        /// <summary>
        /// Clearing the field makes the next Widget access build a new widget; the page, if
        /// present, is sent message 1293.
        /// </summary>
        private void eNetWidget_Disposed(object sender, EventArgs e)
        {
            widget = null;

            if (appPage != null)
            {
                PostMessage(appPage.eNet.Handle, ALRIRIO_eNET_UI_UPDATE, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Creates the page on first access, posts 1292 to an existing widget, and rebuilds the
        /// buttons if any are missing. It then selects the first section and stores the page's eNet
        /// handle under HKEY_CURRENT_USER.
        /// </summary>
        public System.Windows.Forms.UserControl AppPage
        {
            get 
            {
                if (appPage == null)
                {
                    appPage = new MainControl(multiLangText, Handle, widget != null);
                    appPage.Disposed += new EventHandler(appPage_Disposed);
                    
                    if (widget != null)
                    {
                        PostMessage(widget.Handle, ALRIRIO_eNET_UI_UPDATE_PROFILE, IntPtr.Zero, IntPtr.Zero);
                    }                   

                    if (appFuncBtns == null || appFuncBtns.Count < 3)
                    {
                        buildAppFunButtonList();                        
                    }

                    // appPage is already assigned, so the CheckedChanged handlers, which read it,
                    // work when these assignments change a button's state.
                    Icon1.Checked = true;
                    Icon2.Checked = false;
                    Icon3.Checked = false;

                    SetRegValue(0, REG_VAL_UI_HANDLE, appPage.eNet.Handle.ToInt32());
                }

                return appPage; 
            
            }
        }

        /// <summary>
        /// Clearing the field makes the next AppPage access build a new page, and the widget, if
        /// present, is sent message 1291.
        /// </summary>
        private void appPage_Disposed(object sender, EventArgs e)
        {
            appPage = null;

            if (widget != null)
            {
                PostMessage(widget.Handle, ALRIRIO_eNET_WIDGET_UPDATE_PROFILE, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Rebuilds whenever a button has been disposed. For example, one disposed button drops the
        /// count from 3 to 2, and the next read recreates only that button.
        /// </summary>
        public ArrayList AppFuncBtns
        {
            get 
            {
                if (appFuncBtns == null || appFuncBtns.Count < 3)
                {
                    buildAppFunButtonList();
                }
                writelog(string.Format("AppFuncBtns: appFuncBtns.Count {0}", appFuncBtns.Count));
                return appFuncBtns;
            }
        }

        /// <summary>
        /// Keeps the list and the Icon fields in step with the live controls. The disposed button
        /// leaves the list, an emptied list becomes null, and the matching field is set to null so
        /// buildAppFunButtonList creates a replacement.
        /// </summary>
        private void AppFunBtn_Disposed(object sender, EventArgs e)
        {
            ImageRadio ir = (ImageRadio)sender;
            if (appFuncBtns != null)
            {
                appFuncBtns.Remove(sender);
                writelog(string.Format("ImageRadio {0} disposed!", ir.Text));
                writelog("AppFunBtn_Disposed: appFuncBtns.Cout " + appFuncBtns.Count);
                if (appFuncBtns.Count == 0)
                {
                    appFuncBtns = null;
                }
            }
            if (ir == Icon1)
            {
                Icon1 = null;
            }
            else if (ir == Icon2)
            {
                Icon2 = null;
            }
            else if (ir == Icon3)
            {
                Icon3 = null;
            }
        }


        public void ShowWidget()
        {
            if (widget != null)
            {
                widget.showWidget();
            }
        }
        public void CloseWidget()
        {
            if (widget != null)            
            {
                widget.Close();
            }
        }
        public void HideWidget()
        {
            if (widget != null)
            {
                widget.hideWidget();
            }
        }
        /// <summary>
        /// Besides showing the page, it calls LaunchTray on its eNet control every time.
        /// </summary>
        public void ShowPage()
        {
            if (appPage != null)
            {
                appPage.Show();                
                appPage.eNet.LaunchTray();
            }
        }
        public void HidePage()
        {
            if (appPage != null)
            {
                appPage.Hide();
            }
        }

        private IPluginDelegates.UpdateHandler updateHandler = null;
        public event IPluginDelegates.UpdateHandler OnUpdateApp
        {
            // Synchronized instance accessors lock on this object, so concurrent subscribe and
            // unsubscribe calls do not lose handlers.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                updateHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                updateHandler -= value;
            }
        }

        public int AppHoverImageInterval
        {
            get
            {
                return -1;
            }
        }

        /// <summary>
        /// Loads the cursor from file on first access and returns the cached Cursor afterwards.
        /// </summary>
        public Cursor AppDNDCursor
        {
            get
            {
                if (appDNDCursor == null)
                {
                    createCursor();
                }

                return appDNDCursor;
            }
        }

        /// <summary>
        /// Forwards to the three page sections and the widget, skipping whichever of the page or
        /// widget does not exist.
        /// </summary>
        public void ClosePage()
        {
            if (appPage != null)
            {
                appPage.eNet.ClosePage();
                appPage.pfMgr.ClosePage();
                appPage.Settings.ClosePage();
            }

            if (widget != null)
            {
                widget.ClosePage();
            }
        }
        /// <summary>
        /// Precondition: the page has been created through AppPage. With appPage null this call
        /// throws NullReferenceException.
        /// </summary>
        public void LaunchHelp()
        {
            appPage.eNet.ShowHelp();
        }

        #endregion

        /// <summary>
        /// Builds "&lt;install path&gt;\res\eNM.cur" from the install path the multi-language
        /// helper reports, and wraps the native cursor handle in a Cursor.
        /// </summary>
        public void createCursor()
        {
            string strFilePath = string.Format("{0}\\res\\{1}",
                multiLangText.getInstallPath(),
                cursorFile);
            // create cursor with specify icon by loading cursor from file
            IntPtr handle = LoadCursorFromFile(strFilePath);

            // create and return Cursor object
            appDNDCursor = new Cursor(handle);
        }

        /// <summary>
        /// Maps m_eNetState to one hover image, tooltip and form image, then tells the host that
        /// those three components changed. Connecting reuses the disconnected images with its own
        /// tooltip, and Disable and Off share the disabled images. Any unlisted value shows the
        /// application name as the tooltip.
        /// </summary>
        private void updateStatus()
        {

            #region  Update toolTip and interface of window here
            appHoverImage.RemoveAt(0);
            
            switch (m_eNetState)
            {
                case ALRIRIO_eNET_LAUNCH_BAR_STATE.eNetConnected:
                    appHoverImage.Add(eNetPluginCommonResources.eNetConnected);
                    toolTip = szeNetConnected;
                    appFormImage = eNetPluginCommonResources.AppFormImage;
            

                    break;
                case ALRIRIO_eNET_LAUNCH_BAR_STATE.eNetDisconnected:
                    appHoverImage.Add(eNetPluginCommonResources.eNetDisconnected);
                    toolTip = szeNetDisconnected;
                    appFormImage = eNetPluginCommonResources.AppFormImageDisconnected;
                    
                    break;
                case ALRIRIO_eNET_LAUNCH_BAR_STATE.eNetDisable:
                    appHoverImage.Add(eNetPluginCommonResources.eNetDisabled);
                    toolTip = szeNetDisable;
                    appFormImage = eNetPluginCommonResources.AppFormImageDisabled;
            

                    break;
                case ALRIRIO_eNET_LAUNCH_BAR_STATE.eNetConnecting:
                    appHoverImage.Add(eNetPluginCommonResources.eNetDisconnected);
                    toolTip = szeNetConnecting;
                    appFormImage = eNetPluginCommonResources.AppFormImageDisconnected;
                    
                    break;
                case ALRIRIO_eNET_LAUNCH_BAR_STATE.eNetOff:
                    appHoverImage.Add(eNetPluginCommonResources.eNetDisabled);
                    toolTip = szeNetOff;
                    appFormImage = eNetPluginCommonResources.AppFormImageDisabled;
                    
                    break;
                default:
                    appHoverImage.Add(eNetPluginCommonResources.eNetDisabled);
                    toolTip = appName;
                    appFormImage = eNetPluginCommonResources.AppFormImageDisabled;
                    
                    break;
            };

            // With no subscriber the new values are still stored, and the host sees them the next
            // time it reads the properties.
            if (updateHandler != null)
            {
                UpdateEventArgs args = new UpdateEventArgs();

                args.ID = id;
                args.UpdateObjects = new Collection<Component>();
                args.UpdateObjects.Add(Component.HoverIcon);
                args.UpdateObjects.Add(Component.Tooltip);
                args.UpdateObjects.Add(Component.FormImage);

                updateHandler(this, args);
            }

            #endregion
        }
        /// <summary>
        /// Tells the host only that ReadyStatus changed; the host reads the new value through
        /// Ready.
        /// </summary>
        private void setReadyStatus()
        {
            if (updateHandler != null)
            {
                UpdateEventArgs args = new UpdateEventArgs();

                args.ID = id;
                args.UpdateObjects = new Collection<Component>();
                args.UpdateObjects.Add(Component.ReadyStatus);

                updateHandler(this, args);
            }
        }

        /// <summary>
        /// The tray is queried on every tick, whatever the service state. The interval changes only
        /// when the service's running state flips. For example, if the service starts while polling
        /// every 3 s, the next tick sets ready, notifies the host and slows polling to 60 s.
        /// </summary>
        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            queryTrayStatus();

            bool found = checkServiceStatus();


            if(found!=ready)
            {
                ready = found;
                setReadyStatus();
                if (ready)
                {
                	UpdateTimer.Interval = 60000;
                    if (bEnableLog)
                    {
                        writelog("eNet Service Ready afterwards!");
                    }
                }
                else
                {
                	UpdateTimer.Interval = 5000;
                }
            }
        }

        /// <summary>
        /// True if any installed service whose display name exactly matches "eNet Service"
        /// (case-sensitive) is running; false when none exists.
        /// </summary>
        private bool checkServiceStatus()
        {
	        bool found=false;
	        ServiceController[] services;
            ServiceController svc;
            services = ServiceController.GetServices();
	        for(int i=0; i < services.Length; i++)
	        {
                svc = services[i];
		        if(string.Compare(svc.DisplayName, "eNet Service")==0)
		        {
			        if(svc.Status==ServiceControllerStatus.Running) 
			        {
				        found=true;
			        }
		        }
	        }
            return found;
        }

        /// <summary>
        /// No tray window moves the state to eNetOff, refreshing the visuals only if it changed,
        /// and tells the page on every call. A tray found while the state is eNetOff moves it to
        /// eNetDisconnected, which lasts until message 1335 reports another state.
        /// </summary>
        private void queryTrayStatus()
        {
            hwd_Tray = getTrayHandle();

            if (hwd_Tray == IntPtr.Zero)
            {
                if (m_eNetState != ALRIRIO_eNET_LAUNCH_BAR_STATE.eNetOff)
                {
                    m_eNetState = ALRIRIO_eNET_LAUNCH_BAR_STATE.eNetOff;

                    updateStatus();
                }

                if (appPage != null)
                {
                    PostMessage(appPage.eNet.Handle, ALRIRIO_eNET_TRAY_OFF_ID, IntPtr.Zero, IntPtr.Zero);
                }
            }
            else
            {
                if (m_eNetState == ALRIRIO_eNET_LAUNCH_BAR_STATE.eNetOff)
                {
                    m_eNetState = ALRIRIO_eNET_LAUNCH_BAR_STATE.eNetDisconnected;
                    updateStatus();
                }

                // Posted on every call, so once per timer tick while the tray exists. It passes
                // this control's handle and the page's eNet handle, or zero when there is no page.
                PostMessage(hwd_Tray, ALRIRIO_eNET_TRAY_LAUNCH_ID, this.Handle, (appPage == null ? IntPtr.Zero : appPage.eNet.Handle));
            }
        }

        /// <summary>
        /// Returns zero when no top-level window has exactly this title, which queryTrayStatus
        /// treats as "tray off".
        /// </summary>
        private IntPtr getTrayHandle()
        {
            const string trayTitle = "Alririo eNet Management - eNMTray";
            return FindWindow(null, trayTitle);
        }

    }
}
