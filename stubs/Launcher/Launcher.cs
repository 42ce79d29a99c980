// Stand-in for the launcher (the host program): a short example that does the host's part and no
// more. It registers the plug-in's key, creates eNetPlugin and then uses it only through IPlugin.
using System;
using System.Drawing;
using System.Windows.Forms;
using Alririo.Empowering.Framework.Interface;
using Microsoft.Win32;

namespace Launcher
{
    public class LauncherForm : Form
    {
        private const string REG_PLUGIN_PATH = @"SOFTWARE\Alririo\Empowering Technology 2.5\Framework\Plugins\eNet";

        private readonly IPlugin plugin;
        private readonly PictureBox icon = new PictureBox();
        private readonly PictureBox hoverImage = new PictureBox();
        private readonly PictureBox hoverTextImage = new PictureBox();
        private readonly PictureBox formImage = new PictureBox();
        private readonly PictureBox formTextImage = new PictureBox();
        private readonly Label tooltip = new Label { AutoSize = true };
        private readonly Label ready = new Label { AutoSize = true };

        [STAThread]
        public static void Main()
        {
            Registry.CurrentUser.CreateSubKey(REG_PLUGIN_PATH).Close();
            Application.Run(new LauncherForm(new eNet.eNetPlugin()));
        }

        public LauncherForm(IPlugin plugin)
        {
            this.plugin = plugin;
            Text = "Launcher";
            ClientSize = new Size(640, 400);

            FlowLayoutPanel header = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 72 };
            foreach (PictureBox box in new[] { icon, hoverImage, hoverTextImage, formImage, formTextImage })
            {
                box.SizeMode = PictureBoxSizeMode.AutoSize;
                box.BorderStyle = BorderStyle.FixedSingle;
                header.Controls.Add(box);
            }
            header.Controls.Add(new Label { Text = plugin.AppName, AutoSize = true });
            header.Controls.Add(tooltip);
            header.Controls.Add(ready);
            icon.Image = plugin.AppIcon;
            icon.Cursor = plugin.AppDNDCursor;
            hoverTextImage.Image = plugin.AppHoverTextImage;
            formTextImage.Image = plugin.AppFormTextImage;
            foreach (Component part in Enum.GetValues(typeof(Component)))
            {
                refresh(part);
            }

            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44 };
            foreach (Control button in plugin.AppFuncBtns)
            {
                bar.Controls.Add(button);
            }
            Button help = new Button { Text = "Help" };
            help.Click += delegate { plugin.LaunchHelp(); };
            bar.Controls.Add(help);

            Control page = plugin.AppPage;
            page.Dock = DockStyle.Fill;
            Controls.Add(page);
            Controls.Add(bar);
            Controls.Add(header);

            plugin.OnUpdateApp += plugin_OnUpdateApp;
            Shown += delegate
            {
                plugin.ShowPage();
                Form widget = plugin.Widget;
                plugin.ShowWidget();
            };
            FormClosing += delegate
            {
                plugin.ClosePage();
                plugin.CloseWidget();
            };
        }

        private void plugin_OnUpdateApp(object sender, UpdateEventArgs e)
        {
            foreach (Component part in e.UpdateObjects)
            {
                refresh(part);
            }
            Console.WriteLine("Update {0}: Tooltip \"{1}\", Ready {2}", string.Join(", ", e.UpdateObjects), plugin.Tooltip, plugin.Ready);
        }

        private void refresh(Component part)
        {
            switch (part)
            {
                case Component.HoverIcon:
                    hoverImage.Image = plugin.AppHoverImage[0];
                    break;
                case Component.Tooltip:
                    tooltip.Text = plugin.Tooltip;
                    break;
                case Component.FormImage:
                    formImage.Image = plugin.AppFormImage;
                    break;
                case Component.ReadyStatus:
                    ready.Text = "Ready: " + plugin.Ready;
                    break;
            }
        }
    }
}
