// Stand-in for the eNet tray program: a window titled as the tray, with a choice of the four states
// it reports to the plug-in and to the page through the user32 stand-in.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace eNMTray
{
    public class TrayForm : Form
    {
        const int ALRIRIO_eNET_TRAY_LAUNCH_ID          = 1334;
        const int ALRIRIO_eNET_LAUNCH_BAR_STATE_ID     = 1335;
        const int ALRIRIO_eNET_TRAY_ENABLE_LID         = 1336;
        const int ALRIRIO_eNET_TRAY_DISABLE_BUTTON_LID = 1337;
        private const string REG_ROOT_PATH = @"SOFTWARE\Alririo\Empowering Technology 2.5\Framework\Plugins\eNet";

        [DllImport("user32.dll")]
        public static extern int PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private readonly ComboBox states = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        private IntPtr hwndPlugin = IntPtr.Zero;
        private IntPtr hwndPage = IntPtr.Zero;

        [STAThread]
        public static void Main(string[] args)
        {
            Application.Run(new TrayForm(args.Length > 0 ? int.Parse(args[0]) : 0));
        }

        public TrayForm(int state)
        {
            Text = "Alririo eNet Management - eNMTray";
            ClientSize = new System.Drawing.Size(300, 40);
            states.Items.AddRange(new object[] { "Connected", "Connecting", "Disconnected", "Disable" });
            states.SelectedIndex = state;
            states.SelectedIndexChanged += delegate { postState(); };
            Controls.Add(states);
            // Once shown, the tray announces itself to the plug-in whose handle is registered.
            Shown += delegate
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_ROOT_PATH))
                {
                    object plugin = key == null ? null : key.GetValue("HWND_Plugin");
                    if (plugin != null)
                    {
                        PostMessage(new IntPtr((int)plugin), ALRIRIO_eNET_TRAY_LAUNCH_ID, Handle, IntPtr.Zero);
                    }
                }
            };
            FormClosing += delegate { PostMessage(hwndPlugin, ALRIRIO_eNET_TRAY_DISABLE_BUTTON_LID, IntPtr.Zero, IntPtr.Zero); };
        }

        private void postState()
        {
            IntPtr state = new IntPtr(states.SelectedIndex);
            PostMessage(hwndPlugin, ALRIRIO_eNET_LAUNCH_BAR_STATE_ID, state, IntPtr.Zero);
            if (hwndPage != IntPtr.Zero)
            {
                PostMessage(hwndPage, ALRIRIO_eNET_LAUNCH_BAR_STATE_ID, state, IntPtr.Zero);
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == ALRIRIO_eNET_TRAY_LAUNCH_ID)
            {
                hwndPlugin = m.WParam;
                hwndPage = m.LParam;
                postState();
                PostMessage(hwndPlugin, ALRIRIO_eNET_TRAY_ENABLE_LID, IntPtr.Zero, IntPtr.Zero);
            }
            base.WndProc(ref m);
        }
    }
}
