/*
 * Provides the workflow form's commands: each ICommand property builds its Command on first read,
 * and each command runs a private Execute method that logs events, shows dialogs or pushes pages.
 * The methods share CurrentFormState (single or group), the current asset, g.CurrentAssetGroup and
 * the ActionToolbar flags. GoToItemControls and GoToGroupControls switch between the single-item
 * and group forms by replacing the asset, reloading the form and recomputing toolbar visibility
 * through SetActionToolbarProperties. Tab visibility and the acknowledgment of hero dialogs are
 * saved through SettingManager, under keys built from the current collection type and workflow
 * type.
 */
using Rg.Plugins.Popup.Pages;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using FensaZo.Shared.UI.Pages;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaZo.Shared.UI
{
    public partial class WorkflowViewModel : ViewModelBase
    {
        /// <summary>
        /// Asks the user to confirm before the whole group is cleared. The tracking numbers and the
        /// group count are logged first, and the answer is logged as Accept or Cancel.
        /// GroupStartOver runs only after the user accepts.
        /// </summary>
        private async Task ExecuteGroupStartOver()
        {
            string trackingNumbers = AssetManager.GetTrackingNumbers(Data.Instance.CurrentAssetGroup);
            int count = Data.Instance.CurrentAssetGroup.Count();
            string workflow = g.CurrentWorkFlowType.ToString();

            Logger.Track(TrackEvent.LayoutNamePlus("GroupStartOver"), NameValue.Count(count), NameValue.TrackingNumbers(trackingNumbers),
               step: nameof(ExecuteGroupStartOver));

            string title = TextResources.form_group_start_over_title;
            // The asset collection type has its own message text. Both texts are formatted with
            // the group count, so a group of 3 items puts 3 into the message.
            string messageFormat = g.CurrentCollectionType == CollectionType.asset ? TextResources.form_group_start_over_asset_message : TextResources.form_group_start_over_message;
            string message = string.Format(messageFormat, count);
            string acceptButton = TextResources.form_group_start_over_accept;
            string cancelButton = TextResources.button_cancel;

            bool accept = await ShowDialogAccept(title, message, acceptButton, cancelButton);
            Logger.Track(TrackEvent.LayoutNamePlus(accept ? "GroupStartOver.Accept" : "GroupStartOver.Cancel"),
                step: nameof(ExecuteGroupStartOver));
            if (accept)
            {
                await GroupStartOver();

            }
        }
   
        /// <summary>
        /// Like every command property here, this one creates its Command on first read and caches
        /// it in the backing field. Bindings then get the same instance on every read.
        /// </summary>
        public ICommand GotoGroupPageCommand
        {
            get { return _gotoGroupPageCommand ?? (_gotoGroupPageCommand = new Command(async () => await ExecuteGotoGroupPage())); }
        }

        /// <summary>
        /// Only the single-item form can switch to the group form. A call while already in group
        /// state does nothing.
        /// </summary>
        private async Task ExecuteGotoGroupPage()
        {
            
            if (CurrentFormState == FormState.single) // only switch from Single to Group
            {
                int count = Data.Instance.CurrentAssetGroup.Count();
                string workflow = g.CurrentWorkFlowType.ToString();
                Logger.Track(TrackEvent.LayoutNamePlus("GoToGroup"), NameValue.Count(count),
                    step: nameof(ExecuteGotoGroupPage));

                // If the form is dirty but its asset is not yet decoded, the tracking number field
                // is unfocused and the form is not switched on this call.
                if (IsDirty && !asset.IsDecoded)  // for IsDirty scenario
                    TrackingNumberFormItem.UnFocus();
                else
                    await GoToGroupControls();
            }
        }

        public ICommand GetDeliveryProofCommand
        {
            get { return _getDeliveryProofCommand ?? (_getDeliveryProofCommand = new Command(async () => await ExecuteGetDeliveryProof())); }
        }

        /// <summary>
        /// The signature page is used unless only a proof picture is required. When a signature is
        /// required it wins, even if a picture is also required.
        /// </summary>
        private async Task ExecuteGetDeliveryProof()
        {
            if (g.Settings.IsSignatureRequired)
                await ExecuteSign();
            else if (g.Settings.IsProofPictureRequired)
                await ExecuteCamera();
            else
                await ExecuteSign();
        }

        public ICommand SaveCommand
        {
            get { return _saveCommand ?? (_saveCommand = new Command(async () => await ExecuteSave())); }
        }

        /// <summary>
        /// The result depends on the asset's state. A decoded asset is saved, through the group
        /// path or the single path. An undecoded asset with a typed tracking number has that number
        /// processed as manual entry. With neither, a form-level error is shown and the device
        /// vibrates.
        /// </summary>
        private async Task ExecuteSave()
        {
            if (asset.IsDecoded)
            {
                if (CurrentFormState == FormState.group)
                {
                    await DoGroupSave(true);
                }
                else
                {
                    await DoSaveOrPrintBasedOnLabelSetting();
                    // The page closes after a single-item save only when CloseOnSave is set. The
                    // group save path never closes it here.
                    if (CloseOnSave)
                    {
                        await ClosePage();
                    }

                }
            }
            else if (!string.IsNullOrEmpty(asset.TrackingNumber))
            {
                IsTrackingNumberManuallyEntered = true;
                await ProcessTrackingNumber(asset.TrackingNumber, true);
            }
            else
            {
                ShowFormLevelError(true, TextResources.form_missing_required_field);

                Vibrate(VibrateType.Long);
            }
        }

        /// <summary>
        /// Only the auto label mode prints during save. Manual and other modes only save, and
        /// manual printing goes through PrintLabelCommand instead.
        /// </summary>
        private async Task DoSaveOrPrintBasedOnLabelSetting()
        {
            if (g.CurrentLayout.PrintLabel == PrintLabel.auto)
            {
                await DoSaveAndPrint();
            }
            else
            {
                await DoSave();
            }
        }

        public ICommand SignCommand
        {
            get { return _signCommand ?? (_signCommand = new Command(async () => await ExecuteSign())); }
        }

        public ICommand TakePictureCommand
        {
            get { return _takePictureCommand ?? (_takePictureCommand = new Command(async () => await ExecuteCamera())); }
        }

        /// <summary>
        /// The signature page gets a count of 0 in single state and the group size in group state.
        /// It is wrapped in a secondary navigation page and pushed modally.
        /// </summary>
        private async Task ExecuteSign()
        {
            int count = 0;
            if (CurrentFormState == FormState.group)
                count = g.CurrentAssetGroup.Count;

            await PushModalPage(
                new SecondaryNavigationPage(
                    new SignaturePage(asset.Type, asset.StatusName, count),
                PbColor.SecondaryNavBar), true);
        }

        private async Task ExecuteCamera()
        {
            // Clearing IsPackageImages marks this capture as a proof picture. ExecutePhoto sets
            // the flag to true for package images.
            g.IsPackageImages = false;
            // When no asset is current, the first group member becomes the current asset, so the
            // capture has an asset to belong to. An empty group leaves the current asset null.
            if (g.CurrentAsset == null && g.CurrentAssetGroup.Count > 0)
                g.CurrentAsset = g.CurrentAssetGroup[0];

            // On iOS the camera page is shown modally inside its own navigation page. Other
            // platforms push it onto the current navigation stack.
            if (IsIos)
            {
                await Navigation.PushModalAsync(new PrimaryNavigationPage(new CameraPage()));
            }
            else
            {
                await Navigation.PushAsync(new CameraPage());
            }
        }


        public void UpdatePanelCount()
        {
            GroupCount = g.CurrentAssetGroup.Count;
            Task.Run(() =>
            {
            });
        }


        public ICommand DoneCommand
        {
            get { return _doneCommand ?? (_doneCommand = new Command(async () => await ExecuteDone())); }
        }

        /// <summary>
        /// Logs the group count, saves the current group through AssetManager, then leaves the
        /// page.
        /// </summary>
        private async Task ExecuteDone()
        {
            int count = Data.Instance.CurrentAssetGroup.Count();
            Logger.Track(TrackEvent.LayoutNamePlus("Done"), NameValue.Count(count),
                step: nameof(ExecuteDone));
            AssetManager.SaveCurrentGroup();
            await PopAsync(true);

        }

        public ICommand PhotoCommand
        {
            get { return _photoCommand ?? (_photoCommand = new Command(async () => await ExecutePhoto())); }
        }

        private async Task ExecutePhoto()
        {
            g.IsPackageImages = true;
            // Capture is refused when group delivery is selected, the group image limit equals the
            // configured maximum, and no images exist yet. In that case the capacity message is
            // shown instead of the gallery.
            if (g.IsGroupDeliverSelected && g.MaxImagesInGroup == g.Settings.MaxImages && g.Images.Count == 0)
            {
                string message = TextResources.image_capture_capacity_exceeded_group;
                string title = TextResources.image_gallery_title;
                string accept = TextResources.image_ok_button;
                await ShowDialog(title, message, accept);
            }
            else
                await PushPage(new ImageGalleryPage(asset), true);
        }

        public ICommand PrintLabelCommand
        {
            get { return _printlabelCommand ?? (_printlabelCommand = new Command(async () => await ExecutePrintLabel(asset))); }
        }

        /// <summary>
        /// Repeats printing until it succeeds or the user declines to retry. ProcessPrintError is
        /// asked only after a failed attempt. A first-try success ends the loop at once, because
        /// retry is still false.
        /// </summary>
        private async Task ExecutePrintLabel(Asset a)
        {
            bool success = false;
            bool retry = false;
            do
            {
                IsBusy = true;
                success = await PrintManager.Current.PrintLabel(a);
                // IsBusy stays true through this wait, so the busy indicator covers both the print
                // call and the printer's status delay.
                await Task.Delay(500); //  required by printer to update status
                IsBusy = false;
                if (!success)
                {
                    retry = await ProcessPrintError();
                }
            }
            while (!success & retry);

        }

        public ICommand ShowHelpCommand
        {
            get { return _showHelpCommand ?? (_showHelpCommand = new Command(ExecuteShowHelp)); }
        }

        /// <summary>
        /// Toggles the help menu and always closes the settings menu, so the two menus are never
        /// open at once. ExecuteShowSettings does the reverse.
        /// </summary>
        private void ExecuteShowHelp()
        {
            ActionToolbar.ShowHelpMenu = !ActionToolbar.ShowHelpMenu;
            ActionToolbar.ShowSettingsMenu = false;
        }

        public ICommand ShowScanInstructionsCommand
        {
            get { return _showScanInstructionsCommand ?? (_showScanInstructionsCommand = new Command(async () => await ExecuteShowScanInstructions())); }
        }

        private async Task ExecuteShowScanInstructions()
        {
            HideMenus();
            await PushPage(new ScanHelpPage(), true);
        }

        public ICommand ShowLockerHelpCommand
        {
            get { return _showLockerHelpCommand ?? (_showLockerHelpCommand = new Command(async () => await ExecuteShowLockerHelp())); }
        }

        private async Task ExecuteShowLockerHelp()
        {
            await ShowDialog(TextResources.lockers_help_instructions_title, TextResources.lockers_help_instructions_msg, TextResources.button_close);
        }

        public ICommand ShowHeroCommand
        {
            get { return _showHeroCommand ?? (_showHeroCommand = new Command(async () => await ExecuteShowHero())); }
        }

        /// <summary>
        /// Shows an introduction dialog chosen by collection type first, then by workflow type. The
        /// command calls it with the default showPrimaryOnly of true, so only the main deliver
        /// dialog appears. Passing false shows the packages dialog before it.
        /// </summary>
        async Task ExecuteShowHero(bool showPrimaryOnly = true)
        {
            HideMenus();
            string title = string.Empty;
            string message = string.Empty;

            // new design
            if (g.CurrentCollectionType == CollectionType.asset)
            {
                title = TextResources.asset_hero_title;
                message = TextResources.asset_hero_message;

                await ShowDialog(title, message, TextResources.button_got_it);
            }
            else if (g.CurrentWorkFlowType == WorkFlowType.receive)
            {
                title = TextResources.quick_receive_hero_title;
                message = TextResources.quick_receive_hero_message;

                await ShowDialog(title, message, TextResources.button_got_it);
            }
            else if (g.CurrentWorkFlowType == WorkFlowType.deliver)
            {
                // only show when Package tab has content
                if (!showPrimaryOnly)
                {
                    title = TextResources.manage_packages_deliver_hero_title;
                    message = TextResources.manage_packages_deliver_hero_message;
                    await ShowDialog(title, message, TextResources.button_got_it);
                }

                title = TextResources.deliver_hero_title;
                message = TextResources.deliver_hero_message;

                await ShowDialog(title, message, TextResources.button_got_it);
            }

            // assume the dialog was dismissed successfully, so just record that user got it
            bool gotIt = true;
            // The got-it setting is written even when no branch matched and no dialog appeared.
            // The key comes from GetSettingNameHeroWorkflowGotIt.
            SettingManager.SetUserSetting(GetSettingNameHeroWorkflowGotIt(), gotIt.ToString());
        }
        public ICommand ShowHeroPackagesNotYetReceivedCommand
        {
            get { return _showHeroPackagesNotYetReceivedCommand ?? (_showHeroPackagesNotYetReceivedCommand = new Command(async () => await ExecuteShowHeroPackagesNotYetReceived())); }
        }

        /// <summary>
        /// Always shows the packages-not-yet-received dialog and records the same workflow got-it
        /// setting as ExecuteShowHero.
        /// </summary>
        async Task ExecuteShowHeroPackagesNotYetReceived()
        {
            HideMenus();
            string title = string.Empty;
            string message = string.Empty;

            // only show when Package tab has content

            title = TextResources.manage_packages_deliver_hero_title;
            message = TextResources.manage_packages_deliver_hero_message;
            await ShowDialog(title, message, TextResources.button_got_it);


            // assume the dialog was dismissed successfully, so just record that user got it
            bool gotIt = true;
            SettingManager.SetUserSetting(GetSettingNameHeroWorkflowGotIt(), gotIt.ToString());
        }

        public ICommand ShowFilterCommand
        {
            get { return _showFilterCommand ?? (_showFilterCommand = new Command(async () => await ExecuteShowFilter())); }
        }

        /// <summary>
        /// The filter page is wrapped in a plain NavigationPage with white bar text and shown
        /// modally.
        /// </summary>
        async Task ExecuteShowFilter()
        {
            NavigationPage navigationPage = new NavigationPage(new ManifestFilterPage());
            navigationPage.BarTextColor = Color.White;
            await PushModalPage(navigationPage, true);
        }


        public ICommand ShowSettingsCommand
        {
            get { return _showSettingsCommand ?? (_showSettingsCommand = new Command(ExecuteShowSettings)); }
        }

        void ExecuteShowSettings()
        {
            ActionToolbar.ShowSettingsMenu = !ActionToolbar.ShowSettingsMenu;
            ActionToolbar.ShowHelpMenu = false;
        }

        public ICommand ShowHideTabCommand
        {
            get { return _showHideTabCommand ?? (_showHideTabCommand = new Command(ExecuteShowHideTab)); }
        }

        /// <summary>
        /// Flips tab visibility and saves the new value under the same key that SetTabVisibility
        /// reads. The choice therefore survives until that key is read again.
        /// </summary>
        void ExecuteShowHideTab()
        {
            HideMenus();
            ActionToolbar.ShowTabs = !ActionToolbar.ShowTabs;
            string settingName = GetSettingNameShowTab();
            SettingManager.SetUserSetting(settingName, ActionToolbar.ShowTabs.ToString());
        }

        public ICommand ShowMobilePrinterHelpCommand
        {
            get { return _showMobilePrinterHelpCommand ?? (_showMobilePrinterHelpCommand = new Command(async () => await ExecuteShowMobilePrinterHelpCommand())); }
        }

        async Task ExecuteShowMobilePrinterHelpCommand()
        {
            HideMenus();
            string title = string.Empty;
            string message = string.Empty;

            title = TextResources.form_mobile_print_label_dialog_title;
            // Auto and manual modes each have their own message. Any other mode gets the off
            // message.
            if (g.CurrentLayout.PrintLabel == PrintLabel.auto)
                message = TextResources.form_mobile_print_label_auto_dialog_message;
            else if (g.CurrentLayout.PrintLabel == PrintLabel.manual)
                message = TextResources.form_mobile_print_label_manual_dialog_message;
            else
                message = TextResources.form_mobile_print_label_off_dialog_message;

            await ShowDialog(title, message, TextResources.button_ok);
        }

        /// <summary>
        /// The dialog and the got-it setting apply only in auto print-label mode. In other modes
        /// only the Start and Finish log lines are written.
        /// </summary>
        async Task ShowMobilePrintLabelHeroDialog()
        {
            Logger.Log(LogSeverity.info, "Start");

            string title = TextResources.form_mobile_print_label_dialog_title;
            string message = TextResources.form_mobile_print_label_auto_dialog_message;

            if (g.CurrentLayout.PrintLabel == PrintLabel.auto)
            {
                await ShowDialog(title, message, TextResources.button_ok);

                // assume the dialog was dismissed successfully, so just record that user got it
                bool gotIt = true;
                    SettingManager.SetUserSetting(GetSettingNameHeroMobilePrintLabelGotIt(), gotIt.ToString());

            }

            Logger.Log(LogSeverity.info, "Finish");
        }

        // PERSIST

        internal string GetSettingNameShowTab()
        {
            // The key is lowercased after formatting. For example, collection type asset with
            // workflow receive gives mobile_workflow_show_tab_asset_receive, so each combination
            // keeps its own setting.
            string result = string.Format("{0}_{1}_{2}",
                "mobile_workflow_show_tab",
                g.CurrentCollectionType,
                g.CurrentWorkFlowType).ToLower();
            return result;
        }

        internal string GetSettingNameSelectedTab()
        {
            string result = string.Format("{0}_{1}_{2}",
                "mobile_workflow_selected_tab",
                g.CurrentCollectionType,
                g.CurrentWorkFlowType).ToLower();
            return result;
        }

        internal string GetSettingNameSelectedLockerTab()
        {
            // same as GetSettingNameSelectedTab, but used for Locker specific tabs

            string result = string.Format("{0}_{1}_{2}",
                "mobile_locker_selected_tab",
                g.CurrentCollectionType,
                g.CurrentWorkFlowType).ToLower();
            return result;
        }

        internal string GetSettingNameHeroWorkflowGotIt()
        {
            string result = string.Format("{0}_{1}_{2}",
                "mobile_workflow_hero_got_it",
                g.CurrentCollectionType,
                g.CurrentWorkFlowType).ToLower();
            return result;
        }
        internal string GetSettingNameHeroMobilePrintLabelGotIt()
        {
            // This key ignores collection and workflow types, so one acknowledgment covers all
            // workflows.
            string result = "mobile_print_label_got_it".ToLower();
            return result;
        }

        /// <summary>
        /// Closes both toolbar menus. Commands that open pages or dialogs call it first so no menu
        /// stays open.
        /// </summary>
        public void HideMenus()
        {
            ActionToolbar.ShowSettingsMenu = false;
            ActionToolbar.ShowHelpMenu = false;
        }

        public ICommand ShowPackageListCommand
        {
            get { return _showPackageListCommand ?? (_showPackageListCommand = new Command(async () => await ExecuteShowPackageList())); }
        }

        async Task ExecuteShowPackageList()
        {
            // The package list page is built with a null argument and pushed as a modal page with
            // a back button.
            Page packageListPage = new PackageListPage(null);
            await PushModalPageWithBack(packageListPage);
        }

        bool InEdit
        {

            get
            {
                // Counts as editing when the form is dirty, being edited or holds a decoded asset.
                // A manifest is never treated as in edit.
                return (IsDirty || IsEditing || asset.IsDecoded) && !IsManifest;
            }
        }

        void SetActionToolbarProperties()
        {
            // The toolbar shows while editing or whenever the group has members. The single-state
            // block then picks the editing buttons, where photo and print need a decoded asset.
            ActionToolbar.Show = InEdit || GroupCount > 0;
            if (CurrentFormState == FormState.single)
            {
                ActionToolbar.ShowSign = false;
                ActionToolbar.ShowSave = InEdit;
                ActionToolbar.ShowCancel = InEdit;
                ActionToolbar.ShowCapturePhoto = InEdit && asset.IsDecoded && g.CurrentUser.HasPhotoCapture && !IsRearLoading;
                ActionToolbar.ShowPrintLabel = InEdit && asset.IsDecoded && g.CurrentLayout.PrintLabel == PrintLabel.manual;
            }
            // Reset here and decided again by SetTabVisibility at the end of this method.
            ActionToolbar.ShowTabs = false;
            if (!InEdit && GroupCount > 0)
            {
                // With group members present and no edit in progress, the single form offers Start
                // Over when the layout has group controls, and Done otherwise. The group form
                // offers photo capture only for a selected group delivery outside a manifest.
                bool groupStartOver = CurrentFormState == FormState.single && g.CurrentLayout.HasGroupControls;
                ActionToolbar.ShowGroupStartOver = groupStartOver;
                ActionToolbar.ShowCapturePhoto = CurrentFormState == FormState.group && g.IsGroupDeliverSelected && !IsManifest;
                ActionToolbar.ShowDone = !groupStartOver && CurrentFormState == FormState.single;

            }
            else
            {
                ActionToolbar.ShowGroupStartOver = false;
                ActionToolbar.ShowDone = false;
                ActionToolbar.ShowGroupBack = false;
            }
            // Set after the branch, so the group back button follows the form state whatever the
            // branch above chose.
            ActionToolbar.ShowGroupBack = CurrentFormState == FormState.group;
            ActionToolbar.ShowHelp = false;
            // The order matters: tab visibility and the two Check methods run after every flag
            // above is set.
            SetTabVisibility();
            CheckProofOfDeliveryRequiredSetting();
            CheckButtonVisibleSetting();
        }

        /// <summary>
        /// The settings button appears whenever there are multiple layouts.
        /// </summary>
        private void SetTabVisibility()
        {


            ActionToolbar.ShowSettings = HasMultipleLayouts;

            // Tabs are restored only with multiple layouts and while editing or with an empty
            // group. Otherwise they stay hidden.
            if ((InEdit || !g.CurrentAssetGroup.Any()) && HasMultipleLayouts)
            {
                //restore show tab setting
                bool showTab = true;
                string settingName = GetSettingNameShowTab();
                // With no saved value the default is "True", because this branch requires
                // HasMultipleLayouts.
                string defaultValue = HasMultipleLayouts.ToString();
                string showTabValue = SettingManager.GetUserSetting(settingName, defaultValue);
                // If the saved value cannot be parsed, TryParse sets showTab to false, so the tabs
                // are hidden.
                Boolean.TryParse(showTabValue, out showTab);

                ActionToolbar.ShowTabs = showTab;
            }
            else
            {
                ActionToolbar.ShowTabs = false;
            }
        }

        /// <summary>
        /// Returns to the single-item form with a fresh asset. The toolbar is recomputed only after
        /// the form has loaded, so InEdit sees the new asset.
        /// </summary>
        private async Task GoToItemControls()
        {
            CurrentFormState = FormState.single;
            OnPropertyChanged("ShowCountPanel");

            InitNewAsset(true);

            await LoadFormAsync();
            SetActionToolbarProperties();
        }

        private async Task GoToGroupControls()
        {
            CurrentFormState = FormState.group;
            OnPropertyChanged("ShowCountPanel");
            SetActionToolbarProperties();
            // The group form works on a new asset marked as decoded. ExecuteSave then takes the
            // DoGroupSave path instead of treating the form as missing a tracking number.
            asset = new Asset(g.CurrentCollectionType) { IsDecoded = true };

            // The first group member with a recipient supplies the recipient for the group asset.
            // If none has one, the recipient stays unset.
            Asset firstAsset = g.CurrentAssetGroup.Find(o => o.RecipientID != null);

            if (firstAsset != null)
                asset.RecipientID = firstAsset.RecipientID;

            await LoadFormAsync();

            // Once the form has loaded, the focused item is cleared, defaults are applied and the
            // form is refreshed for the group asset.
            CurrentFormItem = null;
            SetDefaults();
            RefreshForm();
        }
    }
}
