/*
 * Code-behind for a workflow screen. The main constructor creates a WorkflowViewModel, hands it
 * the form, manifest and scroll views, fills the tab control from the view model's layouts and
 * restores the last selected tab from a user setting. Each time the page appears it subscribes to
 * settings-change messages, points the global barcode command at its view model, and handles
 * one-shot results left in the shared g object by other pages, then resets g.PageResult. On
 * disappearing it unsubscribes and saves view-model state, while tab, search and tap events are
 * forwarded to the view model.
 */
using Rg.Plugins.Popup.Extensions;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace FensaZo.Shared.UI
{
    public partial class WorkflowPage : PbContentPage
    {
        private WorkflowViewModel vm;
        /// <summary>
        /// Stays false until the constructor has selected and applied the initial tab, so a
        /// ValueChanged raised while ItemSelected is being set is ignored and TabChanged runs once,
        /// from the constructor.
        /// </summary>
        private bool pageRendered;
        /// <summary>
        /// Lets ShowHero run on the first appearance only, not when the page reappears after a
        /// child page closes.
        /// </summary>
        private bool AppearedOnce;

        /// <summary>
        /// Only loads the XAML; no view model is created on this path.
        /// </summary>
        public WorkflowPage() : base (true)
        {
            this.InitializeComponent();
        }

        public WorkflowPage(CollectionType collectionType, WorkFlowType workflowType, ZXing.Result scanResult = null,
            bool closeOnSave= false) : base (false)
        {
            Logger.Log(LogSeverity.Debug, "Start");
            this.InitializeComponent();
            pageRendered = false;
            AddSafeAreaPaddingBottom(layoutCountPanel, 30);
            AddSafeAreaPaddingTopToActionBar(layoutActionBar);

            vm = new WorkflowViewModel(this, collectionType, workflowType);
            this.BindingContext = vm;
            vm.ManifestFormView = layoutManifest;
            vm.FormView = layoutForm;
            vm.ScrollView = scrollView;

            // The scan is parked in g.LastScanResult rather than processed here; OnAppearing picks
            // it up once the page is shown.
            g.LastScanResult = scanResult;
            vm.CloseOnSave = closeOnSave;

            SubscribeMessages();

            var tabMenuList = new System.Collections.Generic.List<string>();
            foreach (var p in vm.Layouts)
            {
                tabMenuList.Add(p.TabTitle);
            }

            tabControl.Children = tabMenuList;
            // The setting stores the Name of the last selected layout and defaults to the first
            // layout's Name; a stored name that matches no layout falls back to index 0.
            var selectedTabName = SettingManager.GetUserSetting(vm.GetSettingNameSelectedTab(), vm.Layouts[0].Name);
            var indexValue = vm.Layouts.FindIndex(o => o.Name == selectedTabName);
            if (indexValue == -1) indexValue = 0;

            // The tab is selected by TabTitle while the setting is keyed by Name, and TabChanged
            // is then called directly with the resolved index.
            tabControl.ItemSelected = vm.Layouts[indexValue].TabTitle;
            vm.TabChanged(indexValue);     
            pageRendered = true;
            Logger.Log(LogSeverity.Debug, "Finish");
        }

        private void SubscribeMessages()
        {
            MessagingCenter.Subscribe<Application>(this, MessageNames.SettingsChanged.ToString(), (sender) =>
            {
                // Toolbar items are rebuilt on the main thread because the message may be sent
                // from another thread.
                Device.BeginInvokeOnMainThread(() => UpdateToolbarItems()); ;
            });
        }

        private void UnsubscribeMessages()
        {
            MessagingCenter.Unsubscribe<Application>(this, MessageNames.SettingsChanged.ToString());
        }

        protected override void OnAppearing()
        {
            Logger.Log(LogSeverity.Debug, "Start");
            base.OnAppearing();

            // subscribe to messages
            SubscribeMessages();

            // Routes scans received while this page is showing to this page's view model.
            g.BarcodeScannedCommand = vm.BarcodeScannedCommand;

            if(!AppearedOnce)
            {
                AppearedOnce = true;
                vm.ShowHero();
            }

            // process popup selection
            if (g.CurrentSelectedItem != null)
            {
                // The shared selection is cleared before processing so it is handled once and not
                // again on a later appearance.
                var item = g.CurrentSelectedItem;
                g.CurrentSelectedItem = null;
                vm.ProcessPopupSelection(item);
                vm.ProcessFocusForNextControl(null);
            }

            // process barcode scan
            if (g.LastScanResult != null)
            {
                // The pending scan moves to g.ScanResult and LastScanResult is cleared, so it is
                // processed only once.
                g.ScanResult = g.LastScanResult;
                g.LastScanResult = null;
                vm.ProcessScanResult(g.ScanResult.Text, false);
            }

            // After a signature, if photos are enabled and a delivered asset in a Delivery or
            // RedirectToFacility workflow still has no proof-of-delivery image, photo capture
            // starts next; otherwise the signature step finishes.
            if (g.PageResult == PageResults.SignaturePage)
            {
                vm.asset.SignatureImageID = g.CurrentAsset.SignatureImageID;
                if (g.Settings.ShowPicture && vm.asset.IsDelivered && !vm.asset.ProofOfDeliveryImageID.HasValue &&
                    (g.CurrentWorkFlowType == WorkFlowType.Delivery ||
                    g.CurrentWorkFlowType == WorkFlowType.RedirectToFacility))
                    vm.TakePictureCommand.Execute(null);
                else vm.SignatureSaved();
            }
            else if (g.PageResult == PageResults.DeliveryImagePage)
            {
                bool showSignature = false;

                // This mirrors the signature branch: after a photo, a signature is requested when
                // signatures are enabled, the asset is delivered and has none, in the same two
                // workflow types.
                vm.asset.ProofOfDeliveryImageID = g.CurrentAsset.ProofOfDeliveryImageID;

                if (g.Settings.ShowSignature && vm.asset.IsDelivered && !vm.asset.SignatureImageID.HasValue &&
                    (g.CurrentWorkFlowType == WorkFlowType.Delivery ||
                    g.CurrentWorkFlowType == WorkFlowType.RedirectToFacility))
                {
                    showSignature = true;
                }
                else
                {
                    showSignature = false;
                }
                
                vm.DeliveryImageSaved(showSignature);
            }
            else if (g.PageResult == PageResults.EditPanels)
            {
                vm.UpdatePanelCount();
                if (vm.IsManifest)
                    vm.LoadManifestAssets();
            }
            else if (g.PageResult == PageResults.CaptureImage)
            {
                vm.UpdateImageCount();
            }
            else if (g.PageResult == PageResults.EditAssets)
            {
                vm.LoadManifestAssets();
            }

            // Resetting the result keeps the same branch from running again on the next
            // appearance.
            g.PageResult = PageResults.None;
            Logger.Log(LogSeverity.Debug, "Finish");
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // unsubscribe from messages
            UnsubscribeMessages();

            // Runs on every disappearance, including navigation to child pages such as the
            // signature or image pages.
            vm.SaveState();
        }

        private void RefreshNavigationBar()
        {
            NavigationPage.SetHasBackButton(this, vm.ActionToolbar.ShowBack);
        }

        private void UpdateToolbarItems()
        {
            Logger.Log(LogSeverity.Info, "Start");
            // The items are cleared and rebuilt from the current flags, so a hidden option leaves
            // no stale item and the filter icon uses the current FilterIconName.
            this.ToolbarItems.Clear();

            if (vm.ActionToolbar.ShowHelp)
            {
                ToolbarItem toolBarItem = new ToolbarItem
                {
                    AutomationId = "toolbarHelp",
                    Icon = "icon_help_white.png",
                    Command = vm.ShowHelpCommand,
                    Order = ToolbarItemOrder.Secondary
                };

                this.ToolbarItems.Add(toolBarItem);
            }

            
            if (vm.ActionToolbar.ShowFilter)
            {
                ToolbarItem toolBarItem = new ToolbarItem
                {
                    AutomationId = "toolbarFilter",
                    Icon = vm.FilterIconName,
                    Command = vm.ShowFilterCommand,
                    Order = ToolbarItemOrder.Secondary
                };

                this.ToolbarItems.Add(toolBarItem);
                Logger.Log(LogSeverity.Info, "Filter icon " + vm.FilterIconName);
            }
            
            if (vm.ActionToolbar.ShowSettings)
            {
                ToolbarItem toolBarItem = new ToolbarItem
                {
                    AutomationId = "toolbarSettings",
                    Icon = "icon_settings_white.png",
                    Command = vm.ShowSettingsCommand,
                    Order = ToolbarItemOrder.Secondary
                };

                this.ToolbarItems.Add(toolBarItem);
            }
            Logger.Log(LogSeverity.Info, "Finish");
        }

        private void TabControl_ValueChanged(object sender, SelectedItemChangedEventArgs e)
        {
            string selectedTabTitle = e.SelectedItem as string;
            // The selected title is mapped back to a layout index; a title that matches no layout
            // selects the first tab.
            var indexValue = vm.Layouts.FindIndex(o => o.TabTitle == selectedTabTitle);
            if (indexValue == -1) indexValue = 0;

            if (pageRendered)
            {
                vm.TabChanged(indexValue);
            }
        }

        private void OnMenuBodyTapped(object sender, EventArgs e)
        {
            vm.HideMenus();
        }

        private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // A null text is stored as an empty string, so this handler never sets SearchText to
            // null.
            if (e.NewTextValue != null)
            {
                this.vm.SearchText = e.NewTextValue;
            }
            else
            {
                vm.SearchText = string.Empty;
            }
        }

        /// <summary>
        /// Only buttonPackageList is faded, over 250 ms; since opacity is an int, only whole values
        /// such as 0 or 1 can be requested.
        /// </summary>
        public async Task FadeCountPanel(int opacity)
        {
            await Task.WhenAll(
                buttonPackageList.FadeTo(opacity, 250)
            );
        }
    }
}
