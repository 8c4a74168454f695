/*
 * Shows a diagnostics screen backed by a view model that each constructor creates. The string
 * constructor also puts the view model into an error state, and hiding the page cancels its
 * refresh.
 */
using FensaZo.Shared.Localization;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public partial class DiagnosticsPage : PbContentPage
    {
        private DiagnosticsViewModel vm = null;

        public DiagnosticsPage() : base(true)
        {
            InitializeComponent();
            // Both constructors set vm, so OnDisappearing can use it without a null check.
            BindingContext = vm = new DiagnosticsViewModel();          
        }

        public DiagnosticsPage(string errorMessage) : base(true)
        {
            InitializeComponent();
            BindingContext = vm = new DiagnosticsViewModel();
            vm.ErrorMessage = errorMessage;
            vm.IsError = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Cancels the view model's refresh through CancelRefresh when the page leaves the
            // screen.
            vm.CancelRefresh.Cancel();
        }
    }
}
