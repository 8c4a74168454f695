/*
 * Code-behind for the home screen, which wires toolbar buttons, tap handlers and the page
 * lifecycle to a HomeViewModel built with this page. The constructor hands the view model a
 * progress command and, when the current user has an auth token, starts a sync-and-load in the
 * background. Each time the page appears it takes pending scan and selection state from the shared
 * g object and clears it, so each result is handled once. It then starts a locker load and runs
 * the view model's checks and dialogs. The search panel and the overflow menu are toggled so that
 * opening one closes the other.
 */
using System;
using System.Threading.Tasks;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Windows.Input;

namespace FensaZo.Shared.UI
{
    public partial class HomePage : PbContentPage
    {
        HomeViewModel vm;
        WorkflowPage cachedWorkflowPage;
        ICommand _progressCommand;

        public HomePage() : base(showLogo: false)
        {
            InitializeComponent();

            AddSafeAreaPaddingBottom(layoutBottom);
            AddSafeAreaPaddingTopToActionBar(layoutHero);

            NavigationPage.SetHasBackButton(this, false);
            // The page and the view model point at each other: the view model gets the page
            // through its constructor and is also the binding source for the XAML.
            BindingContext = vm = new HomeViewModel(this);
            vm.UpdateProgressCommand = ProgressCommand;

            AddOverflowMenu();

            if (!String.IsNullOrEmpty(g.CurrentUser.AuthToken))
            {
                // Runs without being awaited, so the constructor returns before the sync and load
                // finish.
                Task.Factory.StartNew(CheckForSyncAndLoad);
            }
        }

        void CacheWorkflowPage()
        {
            if (cachedWorkflowPage == null)
            {
                cachedWorkflowPage = new WorkflowPage(CollectionType.New, WorkFlowType.Create, null, false);
            }
        }

        async Task CheckForSyncAndLoad()
        {
            await vm.CheckForSyncAndLoad();
        }

        async Task LoadLockers()
        {
            await vm.LoadLockersFromServer(false);
        }

        protected override void OnAppearing()
        {
            Logger.Log(LogSeverity.Debug, "Start");

            base.OnAppearing();

            // While this page is showing, barcode scans are routed to this view model's command.
            g.BarcodeScannedCommand = vm.BarcodeScannedCommand;

            // The sync-transaction message is sent only when no sync-and-load is already running.
            if (!vm.IsCheckForSyncAndLoadRunning)
            {
                vm.SendSyncTransMessage();
            }

            if (g.LastScanResult != null)
            {
                // Copying and then clearing LastScanResult means a scan opens its workflow page
                // only on the next appearance after it was stored.
                g.ScanResult = g.LastScanResult;
                g.LastScanResult = null;
                Logger.Track("Search.Package.TrackingNumber",
                                NameValue.TrackingNumber(g.ScanResult.Text),
                                NameValue.ScanMode(ScanModeType.Barcode));
                // No layout serves Retrieve.Retrieve: the scanned package opens as a typed or
                // hardware-scanned search does (HomeViewModel.ExecuteSearchAsync).
                Navigation.PushAsync(new WorkflowPage(CollectionType.PACKAGE, WorkFlowType.UPDATE, g.ScanResult, false));
            }

            if (g.CurrentSelectedItem != null)
            {
                // A selection made by name search opens the package list and resets the flag; any
                // other selection is treated as a location.
                if (vm.SearchByName)
                {
                    g.CurrentLayout = LayoutManager.GetLayouts(CollectionType.Package, WorkFlowType.Edit)[0];        //hard-coding the package Edit layout (no Retrieve/Map layout is ever loaded)
                    Page p = new PackageListPage(g.CurrentSelectedItem);
                    vm.PushPage(p);
                    vm.SearchByName = false;
                }
                else
                {
                    vm.SetSelectedLocation(g.CurrentSelectedItem);
                }
                g.CurrentSelectedItem = null;
            }

            // Lockers are reloaded from the server in the background each time the page appears.
            Task.Factory.StartNew (LoadLockers);

            vm.InvokeCheckAppVersion();
            vm.CheckLocationFeature();
            vm.ShowMaintenanceAlertCommand.Execute(null);
            vm.ShowHeroMessageDialog();

            // These view references are set on every appearance, and OnDisappearing sets
            // LockerList back to null, so the view model holds the list only while the page is
            // visible.
            vm.LockerList = LockersList;
            vm.LockerHeader = LockerHeader;

            Logger.Log(LogSeverity.Debug, "Finish");
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            vm.LockerList = null;
        }

