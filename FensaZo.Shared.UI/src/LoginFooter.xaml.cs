/*
 * A login footer whose privacy and terms handlers each push an HtmlPage with a localized title and
 * URL onto the navigation stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using FensaZo.Shared.Localization.Resx;

namespace FensaZo.Shared.UI
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoginFooter : StackLayout
	{
		public LoginFooter ()
		{
			// Loads the XAML layout compiled into this class.
			InitializeComponent ();
		}

		void OnPrivacyButtonTapped(object sender, EventArgs e)
		{
			// PushAsync is not awaited, so the handler returns before the page is shown.
			Navigation.PushAsync(new HtmlPage(TextResources.login_privacy, HtmlContentType.Uri, TextResources.login_privacy_url));
		}

		void OnTermsButtonTapped(object sender, EventArgs e)
		{
			Navigation.PushAsync(new HtmlPage(TextResources.login_terms, HtmlContentType.Uri, TextResources.login_terms_url));
		}
	}
}
