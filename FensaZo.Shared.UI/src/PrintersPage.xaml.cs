/*
 * Shows the printer list and handles taps that mark one printer as selected. Discovery runs only
 * while the page is on screen: it starts when the page appears and is cancelled when it
 * disappears.
 */
using System;
using FensaZo.Shared.BL;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaZo.Shared.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrintersPage : PbContentPage
    {
        // Fields:
        private PrintersViewModel vm;

        // Constructors:
        public PrintersPage(bool isBackPage = true) : base(true)
        {
            this.InitializeComponent();
            // The page and its bindings share one view model instance, which also receives a
            // reference to the page.
            this.BindingContext = this.vm = new PrintersViewModel(this);

            // The constructor argument defaults to true, so KeepOpen is set unless a caller passes
            // false.
            this.vm.KeepOpen = isBackPage;
        }

        // Overriden methods
        protected override void OnAppearing()
        {
            base.OnAppearing();
            vm.StartPrinterDiscovery();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            vm.CancelDiscovery();
        }

        // Methods:
        private void overflowMenu_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection lets the same menu entry raise ItemSelected again.
            overflowMenu.SelectedItem = null;
        }

        private void Row_OnTapped(Object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null && e.Item is Printer)
            {
                Printer printer = (Printer)e.Item;

                // Only a different, still-selected printer is cleared, so tapping the current
                // printer again leaves it selected.
                if (vm.SelectedPrinter != null && vm.SelectedPrinter.IsSelected && vm.SelectedPrinter != e.Item)
                {
                    vm.SelectedPrinter.IsSelected = false;
                }
                printer.IsSelected = true;
                ((ListView)sender).SelectedItem = null;
            }
        }
    }
}
