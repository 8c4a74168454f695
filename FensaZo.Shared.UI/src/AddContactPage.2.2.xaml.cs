/*
 * Sets up the add or edit contact screen. After the XAML loads, it takes the view model from the
 * binding context, wires input handlers that revalidate the email or clear the error flag, and
 * picks the title and name layout. Any exception during setup goes to ExceptionHandler.
 */
using System;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaZo.Shared.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddContactPage : PbContentPage
    {
        public AddContactPage()
        {
            try
            {
                InitializeComponent();
                // The cast throws if the XAML-set BindingContext is another type. The catch below
                // handles that.
                vm = (AddContactViewModel)BindingContext;

                Application.Current.ModalPopped += (sender, e) => ScrollToTop();
                entryEmailNotification.TextChanged += (s, e) => vm.ValidateEmail();
                // These are plain assignments, so each one replaces any handler set earlier.
                checkboxRecipient.TextChanged = delegate { vm.IsError = false; };
                checkboxSender.TextChanged = delegate { vm.IsError = false; };
                checkboxNotification.TextChanged = delegate { vm.IsError = false; };

                Title = vm.Original != null ? "Edit Contact" : "New Contact";
                // Only one of the two name layouts is visible, depending on the version flag.
                layoutFullName.IsVisible = !Model.VersionAllowsCrm75x;
                layoutNameDetails.IsVisible = Model.VersionAllowsCrm75x;
                entryFullName.IsEnabled = false;

                switch (Device.RuntimePlatform)
                {
                    case Device.Android:
                        break;
                    case Device.iOS:
                        HideIcon();
                        break;
                }

            }
            catch (Exception ex)
            {
                // Setup stops at the failing step.
                ExceptionHandler(ex);
            }
        }
    }
}
