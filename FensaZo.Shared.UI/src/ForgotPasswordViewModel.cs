/*
 * Sends a password recovery request for Email and switches the page from its help text to a
 * success message, or shows an error. IsBusy stops a second send while one is running, and SetBusy
 * and the Email setter keep IsSendButtonEnabled in step with IsBusy and Email. Failures are logged
 * and shown as a network, timeout or server message.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Forgot password page: sends the password recovery link for Email. The page trims and
    /// validates the address before it runs ForgotPasswordCommand.
    /// </summary>
    public class ForgotPasswordViewModel : ViewModelBase
    {
        public ForgotPasswordViewModel() : base()
        {
            IsHelpMessageVisible = true;
        }

        private string _email;
        public string Email
        {
            get { return _email; }
            set
            {
                // The button state is raised only when SetProperty reports a changed value.
                if (SetProperty(ref _email, value))
                    OnPropertyChanged(nameof(IsSendButtonEnabled));
            }
        }

        /// <summary>
        /// Whitespace-only text counts as empty, so "  " leaves the button off.
        /// </summary>
        public bool IsSendButtonEnabled => !IsBusy && !string.IsNullOrWhiteSpace(Email);

        private string _successMessage;
        public string SuccessMessage
        {
            get { return _successMessage; }
            set { SetProperty(ref _successMessage, value); }
        }

        private bool _isSuccessMessageVisible;
        public bool IsSuccessMessageVisible
        {
            get { return _isSuccessMessageVisible; }
            set { SetProperty(ref _isSuccessMessageVisible, value); }
        }

        private bool _isHelpMessageVisible;
        public bool IsHelpMessageVisible
        {
            get { return _isHelpMessageVisible; }
            set { SetProperty(ref _isHelpMessageVisible, value); }
        }

        private ICommand _forgotPasswordCommand;
        public ICommand ForgotPasswordCommand => _forgotPasswordCommand ?? (_forgotPasswordCommand = new Command(async () => await ExecuteForgotPassword()));

        private async Task ExecuteForgotPassword()
        {
            // A tap that arrives while a send is running is ignored.
            if (IsBusy)
                return;

            if (!IsConnectedToNetwork())
            {
                await ShowNotConnectedDialog();
                return;
            }

            IsError = false;
            SetBusy(true);
            ServiceResponse response;
            try
            {
                response = await ServiceClient.SendForgotPasswordEmail(Email);
            }
            finally
            {
                // In finally so the page leaves the busy state even if the call throws; that
                // exception still leaves this method.
                SetBusy(false);
            }

            if (response.IsSuccess)
            {
                // The same answer is given whether or not the address belongs to an account.
                SuccessMessage = TextResources.forgot_password_success_message;
                IsSuccessMessageVisible = true;
                IsHelpMessageVisible = false;
            }
            else
            {
                Logger.Log(LogSeverity.Warning, $"Forgot password failed: {response.StatusCode} {response.ErrorMessage}");
                // Network errors are checked before timeouts; any other failure shows the server
                // error text.
                if (response.IsNetworkError)
                    ShowErrorMessage(TextResources.login_not_connected_message);
                else if (response.IsTimeout)
                    ShowErrorMessage(TextResources.login_timeout_error_message);
                else
                    ShowErrorMessage(TextResources.login_internal_server_error_message);
            }
        }

        /// <summary>
        /// IsSendButtonEnabled reads IsBusy, so it is raised here with each change.
        /// </summary>
        private void SetBusy(bool isBusy)
        {
            IsBusy = isBusy;
            OnPropertyChanged(nameof(IsSendButtonEnabled));
        }
    }
}
