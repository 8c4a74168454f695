/*
 * Displays a manifest bound to the given workflow view model, and toggles a package row's
 * selection each time that row is tapped.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaZo.Shared.UI.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ManifestView : ContentView
	{
        WorkflowViewModel vm = null;
		public ManifestView (WorkflowViewModel vm)
		{
			InitializeComponent ();
            BindingContext = this.vm = vm;
		}
        private void Row_OnTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null && e.Item is PackageListItem)
            {
                var row = (PackageListItem)e.Item;
                // A second tap on the same row clears its selection again.
                row.IsSelected = !row.IsSelected;
            }
        }
    }
}
