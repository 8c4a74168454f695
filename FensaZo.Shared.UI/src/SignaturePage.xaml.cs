/*
 * Hosts a signature pad for a collection and binds it to a view model that receives the page, the
 * pad, the collection type, the status and the package count. Each size change switches the bottom
 * grid's margins, the view model's landscape flag and, on iOS, the grid's minimum height between
 * portrait and landscape values. The close toolbar item uses the view model's cancel command, so
 * the view model must exist before the toolbar is built.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SignaturePad.Forms;

using FensaZo.Shared.BL;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// View to capture a signature for a freight collection
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignaturePage : PbContentPage
    {
        /// <summary>
        /// Stays null after the parameterless constructor, which neither subscribes to size changes
        /// nor builds the toolbar.
        /// </summary>
        SignatureViewModel vm = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="SignaturePage"/> class.
        /// </summary>
        public SignaturePage() : base(true)
        {
            InitializeComponent();
        }

        public SignaturePage(CollectionType type, string status, int packageCount) : base(true)
        {
            vm = null;
            InitializeComponent();
            // InitializeComponent must come first so that signaturePad exists when it is passed to
            // the view model.
            this.BindingContext = vm = new SignatureViewModel(this, signaturePad, type, status, packageCount);

            // Subscribed only after vm is assigned, because the handler writes to vm.
            this.SizeChanged += SignaturePage_SizeChanged;

            Orientation = PageOrientation.Unspecified;
            InitUI();
        }

        private void SignaturePage_SizeChanged(object sender, EventArgs e)
        {
            // A square page counts as landscape; for example, 400 by 700 is portrait and gets 16
            // on every side.
            if (Height > Width)
            {
                // portrait
                bottomGrid.Margin = new Thickness(16, 16, 16, 16);
                vm.IsLandscape = false;

                if (IsIos)
                {
                    bottomGrid.MinimumHeightRequest = 40;
                }
            }
            else
            {
                bottomGrid.Margin = new Thickness(16, 10, 16, 10);
                vm.IsLandscape = true;

                if (IsIos)
                {
                    bottomGrid.MinimumHeightRequest = 50;
                }
            }
        }

        /// <summary>
        /// Locks the device.
        /// </summary>
        /// <param name="islocked">If set to <c>true</c> islocked.</param>
        public void LockDevice(bool islocked)
        {
            IsLocked = islocked;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        void InitUI()
        {
            // Clearing first leaves the close item as the only toolbar item.
            ToolbarItems.Clear();
            AddCloseToolbar();
        }

        void AddCloseToolbar()
        {
            var close = new ToolbarItem
            {
                AutomationId = "toolbarClose",
                Icon = "ic_close_white.png",
                Command = vm.CancelCommand,
                Order = ToolbarItemOrder.Primary,
                Priority = 0
            };

            ToolbarItems.Add(close);
        }
    }
}
