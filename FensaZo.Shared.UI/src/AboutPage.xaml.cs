/*
 * Code-behind for the about page; it builds the XAML-defined view and binds it to a fresh
 * AboutViewModel.
 */
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaZo.Shared.UI
{
    [XamlCompilation( XamlCompilationOptions.Compile )]
    public partial class AboutPage : PbContentPage
    {
        AboutViewModel vm = null;

        public AboutPage() : base( true )
        {
            InitializeComponent();
            // The view model is also kept in vm, so the page can reach it without casting
            // BindingContext.
            this.BindingContext = vm = new AboutViewModel();
        }
    }
}
