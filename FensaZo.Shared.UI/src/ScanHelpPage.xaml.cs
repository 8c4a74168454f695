/*
 * Builds the scan help page, binds it to a view model that is handed the page itself, and styles
 * its carousel indicators from app-wide resources.
 */
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public partial class ScanHelpPage : PbContentPage
    {
        ScanHelpViewModel vm;

        public ScanHelpPage() : base(true)
        {
            InitializeComponent();
            BindingContext = vm = new ScanHelpViewModel(this);

            carouselView.ShowIndicators = true;
            // Both colour keys must exist in the application resources and hold Color values, or
            // the casts throw during construction.
            carouselView.IndicatorsTintColor = (Color)Application.Current.Resources["CarouselIndicatorDefault"];
            carouselView.CurrentPageIndicatorTintColor = (Color)Application.Current.Resources["CarouselIndicatorCurrent"];
        }
    }
}
