/*
 * Builds a contact page whose bindings resolve against one view model created at construction.
 */
namespace FensaZo.Shared.UI
{
	public partial class ContactUsPage : global::FensaZo.Shared.UI.PbContentPage
	{
		private ContactUsViewModel vm;

		public ContactUsPage () : base (true)
		{
			InitializeComponent ();
			// The field keeps the same view model instance the page binds to.
			BindingContext = vm = new ContactUsViewModel();
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();
		}
	}
}
