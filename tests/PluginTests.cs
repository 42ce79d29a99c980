/*
 * Tests eNetPlugin from the outside: its fixed launcher identity, machine registry values that
 * pick the form text image and turn on logging, whether its window handle is written under the
 * current user's plug-in key, the drag cursor, and the guest check driven by the process's group
 * list. Each check builds a fresh plug-in after changing a setting. Tests that set machine values
 * or groups remove or restore them in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Alririo.Empowering.Framework.Interface;
using Microsoft.Win32;
using Xunit;

namespace eNet.Tests
{
    public class PluginTests
    {
        [Fact]
        public void IdentityIsWhatTheLauncherShows()
        {
            Ui.Run(() =>
            {
                IPlugin plugin = new eNetPlugin();
                Assert.Equal("Alririo eNet Management", plugin.AppName);
                Assert.Equal(4000, plugin.ID);
                Assert.Equal(1000, plugin.Order);
                // Version is read as strings and must hold exactly one entry: the app name and
                // version joined by a comma.
                Assert.Equal(new[] { "Alririo eNet Management,2.05.0123" }, plugin.Version.Cast<string>());
                // Assert.Equal compares the arrays element by element, so the two features must
                // also come in this order.
                Assert.Equal(new[] { AppFeature.Function, AppFeature.HoverImage }, plugin.AppFeatures.ToArray());
                Assert.NotNull(plugin.AppIcon);
                Assert.NotNull(plugin.AppHoverTextImage);
                Assert.Equal(-1, plugin.AppHoverImageInterval);
            });
        }

        [Fact]
        public void FormTextImageIsAspireOnlyWhenAppearanceChangeIsOne()
        {
            string framework = Ui.RegRoot + @"\Framework";
            try
            {
                // Value 1 gives width 64, value 2 gives 32 and a missing value gives 32, so only
                // exactly 1 selects the wider image.
                Ui.SetMachineValue(framework, "AppearanceChange", 1);
                Ui.Run(() => Assert.Equal(64, new eNetPlugin().AppFormTextImage.Width));
                Ui.SetMachineValue(framework, "AppearanceChange", 2);
                Ui.Run(() => Assert.Equal(32, new eNetPlugin().AppFormTextImage.Width));
                Ui.DeleteMachineValue(framework, "AppearanceChange");
                Ui.Run(() => Assert.Equal(32, new eNetPlugin().AppFormTextImage.Width));
            }
            finally
            {
                // Deleting again here clears the value even when an assertion failed before the
                // delete on the earlier line.
                Ui.DeleteMachineValue(framework, "AppearanceChange");
            }
        }

        [Fact]
        public void PluginHandleIsStoredOnlyWhenTheKeyExists()
        {
            // With false, DeleteSubKeyTree does not throw when the key is already gone; building
            // the plug-in must then leave the key absent.
            Registry.CurrentUser.DeleteSubKeyTree(Ui.PluginKey, false);
            Ui.Run(() => new eNetPlugin());
            Assert.Null(Registry.CurrentUser.OpenSubKey(Ui.PluginKey));

            // The key is closed at once because only its existence matters.
            Registry.CurrentUser.CreateSubKey(Ui.PluginKey).Close();
            Ui.Run(() =>
            {
                eNetPlugin plugin = new eNetPlugin();
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Ui.PluginKey))
                {
                    // The stored value must equal the handle's 32-bit value.
                    Assert.Equal(plugin.Handle.ToInt32(), key.GetValue("HWND_Plugin"));
                }
            });
        }

        [Fact]
        public void LogIsWrittenOnlyWithUiOnAndABaseFolder()
        {
            string framework = Ui.RegRoot + @"\Framework", log = Ui.RegRoot + @"\Log\eNet";
            // A new GUID folder means no log file from an earlier run can exist; the file name
            // carries the domain and user name.
            string baseFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string logFile = Path.Combine(baseFolder, "Logs", "eNet_Plugin_" + Environment.UserDomainName + "_" + Environment.UserName + ".log");
            try
            {
                // UI on with no BaseFolder only exercises construction; nothing about a file is
                // asserted here.
                Ui.SetMachineValue(log, "UI", 1);
                Ui.DeleteMachineValue(framework, "BaseFolder");
                Ui.Run(() => new eNetPlugin());

                Ui.SetMachineValue(framework, "BaseFolder", baseFolder);
                // UI is written as the string "1" rather than a number, and no log file may
                // appear.
                Ui.SetMachineValue(log, "UI", "1");
                Ui.Run(() => new eNetPlugin());
                Assert.False(File.Exists(logFile));

                // Only the numeric 1 together with BaseFolder makes the constructor log its entry.
                Ui.SetMachineValue(log, "UI", 1);
                Ui.Run(() => new eNetPlugin());
                Assert.Contains("Enter eNetPlugin()", File.ReadAllText(logFile));
            }
            finally
            {
                Ui.DeleteMachineValue(log, "UI");
                Ui.DeleteMachineValue(framework, "BaseFolder");
            }
        }

        [Fact]
        public void DragCursorIsLoadedFromTheInstallPath()
        {
            Ui.Run(() => Assert.NotEqual(IntPtr.Zero, new eNetPlugin().AppDNDCursor.Handle));
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int getgroups(int size, uint[] list);

        [DllImport("libc", SetLastError = true)]
        private static extern int setgroups(UIntPtr size, uint[] list);

        [Fact]
        public void IsGuestUserFollowsTheGuestsGroup()
        {
            // Calling getgroups with size 0 returns the group count, which sizes the array for the
            // second call that fills it.
            uint[] groups = new uint[getgroups(0, null)];
            getgroups(groups.Length, groups);
            // The two lists differ only in group 546, so IsGuestUser is checked against a single
            // change.
            uint[] without = groups.Where(g => g != 546).ToArray();
            uint[] with = without.Concat(new uint[] { 546 }).ToArray();
            try
            {
                // setgroups returns 0 on success; IsGuestUser is read after each change.
                Assert.Equal(0, setgroups((UIntPtr)without.Length, without));
                Assert.False(eNetPlugin.IsGuestUser);
                Assert.Equal(0, setgroups((UIntPtr)with.Length, with));
                Assert.True(eNetPlugin.IsGuestUser);
            }
            finally
            {
                // The original group list is put back even when an assertion failed.
                setgroups((UIntPtr)groups.Length, groups);
            }
        }
    }
}
