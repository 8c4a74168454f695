using FensaZo.Shared.Localization.Resx;
using FensaZo.Shared.BL;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaZo.Shared.UI
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ForgotPasswordPage : PbContentPage
    {
        private ForgotPasswordViewModel vm;

        /// <summary>
        /// Initializes a new instance of the <see cref="ForgotPasswordPage"/> class.
        /// </summary>
        public ForgotPasswordPage() : base(true)
        {
            vm = null;
            InitializeComponent();

            // BindingContext is set only after InitializeComponent, so the XAML bindings to Email,
            // IsBusy and the message flags resolve against this view model; vm must be assigned
            // before any handler runs, since the handlers dereference it.
            BindingContext = vm = new ForgotPasswordViewModel();
        }

        /// <summary>
        /// Sets focus to the email entry when appearing.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            entryEmail.Focus();
        }

        /// <summary>
        /// Handles the user entering the return key in the email address entry.
        /// Will attempt to send the password reset if validation passes.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void EmailCompleted(object sender, System.EventArgs e)
        {
            // Pressing the Go key takes the same validation path as the send button.
            OnSendButtonClicked(sender, e);
        }

        /// <summary>
        /// Handles the send button click.
        /// Will validate user input and attempt send the password reset request if validation passes.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void OnSendButtonClicked(object sender, System.EventArgs e)
        {
            // Remove leading and trailing whitespace
            vm.Email = Util.Trim(vm.Email);

            // Blank or whitespace-only input ends here silently, with no error shown and no
            // request sent.
            if (string.IsNullOrEmpty(vm.Email))
            {
                // don't bother warning if this is not filled in. Just don't send the request.
                return;
            }

            if (!Util.IsValidEmail(vm.Email))
            {
                // A malformed address shows an error and stops, so the command only ever runs with
                // a trimmed, validated email.
                vm.ShowErrorMessage(TextResources.forgot_password_invalid_email);
                return;
            }

            vm.ForgotPasswordCommand.Execute(null);
        }
    }
}
