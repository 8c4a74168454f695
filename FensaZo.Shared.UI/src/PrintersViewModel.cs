/*
 * Keeps the printer list for a printer picker page and drives repeated Bluetooth discovery cycles,
 * test printing and an overflow help menu. StartPrinterDiscovery and StartDiscoveryAsync start a
 * cycle, and the nested handler feeds results back through FoundPrinter and FinishDiscovery.
 * FinishDiscovery prunes stale printers and schedules the next cycle, so discovery keeps looping
 * until CancelDiscovery is called. The IsDiscovering, IsDiscoveryCancellationRequested and
 * IsPrinting flags together decide whether a new cycle may start. Printer selection goes through
 * OnItemSelected, which is subscribed on every listed printer and serialized by a static
 * semaphore.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using LinkOS.Plugin.Abstractions;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using FensaZo.Shared.BL;
using Rg.Plugins.Popup.Extensions;
using FensaZo.Shared.Localization.Resx;

namespace FensaZo.Shared.UI
{
    public class PrintersViewModel : ViewModelBase
    {
        private bool _showDiscoveryHint;
        private bool _isDiscovering;
        private ICommand _helpCommand;
        private bool _isOverflowMenuVisible;
        private HomeMenuItem _itemSelected;
        /// <summary>
        /// Set when each cycle starts; FinishDiscovery compares each printer's DiscoveredTime
        /// against it to decide which printers went unseen this cycle.
        /// </summary>
        private DateTime discoveryStartTime;

        public ObservableCollection<Printer> Printers { get; set; }

        public Printer SelectedPrinter
        {
            get { return PrintManager.Current.SelectedPrinter; }
            set
            {
                PrintManager.Current.SelectedPrinter = value;
                OnPropertyChanged("SelectedPrinter");
                OnPropertyChanged("IsPrinterSelected");
                value.FirePropertyChanged();
            }
        }

        /// <summary>
        /// True only when a printer is selected and at least one listed printer also has IsSelected
        /// set. A remembered printer that has not yet been added back to the list therefore reads
        /// as not selected.
        /// </summary>
        public bool IsPrinterSelected
        {
            get
            {
                bool ret = false;
                if (SelectedPrinter != null)
                {
                    if (Printers?.FirstOrDefault(o => o.IsSelected) is Printer p)
                        ret = true;
                }
                return ret;
            }
        }

        private IPrinterDiscovery printerDiscovery { get; set; }
        private IDiscoveryHandler discoveryHandler { get; set; }
        private bool IsDiscoveryCancellationRequested { get; set; }

        public bool ShowDiscoveryHint
        {
            get { return _showDiscoveryHint;}
            set { SetProperty(ref _showDiscoveryHint, value); }
        }
        /// <summary>
        /// Also used as the body of the troubleshoot dialog, so both texts are chosen per platform
        /// in one place.
        /// </summary>
        public string DiscoveryHintText => Xamarin.Forms.Device.RuntimePlatform == Device.iOS ? TextResources.printers_discovery_hint_ios : TextResources.printers_discovery_hint_android;

        public bool IsDiscovering {
            get { return _isDiscovering; }
            set { SetProperty(ref _isDiscovering, value); }
        }

        /// <summary>
        /// Set while a test print runs so that FinishDiscovery does not schedule a new discovery
        /// cycle during printing.
        /// </summary>
        public bool IsPrinting { get; set; }

        public PrintersViewModel(Page page) : base(page)
        {
            // The hint stays visible until a printer is found or the remembered printer proves
            // ready.
            ShowDiscoveryHint = true;

            HomeMenuList = new ObservableCollection<HomeMenuItem>();

            // ProcessMenuCommand matches menu items by their localized Text, so any item added
            // here needs a matching branch there.
            HomeMenuList.Add(new HomeMenuItem
            {
                Text = TextResources.printers_menu_label_options
            });

            HomeMenuList.Add(new HomeMenuItem
            {
                Text = TextResources.printers_menu_troubleshoot_printer
            });


            printerDiscovery = DependencyService.Get<IPrinterDiscovery>(DependencyFetchTarget.GlobalInstance);
            discoveryHandler = new DiscoveryHandlerImplementation(this);

            Printers = new ObservableCollection<Printer>();
            // Adding or removing printers can change whether a selected printer is in the list, so
            // the binding is refreshed on every change.
            Printers.CollectionChanged += (sender, e) =>
            {
                OnPropertyChanged("IsPrinterSelected");
            };
        }

        public void AddPrinterToList(Printer printer)
        {
            if (Printers.Contains(printer))
            {
                Logger.Log(LogSeverity.info, "Printer " + printer.Address + " already in list");
            }
            else
            {
                Logger.Log(LogSeverity.info, "Adding printer " + printer.Address + " to list");
                // Removing the handler before adding it prevents a double subscription when a
                // printer instance is added again after being pruned.
                printer.OnItemSelected -= OnItemSelected;
                printer.OnItemSelected += OnItemSelected;
                Printers.Add(printer);
            }

            // Stamped in both branches, because FinishDiscovery keeps a printer only if it was
            // seen after the current cycle started.
            printer.DiscoveredTime = DateTime.Now;
        }

        public ICommand HelpCommand => _helpCommand ?? (_helpCommand = new Command(async () => await ExecuteHelpAsync()));

        async Task ExecuteHelpAsync()
        {
            // The help button only toggles the overflow menu; the dialogs open when a menu item is
            // chosen through ItemSelected.
            IsOverflowMenuVisible = !IsOverflowMenuVisible;
        }

        async Task ExecuteHelpLabelOptionsAsync()
        {
            var title = TextResources.printers_menu_label_options;
            var message = TextResources.printers_menu_label_options_text;
            await ShowDialog(title, message, TextResources.button_ok);
        }

        async Task ExecuteHelpTroubleshootPrinterAsync()
        {
            var title = TextResources.printers_menu_troubleshoot_printer;
            var message = DiscoveryHintText;
            await ShowDialog(title, message, TextResources.button_ok);
        }

        public bool IsOverflowMenuVisible
        {
            get { return _isOverflowMenuVisible; }
            set { SetProperty(ref _isOverflowMenuVisible, value); }
        }

        public ObservableCollection<HomeMenuItem> HomeMenuList { get; set; }

        public HomeMenuItem ItemSelected
        {
            get { return _itemSelected; }
            set
            {
                // Choosing the item that is already selected does not change the value, so the
                // menu action does not run again.
                bool changed = SetProperty(ref _itemSelected, value);
                if (changed)
                {
                    IsOverflowMenuVisible = false;
                    if (value != null)
                    {
                        ProcessMenuCommand(value.Text);
                    }
                }
            }
        }

        public async Task ProcessMenuCommand(String menuName)
        {
            if (menuName == TextResources.printers_menu_label_options)
            {
                await ExecuteHelpLabelOptionsAsync();
            }
            else if (menuName == TextResources.printers_menu_troubleshoot_printer)
            {
                await ExecuteHelpTroubleshootPrinterAsync();
            }
        }

        private ICommand _checkDiecutLabelCommand;
        /// <summary>
        /// These three toggles act on SelectedPrinter directly, so they assume a printer has
        /// already been selected.
        /// </summary>
        public ICommand CheckDiecutLabelCommand => _checkDiecutLabelCommand ?? (_checkDiecutLabelCommand = new Command(() => SelectedPrinter.IsDieCut = !SelectedPrinter.IsDieCut));

        private ICommand _checkUseGapSenseCommand;
        public ICommand CheckUseGapSenseCommand => _checkUseGapSenseCommand ?? (_checkUseGapSenseCommand = new Command(() => SelectedPrinter.UseGapSense = !SelectedPrinter.UseGapSense));

        private ICommand _checkPauseToPeelCommand;
        public ICommand CheckPauseToPeelCommand => _checkPauseToPeelCommand ?? (_checkPauseToPeelCommand = new Command(() => SelectedPrinter.PauseToPeel = !SelectedPrinter.PauseToPeel));

        public bool ShowOpenBluetoothSettings
        {
            get
            {
                return Xamarin.Forms.Device.RuntimePlatform == Device.iOS;
            }
        }

        private ICommand _openBluetoothSettingsCommand;
        public ICommand OpenBluetoothSettingsCommand => _openBluetoothSettingsCommand ?? (_openBluetoothSettingsCommand = new Command(() => g.Device.OpenBluetoothSettings()));


        private ICommand _testPrintCommand;
        public ICommand TestPrintCommand => _testPrintCommand ?? (_testPrintCommand = new Command(async() => await ExecuteTestPrintAsync()));

        /// <summary>
        /// Both semaphores are static and allow one holder at a time, so they serialize discovery
        /// starts and selection changes across every instance of this view model.
        /// </summary>
        static SemaphoreSlim semaphoreDiscovery = new SemaphoreSlim(1,1);
        static SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        async Task ExecuteTestPrintAsync()
        {
                IsBusy = true;
                bool retry = false;
                bool success = false;

                // Discovery is cancelled first and IsPrinting is raised, so a finishing cycle does
                // not start a new one during the print.
                CancelDiscovery();
                IsPrinting = true;

                do
                {
                    success = await PrintManager.Current.PrintTestLabel();
                    await Task.Delay(500);
                    if (!success)
                    {
                        // ProcessPrintError decides whether to try again; the loop ends on success
                        // or on a declined retry.
                        retry = await ProcessPrintError();
                    }
                }
                while (!success & retry);
                IsBusy = false;
                IsPrinting = false;
                // Discovery restarts one second later only if the cancellation flag has been
                // cleared by then. FinishDiscovery clears it when the cancelled cycle reports it
                // has finished.
                await Task.Delay(1000).ContinueWith(async (arg) => {
                    if (!IsDiscoveryCancellationRequested && !IsDiscovering)
                    {
                        await StartDiscoveryAsync();
                    }
                });
        }

        public void OnItemSelected(Object sender, EventArgs args)
        {
            // Runs on the thread pool under the static semaphore, so a second selection waits
            // until the previous disconnect and reselect are done.
            Task.Run(async () =>
            {
                await semaphore.WaitAsync();

                try
                {
                    Printer item = (Printer)sender;

                    // Unselect current printer
                    if (SelectedPrinter != null && SelectedPrinter != item)
                    {

                        Logger.Log(LogSeverity.info, "SelectedPrinter " + SelectedPrinter.Address + ", New Selection " + item.Address);

                        if (SelectedPrinter.IsSelected)
                        {
                            Logger.Log(LogSeverity.info, "Unselecting printer " + SelectedPrinter.Address);
                            SelectedPrinter.IsSelected = false;
                        }

                        Logger.Log(LogSeverity.info, "Disconnecting printer " + SelectedPrinter.Address + "...");

                        // The old connection is reset before the new printer becomes
                        // SelectedPrinter, so the next print does not reuse the previous printer's
                        // connection.
                        await PrintManager.Current.ResetConnection();

                        Logger.Log(LogSeverity.info, "Disconnected printer " + SelectedPrinter.Address);
                    }
                    if (!item.IsSelected)
                        item.IsSelected = true;
                    SelectedPrinter = item;
                    OnPropertyChanged("IsPrinterSelected");
                }
                finally
                {
                    semaphore.Release();
                }
            });
        }

        public async Task StartPrinterDiscovery()
        {
            // Checked before taking the semaphore so that a request made while a cycle is running
            // returns at once instead of queueing.
            if (IsDiscovering)
                return;

            Logger.Log(LogSeverity.info, "Acquire semaphoreDissovery");
            await semaphoreDiscovery.WaitAsync();
            Logger.Log(LogSeverity.info, "semaphoreDissovery Acquired");
            try
            {
                await Task.Run(async () =>
                {
                    await StartDiscoveryAsync();
                });
            }
            finally
            {
                semaphoreDiscovery.Release();
                Logger.Log(LogSeverity.info, "Released semaphoreDissovery");
            }
        }

        /// <summary>
        /// The IsDiscovering check here also covers direct callers such as the test print restart,
        /// which bypass StartPrinterDiscovery's semaphore.
        /// </summary>
        public async Task StartDiscoveryAsync()
        {
            if (IsDiscovering)
                return;

            Logger.Log(LogSeverity.info, "Starting printer discovery...");

            IsDiscovering = true;

            // Clearing the flag here means only a cancel made after this point stops the next
            // cycle.
            IsDiscoveryCancellationRequested = false;

            // leave some time to allow app the complete its initialization
            await Task.Delay(1000);

            // Taken after the delay, so printers stamped during that second still count as older
            // than this cycle.
            discoveryStartTime = DateTime.Now;

            // A remembered printer that reports ready is put in the list and marked selected even
            // before discovery reports it. Its fresh DiscoveredTime then keeps it through this
            // cycle's pruning.
            if (SelectedPrinter != null)
            {
                bool isReady = await PrintManager.Current.IsReadyToPrint();
                if (isReady)
                {
                    AddPrinterToList(SelectedPrinter);
                    SelectedPrinter.IsSelected = true;
                    ShowDiscoveryHint = false;
                }
            }
   
            // Errors are logged and clear IsDiscovering; otherwise it stays true until the
            // handler reports DiscoveryFinished.
            try
            {
                await printerDiscovery.EnableBluetooth();
                printerDiscovery.FindBluetoothPrinters(discoveryHandler);
            }
            catch (Exception e) 
            {
                var errorMessage = "Error discovering printers: " + e.Message;
                Logger.Log(LogSeverity.info, errorMessage);
                IsDiscovering = false;
            }

           

        }

        public void CancelDiscovery()
        {

            Logger.Log(LogSeverity.info, "Cancelling printer discovery...");

            IsDiscoveryCancellationRequested = true;

            printerDiscovery.CancelDiscovery();
        }

        /// <summary>
        /// Runs before the handler clears IsDiscovering. By the time the scheduled restart checks
        /// the flags one second later, IsDiscovering is normally false again.
        /// </summary>
        public void FinishDiscovery()
        {
            Logger.LogTimeTaken(discoveryStartTime);

            if (IsDiscoveryCancellationRequested)
            {
                Logger.Log(LogSeverity.info, "Discovery was cancelled. Do not clean items.");
            }
            else
            {
                // Only retain in the list printers found during last discovery cycle
                for (int i = Printers.Count - 1; i >= 0; i--)
                {
                    var p = Printers[i];

                    if (p.DiscoveredTime != Util.InitialDate && p.DiscoveredTime < discoveryStartTime)
                    {
                        Logger.Log(LogSeverity.info, "Removing printer " + p.Address + " from list");
                        // Unsubscribes so a removed printer no longer triggers selection through
                        // this view model.
                        p.OnItemSelected -= OnItemSelected;
                        Printers.Remove(p);
                    }
                }
            }

            // Wait for some time before looking again for printers
            // If discovery is cancelled by app, the trigger for doing
            // next discovery must come from app

            // Generate some delay between discovery cycles
            if (!IsDiscoveryCancellationRequested)
            {
                Logger.Log(LogSeverity.info, "Pause before next disovery cycle");
                Task.Delay(1000).ContinueWith(async (arg) => {

                    if (!IsDiscovering && !IsDiscoveryCancellationRequested && !IsPrinting)
                    {
                        Logger.Log(LogSeverity.info, "Start discovery again");
                        await StartPrinterDiscovery();
                    }
                    // Clears the flag after the delayed check, so a cancel made during the pause
                    // blocks only this restart.
                    IsDiscoveryCancellationRequested = false;
                });
            }
            // In the cancelled case this clears the flag right away, so a later
            // StartDiscoveryAsync or the test print restart is allowed to run.
            if (IsDiscoveryCancellationRequested)
            {
                IsDiscoveryCancellationRequested = false;
            }
        }

        public void FoundPrinter(Printer d)
        {

            // verify if printer was already found
            var oldPrinter = (from o in Printers where o.Address == d.Address select o).FirstOrDefault();
            if (oldPrinter == null)
            {
                // Hide hint text for discovery
                ShowDiscoveryHint = false;
                // An instance already known to PrintManager is preferred over the new wrapper, and
                // it only takes the discovered name when that name has a value.
                var printer = PrintManager.Current.GetPrinterByAddress(d.Address);
                if (printer != null)
                {
                    if (Util.HasValue(d.Name))
                        printer.Name = d.Name;
                }
                else
                {
                    // Include printer to list
                    printer = d;
                }
                // Marks the rediscovered printer as selected when its address matches the current
                // selection.
                if (printer.Address == SelectedPrinter?.Address)
                {
                    printer.IsSelected = true;
                }
                AddPrinterToList(printer);
            }
            else
            {
                // For a printer already listed, the name is taken as reported and the new
                // timestamp keeps it through this cycle's pruning.
                oldPrinter.Name = d.Name;
                oldPrinter.DiscoveredTime = DateTime.Now;
            }
        }

        // IDiscoveryHandler implementation (internal class)
        class DiscoveryHandlerImplementation : IDiscoveryHandler
        {
            PrintersViewModel vm;

            public DiscoveryHandlerImplementation(PrintersViewModel vm)
            {
                this.vm = vm;
            }

            public void DiscoveryError(string message)
            {
                Logger.Log(LogSeverity.warning, "Error discovering printers: " + message);
            }

            /// <summary>
            /// FinishDiscovery runs before IsDiscovering is cleared, so its pruning and scheduling
            /// still see the cycle as running.
            /// </summary>
            public void DiscoveryFinished()
            {
                Logger.Log(LogSeverity.info, "Finished discovering printers");
                vm.FinishDiscovery();
                vm.IsDiscovering = false;
            }
            public void FoundPrinter(IDiscoveredPrinter discoveredPrinter)
            {
                var printer = new Printer(discoveredPrinter);
                Logger.Log(LogSeverity.info, "Found printer: " + printer.Name + " Address: " + printer.Address);
                vm.FoundPrinter(printer);
            }
        }

    }
}
