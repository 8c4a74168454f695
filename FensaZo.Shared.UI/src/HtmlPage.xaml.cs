/*
 * Shows a titled HTML or web document in a WebView through an HtmlViewModel, updating its busy,
 * error and visibility state as each navigation starts and ends.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FensaZo.Shared.Localization.Resx;

namespace FensaZo.Shared.UI
{
    public partial class HtmlPage : PbContentPage
    {
        /// <summary>
        /// Set only by the three-argument constructor; both navigation handlers read it.
        /// </summary>
        HtmlViewModel vm;

        public HtmlPage() : base(true)
        {
            InitializeComponent();
        }

        public HtmlPage(string title, HtmlContentType type, string content) : base(true)
        {
            InitializeComponent();
            BindingContext = vm = new HtmlViewModel(title, type, content);
        }

        void Handle_Navigating(object sender, Xamarin.Forms.WebNavigatingEventArgs e)
        {
            webView.Margin = new Thickness(e.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? 0 : 10);
            vm.IsBusy = true;
            vm.RefreshWebViewVisibility();
        }

        void Handle_Navigated(object sender, Xamarin.Forms.WebNavigatedEventArgs e)
        {
            vm.IsBusy = false;
            if (e.Result != WebNavigationResult.Success)
            {
                vm.IsError = true;
                vm.ErrorMessage = TextResources.error_loading_content;
            }
            // Runs after IsBusy and the error flags change, so the refresh sees the final state.
            vm.RefreshWebViewVisibility();
        }
    }
}
