/*
 * Shows a carousel of package-detail pages: its view model fills the carousel's children and is
 * told about each page change.
 */
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public partial class PackageDetailsPage : CarouselPage
    {
        private PackageDetailsViewModel vm;

        public PackageDetailsPage()
        {
            InitializeComponent();

            BindingContext = vm = new PackageDetailsViewModel(this);

            //Se cargan todas las páginas en el carousel
            vm.LoadPages(Children);

            vm.IsFirstPage = true;

            // Subscribed only after loading, so changes made while the pages are being filled are
            // not forwarded.
            CurrentPageChanged += PageChangedProperty;

        }

        private void PageChangedProperty(object sender, System.EventArgs e)
        {
            // Sender and arguments are dropped, so the view model must work out the new page
            // itself.
            vm.PageChanged();
        }


    }
}
