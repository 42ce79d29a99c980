using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace eNet.Tests
{
    static class Ui
    {
        public const string TrayTitle = "Alririo eNet Management - eNMTray";
        public const string RegRoot = @"SOFTWARE\Alririo\Empowering Technology 2.5";
        public const string PluginKey = RegRoot + @"\Framework\Plugins\eNet";

        /// <summary>
        /// Runs a test on a thread of its own, so that the windows and timers of one test never
        /// take part in the message loop of another.
        /// </summary>
        public static void Run(Action body)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                // An exception in a window procedure or a timer comes here instead of a dialog.
                ThreadExceptionEventHandler caught = (sender, e) => error = error ?? e.Exception;
                Application.ThreadException += caught;
                // Mono starts a timer only on a thread that has a message queue already.
                Application.DoEvents();
                try { body(); }
                catch (Exception e) { error = error ?? e; }
                finally { Application.ThreadException -= caught; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>Runs the message loop until the condition holds or the time is up.</summary>
        public static bool Pump(Func<bool> until, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!until() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return until();
        }

        public static void SetMachineValue(string path, string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        public static void DeleteMachineValue(string path, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
            {
                if (key != null) key.DeleteValue(name, false);
            }
        }
    }

    /// <summary>
    /// A window bearing the tray's title. It records the handshakes posted to it and answers each
    /// with the state in Answer, as the tray does.
    /// </summary>
    class FakeTray : Form
    {
        public readonly List<Message> Handshakes = new List<Message>();
        public int Answer = -1;

        public FakeTray()
        {
            Text = Ui.TrayTitle;
            Show();
            Ui.Pump(() => eNetPlugin.FindWindow(null, Ui.TrayTitle) == Handle);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 1334)
            {
                Handshakes.Add(m);
                if (Answer >= 0)
                {
                    eNetPlugin.PostMessage(m.WParam, 1335, new IntPtr(Answer), IntPtr.Zero);
                }
            }
            base.WndProc(ref m);
        }
    }
}
