/*
 * Drives eNetPlugin's tray state and checks what reaches the tooltip, the function buttons and the
 * page. The first test posts messages to the plug-in's handle with a FakeTray. It records each
 * OnUpdateApp as its update list plus the current tooltip. The second test starts eNMTray.exe and
 * waits until both the plug-in and its MainControl page show connected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Alririo.Empowering.Framework.Interface;
using Alririo.Empowering.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace eNet.Tests
{
    public class TrayStateTests
    {
        [Fact]
        public void TrayStateReachesTooltipOncePerChange()
        {
            Ui.Run(() =>
            {
                eNetPlugin plugin = new eNetPlugin();
                List<string> tooltips = new List<string>();
                // Each entry holds the changed components and the tooltip, so the set and the text
                // are checked together per event.
                plugin.OnUpdateApp += (sender, e) => tooltips.Add(string.Join(",", e.UpdateObjects) + " " + plugin.Tooltip);
                Assert.Equal("eNet is off", plugin.Tooltip);

                // Answer is 0 for the handshake phase, and the plug-in goes from disconnected to
                // connected.
                using (FakeTray tray = new FakeTray { Answer = 0 })
                {
                    // The tray announces itself; the plug-in answers with the handshake.
                    eNetPlugin.PostMessage(plugin.Handle, 1334, tray.Handle, IntPtr.Zero);
                    Assert.True(Ui.Pump(() => tooltips.Count == 2));
                    Assert.Equal(new[] { "HoverIcon,Tooltip,FormImage eNet is disconnected", "HoverIcon,Tooltip,FormImage eNet is connected" }, tooltips);
                    // The handshake carries the plug-in's handle in WParam and zero in LParam.
                    Assert.Equal(plugin.Handle, tray.Handshakes[0].WParam);
                    Assert.Equal(IntPtr.Zero, tray.Handshakes[0].LParam);
                    Assert.Single(plugin.AppHoverImage);
                    tray.Answer = -1;

                    // Two posts of 1335, with WParam 0 and then 2, must add only one entry, which
                    // ends disconnected.
                    eNetPlugin.PostMessage(plugin.Handle, 1335, IntPtr.Zero, IntPtr.Zero);
                    eNetPlugin.PostMessage(plugin.Handle, 1335, new IntPtr(2), IntPtr.Zero);
                    Assert.True(Ui.Pump(() => tooltips.Count == 3));
                    Assert.EndsWith(" eNet is disconnected", tooltips[2]);
                }
                // Leaving the using block disposes the fake tray, and one more update returns the
                // tooltip to off.
                Assert.True(Ui.Pump(() => tooltips.Count == 4));
                Assert.EndsWith(" eNet is off", tooltips[3]);
            });
        }

        [Fact]
        public void TrayStandInDrivesThePluginAndThePage()
        {
            // The plug-in key is created so the handle gets stored, as PluginTests shows it is
            // only when the key exists.
            Registry.CurrentUser.CreateSubKey(Ui.PluginKey).Close();
            Ui.Run(() =>
            {
                eNetPlugin plugin = new eNetPlugin();
                ImageRadio[] buttons = plugin.AppFuncBtns.Cast<ImageRadio>().ToArray();
                MainControl page = (MainControl)plugin.AppPage;
                Process tray = Process.Start(Path.Combine(new MultiLanguage.CMultiLang().getInstallPath(), "eNMTray.exe"), "0");
                try
                {
                    // The wait is 20000, and the buttons must all be enabled along with the
                    // connected tooltip.
                    Assert.True(Ui.Pump(() => plugin.Tooltip == "eNet is connected" && buttons.All(b => b.Enabled), 20000));
                    Assert.True(Ui.Pump(() => page.eNet.Controls[0].Text == "eNet is connected"));
                }
                finally
                {
                    // The tray process is killed in finally so it does not outlive the test.
                    tray.Kill();
                }
            });
        }
    }
}
