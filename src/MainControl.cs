using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using MultiLanguage;

namespace eNet
{
    /// <summary>
    /// The plug-in's page: three sections that fill it. The eNet section shows first; the plug-in's
    /// function buttons switch to the other two.
    /// </summary>
    public class MainControl : Alririo.Empowering.Windows.Forms.UserControl
    {
        public eNetMainUI eNet;
        public SectionUI pfMgr;
        public SectionUI Settings;

        public MainControl(CMultiLang multiLangText, IntPtr pluginHandle, bool widgetOpen)
        {
            eNet = new eNetMainUI(multiLangText, pluginHandle, widgetOpen);
            pfMgr = new SectionUI(multiLangText.getText("ProfileManager_title"));
            Settings = new SectionUI(multiLangText.getText("MainForm_Options"));
            pfMgr.Visible = false;
            Settings.Visible = false;
            Controls.AddRange(new Control[] { eNet, pfMgr, Settings });
        }
    }

    /// <summary>
    /// A section of the page that shows its title.
    /// </summary>
    public class SectionUI : UserControl
    {
        public SectionUI(string title)
        {
            Dock = DockStyle.Fill;
            Controls.Add(new Label { Text = title, Dock = DockStyle.Fill });
        }

        public void ClosePage()
        {
        }
    }

    /// <summary>
    /// The eNet section. Its handle is the page handle that the tray and the plug-in post to; it
    /// shows the state the tray reports and keeps whether the widget is open.
    /// </summary>
    public class eNetMainUI : UserControl
    {
        const int ALRIRIO_eNET_LAUNCH_BAR_STATE_ID = 1335;
        const int ALRIRIO_eNET_TRAY_LAUNCH_ID      = 1334;
        const int ALRIRIO_eNET_TRAY_OFF_ID         = 1345;
        const int ALRIRIO_eNET_UI_UPDATE           = 1293;
        const int ALRIRIO_eNET_WIDGET_UPDATE       = 1294;
        private const string trayTitle = "Alririo eNet Management - eNMTray";

        private readonly CMultiLang multiLangText;
        private readonly IntPtr pluginHandle;
        private readonly Label stateLabel = new Label();
        public bool WidgetOpen;

        public eNetMainUI(CMultiLang multiLangText, IntPtr pluginHandle, bool widgetOpen)
        {
            this.multiLangText = multiLangText;
            this.pluginHandle = pluginHandle;
            WidgetOpen = widgetOpen;
            Dock = DockStyle.Fill;
            stateLabel.Dock = DockStyle.Fill;
            Controls.Add(stateLabel);
            setState(eNetPlugin.ALRIRIO_eNET_LAUNCH_BAR_STATE.eNetOff);
        }

        private void setState(eNetPlugin.ALRIRIO_eNET_LAUNCH_BAR_STATE state)
        {
            switch (state)
            {
                case eNetPlugin.ALRIRIO_eNET_LAUNCH_BAR_STATE.eNetConnected:
                    stateLabel.Text = multiLangText.getText("IDS_BALLOON_STR03");
                    break;
                case eNetPlugin.ALRIRIO_eNET_LAUNCH_BAR_STATE.eNetConnecting:
                case eNetPlugin.ALRIRIO_eNET_LAUNCH_BAR_STATE.eNetDisconnected:
                    stateLabel.Text = multiLangText.getText("IDS_BALLOON_STR04");
                    break;
                default:
                    stateLabel.Text = multiLangText.getText("TAG_WIDGET_DISABLED_LABEL");
                    break;
            }
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case ALRIRIO_eNET_LAUNCH_BAR_STATE_ID:
                    setState((eNetPlugin.ALRIRIO_eNET_LAUNCH_BAR_STATE)m.WParam.ToInt32());
                    break;
                case ALRIRIO_eNET_TRAY_OFF_ID:
                    setState(eNetPlugin.ALRIRIO_eNET_LAUNCH_BAR_STATE.eNetOff);
                    break;
                case ALRIRIO_eNET_WIDGET_UPDATE:
                    WidgetOpen = true;
                    break;
                case ALRIRIO_eNET_UI_UPDATE:
                    WidgetOpen = false;
                    break;
            }
            base.WndProc(ref m);
        }

        public void LaunchTray()
        {
            if (eNetPlugin.FindWindow(null, trayTitle) == IntPtr.Zero)
            {
                Process.Start(Path.Combine(multiLangText.getInstallPath(), "eNMTray.exe"));
            }
        }

        public void ShowHelp()
        {
            Help.ShowHelp(this, Path.Combine(multiLangText.getInstallPath(), "eNMHelp.htm"));
        }

        /// <summary>
        /// The page is closing: a running tray gets the handshake without a page, so it stops
        /// posting to this section.
        /// </summary>
        public void ClosePage()
        {
            IntPtr hwd_Tray = eNetPlugin.FindWindow(null, trayTitle);
            if (hwd_Tray != IntPtr.Zero)
            {
                eNetPlugin.PostMessage(hwd_Tray, ALRIRIO_eNET_TRAY_LAUNCH_ID, pluginHandle, IntPtr.Zero);
            }
        }
    }
}
