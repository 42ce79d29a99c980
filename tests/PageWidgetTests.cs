/*
 * Each test builds its own eNetPlugin inside Ui.Run, so all its windows share one STA thread and
 * one message loop. They drive the plug-in, its page, its widget and its function buttons through
 * direct calls, posted window messages and the registry. A posted message is handled only while
 * Ui.Pump runs that loop, so an assertion after PostMessage waits with Pump, while one after a
 * direct, synchronous call does not. The raw message numbers are the tray's: 1334 is the
 * handshake, 1335 the state, 1336 and 1337 enable and disable the buttons.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Alririo.Empowering.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace eNet.Tests
{
    public class PageWidgetTests
    {
        [Fact]
        public void TrayEnablesAndDisablesTheButtons()
        {
            Ui.Run(() =>
            {
                eNetPlugin plugin = new eNetPlugin();
                ImageRadio[] buttons = plugin.AppFuncBtns.Cast<ImageRadio>().ToArray();
                Assert.Equal(new[] { "eNet", "Profile Manager", "Options" }, buttons.Select(b => b.Text));
                Assert.DoesNotContain(buttons, b => b.Enabled);
                // 1336 is what the tray posts after its handshake and 1337 what it posts when it
                // closes; Pump is needed because PostMessage only queues the message.
                eNetPlugin.PostMessage(plugin.Handle, 1336, IntPtr.Zero, IntPtr.Zero);
                Assert.True(Ui.Pump(() => buttons.All(b => b.Enabled)));
                eNetPlugin.PostMessage(plugin.Handle, 1337, IntPtr.Zero, IntPtr.Zero);
                Assert.True(Ui.Pump(() => !buttons.Any(b => b.Enabled)));
            });
        }

        [Fact]
        public void CheckingAButtonShowsItsSection()
        {
            // The key is made first because the test opens it below, and OpenSubKey would give
            // null for a missing key.
            Registry.CurrentUser.CreateSubKey(Ui.PluginKey).Close();
            Ui.Run(() =>
            {
                eNetPlugin plugin = new eNetPlugin();
                using (Form host = new Form())
                {
                    FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top };
                    ImageRadio[] buttons = plugin.AppFuncBtns.Cast<ImageRadio>().ToArray();
                    // All three buttons share one parent, which is what lets ImageRadio.Checked
                    // uncheck the other two when one is checked.
                    bar.Controls.AddRange(buttons);
                    MainControl page = (MainControl)plugin.AppPage;
                    host.Controls.Add(page);
                    host.Controls.Add(bar);
                    host.Show();
                    Func<bool[]> shown = () => new[] { page.eNet.Visible, page.pfMgr.Visible, page.Settings.Visible };
                    Assert.Equal(new[] { true, false, false }, shown());
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Ui.PluginKey))
                    {
                        // The assertion passes only if HWND_MainUI holds the handle as a boxed
                        // int, that is, a DWord.
                        Assert.Equal(page.eNet.Handle.ToInt32(), key.GetValue("HWND_MainUI"));
                    }

                    // Checking is direct and CheckedChanged is raised synchronously, so no Pump is
                    // needed; for example, checking button 2 unchecks button 0 and leaves only
                    // Settings visible.
                    buttons[2].Checked = true;
                    Assert.False(buttons[0].Checked);
                    Assert.Equal(new[] { false, false, true }, shown());
                    buttons[1].Checked = true;
                    Assert.Equal(new[] { false, true, false }, shown());
                    buttons[0].Checked = true;
                    Assert.Equal(new[] { true, false, false }, shown());
                }
            });
        }

        [Fact]
        public void ADisposedButtonIsRebuiltOnTheNextAccess()
        {
            Ui.Run(() =>
            {
                eNetPlugin plugin = new eNetPlugin();
                ImageRadio[] before = plugin.AppFuncBtns.Cast<ImageRadio>().ToArray();
                // Disposing one button must leave the other two in place, as the Same assertions
                // check.
                before[1].Dispose();
                ImageRadio[] after = plugin.AppFuncBtns.Cast<ImageRadio>().ToArray();
                Assert.Equal(3, after.Length);
                Assert.Same(before[0], after[0]);
                Assert.Same(before[2], after[2]);
                Assert.False(after[1].IsDisposed);
                Assert.Equal("Profile Manager", after[1].Text);
                // The buttons that survive the rebuild keep one handler each, not one per rebuild.
                FieldInfo checkedChanged = typeof(ImageRadio).GetField("CheckedChanged", BindingFlags.NonPublic | BindingFlags.Instance);
                // ImageRadio declares CheckedChanged as a field-like event, so reflection can
                // count its handlers through a private field of that name.
                Assert.Single(((Delegate)checkedChanged.GetValue(after[0])).GetInvocationList());

                foreach (ImageRadio button in after) button.Dispose();
                // Once every button is disposed, the next read must give fresh buttons, none of
                // them disposed or old.
                Assert.DoesNotContain(plugin.AppFuncBtns.Cast<ImageRadio>(), b => b.IsDisposed || after.Contains(b));
            });
        }

        [Fact]
        public void PageShowsTheTrayStateAndOffWithoutATray()
        {
            Ui.Run(() =>
            {
                eNetPlugin plugin = new eNetPlugin();
                MainControl page = (MainControl)plugin.AppPage;
                // Controls[0] is the state label, the only control the eNet section adds.
                Control line = page.eNet.Controls[0];
                Assert.Equal("eNet is off", line.Text);
                // The tray posts its list index as wParam, where 1 is Connecting and 0 is
                // Connected; setState shows Connecting and Disconnected with one text.
                eNetPlugin.PostMessage(page.eNet.Handle, 1335, new IntPtr(1), IntPtr.Zero);
                Assert.True(Ui.Pump(() => line.Text == "eNet is disconnected"));
                eNetPlugin.PostMessage(page.eNet.Handle, 1335, new IntPtr(0), IntPtr.Zero);
                Assert.True(Ui.Pump(() => line.Text == "eNet is connected"));
                // With no tray window the plug-in's next poll tells the page that eNet is off.
                Assert.True(Ui.Pump(() => line.Text == "eNet is off"));
            });
        }

        [Fact]
        public void WidgetAndPageTellEachOtherWhenTheyComeAndGo()
        {
            Ui.Run(() =>
            {
                eNetPlugin plugin = new eNetPlugin();
                eNetWidget widget = (eNetWidget)plugin.Widget;
                // The widget copies the plug-in's AppName into its title in its constructor.
                Assert.Equal("Alririo eNet Management", widget.Text);
                Assert.False(widget.PageOpen);
                plugin.ShowWidget();
                Assert.True(widget.Visible);
                // ShowWidget refreshes the label from the plug-in's Tooltip before showing it.
                Assert.Equal("eNet is off", widget.Controls[0].Text);
                plugin.HideWidget();
                Assert.False(widget.Visible);

                MainControl page = (MainControl)plugin.AppPage;
                // The page has WidgetOpen at once, but the widget sets PageOpen only when message
                // 1292 reaches its WndProc, hence the Pump.
                Assert.True(page.eNet.WidgetOpen);
                Assert.True(Ui.Pump(() => widget.PageOpen));

                plugin.CloseWidget();
                // On the page, message 1293 clears WidgetOpen and 1294 sets it again.
                Assert.True(Ui.Pump(() => !page.eNet.WidgetOpen));
                eNetWidget rebuilt = (eNetWidget)plugin.Widget;
                // A closed widget is not reused: the next read of Widget gives a new one, built
                // with PageOpen already true.
                Assert.NotSame(widget, rebuilt);
                Assert.True(rebuilt.PageOpen);
                Assert.True(Ui.Pump(() => page.eNet.WidgetOpen));

                page.Dispose();
                // eNetWidget clears PageOpen in ClosePage and on message 1291, so disposing the
                // page must reach the widget by one of them.
                Assert.True(Ui.Pump(() => !rebuilt.PageOpen));
            });
        }

        [Fact]
        public void ClosePageLetsGoOfThePage()
        {
            Ui.Run(() =>
            {
                eNetPlugin plugin = new eNetPlugin();
                eNetWidget widget = (eNetWidget)plugin.Widget;
                // AppPage is read only for its effect; ToString just turns the read into a
                // statement.
                plugin.AppPage.ToString();
                Assert.True(Ui.Pump(() => widget.PageOpen));
                using (FakeTray tray = new FakeTray())
                {
                    plugin.ClosePage();
                    // No Pump is needed here, since the widget's ClosePage clears PageOpen at
                    // once, while the tray's handshake comes by message.
                    Assert.False(widget.PageOpen);
                    // The tray keeps LParam as the page handle and posts states to the page only
                    // while that handle is nonzero, so a zero here ends those posts.
                    Assert.True(Ui.Pump(() => tray.Handshakes.Any(m => m.WParam == plugin.Handle && m.LParam == IntPtr.Zero)));
                }
            });
        }

        [Fact]
        public void ShowPageStartsTheTray()
        {
            Ui.Run(() =>
            {
                eNetPlugin plugin = new eNetPlugin();
                Control page = plugin.AppPage;
                plugin.HidePage();
                Assert.False(page.Visible);
                plugin.ShowPage();
                Assert.True(page.Visible);
                IntPtr tray = IntPtr.Zero;
                // The limit is 20 seconds rather than the default 5, to leave the tray time to
                // start; it is found by its title.
                Assert.True(Ui.Pump(() => (tray = eNetPlugin.FindWindow(null, Ui.TrayTitle)) != IntPtr.Zero, 20000));
                const int WM_CLOSE = 0x10;
                // 0x10 is WM_CLOSE; closing the tray keeps its window from answering a later
                // test's FindWindow, which FakeTray relies on.
                eNetPlugin.PostMessage(tray, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                Assert.True(Ui.Pump(() => eNetPlugin.FindWindow(null, Ui.TrayTitle) == IntPtr.Zero));
            });
        }

        [Fact]
        public void LaunchHelpOpensTheHelpFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string viewer = Path.Combine(folder, "viewer"), opened = Path.Combine(folder, "opened");
            Directory.CreateDirectory(folder);
            // The viewer is a shell script that writes its arguments to the file named opened, so
            // the test can read which path it was given.
            File.WriteAllText(viewer, "#!/bin/sh\necho \"$@\" > " + opened + "\n");
            Process.Start("chmod", "+x " + viewer).WaitForExit();
            // MONO_HELP_VIEWER names the program the test expects Help.ShowHelp to run under Mono.
            Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", viewer);
            Ui.Run(() =>
            {
                eNetPlugin plugin = new eNetPlugin();
                plugin.AppPage.ToString();
                plugin.LaunchHelp();
            });
            // The viewer runs as a separate process, so its file may appear only after Ui.Run
            // returns; this waits up to 100 × 50 ms = 5 s.
            for (int i = 0; i < 100 && !File.Exists(opened); i++) Thread.Sleep(50);
            string helpFile = File.ReadAllText(opened).Trim();
            Assert.EndsWith("eNMHelp.htm", helpFile);
            // The path must name a file that exists, the one ShowHelp builds from the install
            // folder.
            Assert.True(File.Exists(helpFile));
        }
    }
}