        public ICommand ProgressCommand
        {
            // The command is created on first access and then reused.
            get => _progressCommand ?? (_progressCommand = new Command<float>(SetProgressBarPercent));
        }

        public void SetProgressBarPercent(float percent = 0)
        {
            try
            {
                // Animates over 1000 ms to the given value plus 0.1: 0.5 goes to 0.6, and the
                // default 0 goes to 0.1.
                progressBar.ProgressTo(percent + 0.1, (uint)1000, Easing.Linear);
            }
            catch (Exception e)
            {
                // A failed animation is logged as a warning and not rethrown.
                Logger.Log("HomePage.SetProgressBarPercent", LogSeverity.Warning, "Error setting progressBar percentage", e);
            }
        }

        void AddOverflowMenu()
        {
            ToolbarItem searchItem = new ToolbarItem
            {
                AutomationId = "toolbarSearch",
                Text = string.Empty,
                Icon = "icon_search_white.png",
            };

            ToolbarItem overflowItem = new ToolbarItem
            {
                AutomationId = "toolbarMenu",
                Text = String.Empty,
                Icon = "icon_more.png"
            };

            // The search button is added only for users with basic receive; the overflow button is
            // always added.
            if (g.CurrentUser.HasBasicReceive)
            {
                ToolbarItems.Add(searchItem);
            }
            ToolbarItems.Add(overflowItem);

            searchItem.Clicked += SearchItem_Clicked;

            overflowItem.Clicked += (sender, e) =>
            {
                vm.IsOverflowMenuVisible = !vm.IsOverflowMenuVisible;

                if (vm.IsOverflowMenuVisible)
                {
                    vm.IsSearchVisible = false;
                }

            };
        }

        void overflowMenu_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection removes the highlight and lets the same item be picked again.
            overflowMenu.SelectedItem = null;
        }

        void SearchItem_Clicked(object sender, EventArgs e)
        {
            // Search does not open while workflows are disabled or the location dialog is showing.
            if (!vm.IsWorkflowEnabled)
                return;

            if (vm.IsSelectLocationDialogVisible)
                return;

            vm.IsSearchVisible = !vm.IsSearchVisible;
            if (vm.IsSearchVisible)
            {
                searchBar.Focus();
                vm.IsOverflowMenuVisible = false;
            }

            // The search text is cleared whether the panel opens or closes.
            vm.SearchText = null;
        }

        void OnBodyTapped(object sender, EventArgs e)
        {
            vm.IsSearchVisible = false;
            vm.IsOverflowMenuVisible = false;
        }

        void EntryLocationFocused(object sender, FocusEventArgs e)
        {
            vm.SelectLocationCommand.Execute(null);
        }

        void OnLocationReminderBodyTapped(object sender, EventArgs e)
        {
            vm.IsLocationReminderDialogVisible = false;
        }

		void ExecuteLayoutCommand(HomeLayoutItem layoutItem)
        {
            // Layout taps do nothing unless workflows are enabled.
            if (vm.IsWorkflowEnabled)
			{
                vm.OpenWorkflowCommand.Execute(layoutItem);
			}
        }

        void OnLayoutItemTapped(object sender, EventArgs e)
        {
            var v = (View)sender;
            // If the tapped view's binding context is not a HomeLayoutItem, null is passed on to
            // the workflow command.
            var layoutItem = v.BindingContext as HomeLayoutItem;

			ExecuteLayoutCommand(layoutItem);
        }
    }
}
