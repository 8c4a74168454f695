/*
 * Xamarin.Forms page that uses a new CountryListViewModel as its binding context.
 */
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
	public partial class CountryListPage : ContentPage
	{
        CountryListViewModel vm;


        public CountryListPage ()
		{
			InitializeComponent ();

			// The field keeps the same view model instance the page binds to.
			BindingContext = vm = new CountryListViewModel();
		}

	}
}
