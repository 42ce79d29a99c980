// Stand-in for the launcher's framework: the plug-in interface and the types it hands to the launcher.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Drawing;
using System.Windows.Forms;
using Alririo.Empowering.Windows.Forms.Util;

namespace Alririo.Empowering.Framework.Interface
{
    public enum Component
    {
        HoverIcon,
        Tooltip,
        FormImage,
        ReadyStatus
    }

    public enum AppFeature
    {
        Function,
        HoverImage
    }

    public class AppFeatureCollection : Collection<AppFeature>
    {
    }

    public class UpdateEventArgs : EventArgs
    {
        public int ID;
        public Collection<Component> UpdateObjects;
    }

    public static class IPluginDelegates
    {
        public delegate void UpdateHandler(object sender, UpdateEventArgs e);
    }

    public interface IPlugin
    {
        bool Ready { get; }
        StringCollection Version { get; }
        AppFeatureCollection AppFeatures { get; }
        string AppName { get; }
        string Tooltip { get; }
        int ID { get; }
        int Order { get; }
        Image AppIcon { get; }
        AlphaImageList AppHoverImage { get; }
        Image AppHoverTextImage { get; }
        Image AppFormImage { get; }
        Image AppFormTextImage { get; }
        Form Widget { get; }
        System.Windows.Forms.UserControl AppPage { get; }
        ArrayList AppFuncBtns { get; }
        int AppHoverImageInterval { get; }
        Cursor AppDNDCursor { get; }
        event IPluginDelegates.UpdateHandler OnUpdateApp;
        void ShowWidget();
        void CloseWidget();
        void HideWidget();
        void ShowPage();
        void HidePage();
        void ClosePage();
        void LaunchHelp();
    }
}
