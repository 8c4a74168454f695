/*
 * Keeps the on/off state of a page's action-bar items and menu entries as plain boolean fields,
 * each exposed through a property whose setter calls MvvmHelpers' SetProperty. SetProperty stores
 * the value and notifies only when it differs from the stored one, so setting a flag to its
 * current value raises nothing. No setter reads or changes another flag, so a page that wants
 * several items must set each one itself.
 */
using MvvmHelpers;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Which action-bar items and menu entries a page shows. Every flag starts off and raises
    /// PropertyChanged when it changes, so XAML can bind to it.
    /// </summary>
    public class ActionBar : ObservableObject
    {
        /// <summary>
        /// SetProperty takes the name it notifies from the calling property through
        /// CallerMemberName, so renaming a property also changes the name that bindings must use.
        /// </summary>
        bool show;
        public bool Show { get { return show; } set { SetProperty(ref show, value); } }

        bool showBack;
        public bool ShowBack { get { return showBack; } set { SetProperty(ref showBack, value); } }

        /// <summary>
        /// ShowHelp and ShowHelpMenu are independent flags, as are ShowSettings and
        /// ShowSettingsMenu below; turning one on leaves its partner as it was.
        /// </summary>
        bool showHelp;
        public bool ShowHelp { get { return showHelp; } set { SetProperty(ref showHelp, value); } }

        bool showFilter;
        public bool ShowFilter { get { return showFilter; } set { SetProperty(ref showFilter, value); } }

        bool showSettings;
        public bool ShowSettings { get { return showSettings; } set { SetProperty(ref showSettings, value); } }

        bool showHelpMenu;
        public bool ShowHelpMenu { get { return showHelpMenu; } set { SetProperty(ref showHelpMenu, value); } }

        bool showSettingsMenu;
        public bool ShowSettingsMenu { get { return showSettingsMenu; } set { SetProperty(ref showSettingsMenu, value); } }

        bool showTabs;
        public bool ShowTabs { get { return showTabs; } set { SetProperty(ref showTabs, value); } }

        bool showSign;
        public bool ShowSign { get { return showSign; } set { SetProperty(ref showSign, value); } }

        bool showSave;
        public bool ShowSave { get { return showSave; } set { SetProperty(ref showSave, value); } }

        bool showCancel;
        public bool ShowCancel { get { return showCancel; } set { SetProperty(ref showCancel, value); } }

        /// <summary>
        /// To add an item, copy one field and property pair; a property that assigns its field
        /// directly would skip the change notification.
        /// </summary>
        bool showCapturePhoto;
        public bool ShowCapturePhoto { get { return showCapturePhoto; } set { SetProperty(ref showCapturePhoto, value); } }

        bool showGroupStartOver;
        public bool ShowGroupStartOver { get { return showGroupStartOver; } set { SetProperty(ref showGroupStartOver, value); } }

        bool showDone;
        public bool ShowDone { get { return showDone; } set { SetProperty(ref showDone, value); } }

        bool showGroupBack;
        public bool ShowGroupBack { get { return showGroupBack; } set { SetProperty(ref showGroupBack, value); } }

        bool showPrimaryLeft;
        public bool ShowPrimaryLeft { get { return showPrimaryLeft; } set { SetProperty(ref showPrimaryLeft, value); } }

        bool showTakePictureMenu;
        public bool ShowTakePictureMenu { get { return showTakePictureMenu; } set { SetProperty(ref showTakePictureMenu, value); } }

        bool showImageDeleteMenu;
        public bool ShowImageDeleteMenu { get { return showImageDeleteMenu; } set { SetProperty(ref showImageDeleteMenu, value); } }

        bool showImageSelectMenu;
        public bool ShowImageSelectMenu { get { return showImageSelectMenu; } set { SetProperty(ref showImageSelectMenu, value); } }

        bool showPrintLabel;
        public bool ShowPrintLabel { get { return showPrintLabel; } set { SetProperty(ref showPrintLabel, value); } }

        bool showPackageEditMenu;
        public bool ShowPackageEditMenu { get { return showPackageEditMenu; } set { SetProperty(ref showPackageEditMenu, value); } }

        bool showPackageDetailsMenu;
        public bool ShowPackageDetailsMenu { get { return showPackageDetailsMenu; } set { SetProperty(ref showPackageDetailsMenu, value); } }

        bool showPackageDeleteMenu;
        public bool ShowPackageDeleteMenu { get { return showPackageDeleteMenu; } set { SetProperty(ref showPackageDeleteMenu, value); } }
    }
}
