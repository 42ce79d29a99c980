using System;
using System.Windows.Forms;
using Alririo.Empowering.Framework.Interface;
using MultiLanguage;

namespace eNet
{
    /// <summary>
    /// The plug-in's widget: a small window that shows the plug-in's current state text and keeps
    /// whether the page is open.
    /// </summary>
    public class eNetWidget : Form
    {
        const int ALRIRIO_eNET_UI_UPDATE_PROFILE     = 1292;
        const int ALRIRIO_eNET_WIDGET_UPDATE_PROFILE = 1291;

        private readonly IPlugin plugin;
        private readonly Label stateLabel = new Label();
        public bool PageOpen;

        public eNetWidget(CMultiLang multiLangText, IntPtr pluginHandle, bool pageOpen)
        {
            plugin = (IPlugin)Control.FromHandle(pluginHandle);
            PageOpen = pageOpen;
            Text = plugin.AppName;
            ClientSize = new System.Drawing.Size(220, 40);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            stateLabel.Dock = DockStyle.Fill;
            Controls.Add(stateLabel);
            // The handle is made now, so the plug-in's notices reach a widget not yet shown.
            CreateHandle();
            refreshState();
        }

        private void refreshState()
        {
            stateLabel.Text = plugin.Tooltip;
        }

        public void showWidget()
        {
            refreshState();
            Show();
        }

        public void hideWidget()
        {
            Hide();
        }

        /// <summary>
        /// The launcher's page is closing, so the widget lets go of it.
        /// </summary>
        public void ClosePage()
        {
            PageOpen = false;
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case ALRIRIO_eNET_UI_UPDATE_PROFILE:
                    PageOpen = true;
                    refreshState();
                    break;
                case ALRIRIO_eNET_WIDGET_UPDATE_PROFILE:
                    PageOpen = false;
                    refreshState();
                    break;
            }
            base.WndProc(ref m);
        }
    }
}
