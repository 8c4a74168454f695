/*
 * Code-behind for the login screen, which hands most of its work to a LoginViewModel set as the
 * page's binding context. The view model is recreated each time the page disappears, so a later
 * visit starts from a new instance. On appearing, the page clears the shared logout flag and
 * starts a version check. Sign-in, from the button or the password entry, checks its inputs before
 * running the login command.
 */
using System;
using Xamarin.Forms;
using FensaZo.Shared.UI;
using FensaZo.Shared.Localization.Resx;
using FensaZo.Shared.BL;


namespace FensaZo.Shared.UI
{
	public partial class LoginPage : PbContentPage
	{
		#region Members
		private LoginViewModel vm;
		#endregion

		#region Constructor
		public LoginPage()
			: base(true)
		{
			InitializeComponent();
			this.SetBindingContext();
		}
		#endregion

		#region private methods
		private void SetBindingContext()
		{
			this.BindingContext = vm = new LoginViewModel();
			// The view model cannot reach the page's controls, so it gets this handler to move
			// focus to the password entry.
			vm.PasswordSetFocusHandler = new EventHandler((a, c) =>
			{
				this.entryPassword.Focus();
			});
		}
		#endregion

		#region Override methods
		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			// The new instance drops the username and password that were typed in.
			this.SetBindingContext();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
            PbContentPage.g.Settings.SignalLogout = false;
			this.vm.InvokeCheckAppVersion();
		}
		#endregion

		#region Event Handlers
		private void UsernameCompleted(object sender, EventArgs e)
		{
			vm.Username = FensaZo.Shared.BL.Util.Trim(vm.Username);
			this.entryPassword.Focus();
        }

        private void PasswordCompleted(object sender, EventArgs e)
        {
            // Pressing return in the password field runs the same checks as the button.
            this.OnSignInButtonClicked(sender, e);
		}

		private void OnSwitchEnvironmentTapped(object sender, EventArgs e)
		{
			vm.SwitchEnvironmentCommand.Execute(null);
		}

		private void OnTitleTapped(object sender, EventArgs e)
		{
			vm.TitleTappedCommand.Execute(null);
		}

		private async void OnSignInButtonClicked(object sender, EventArgs e)
		{
			// Returns with no message if either field is empty.
			if (string.IsNullOrEmpty(vm.Username) || string.IsNullOrEmpty(vm.Password))
				return;

			// A required upgrade takes priority over email validation, so login never runs while
			// an upgrade is pending.
			if (PbContentPage.g.AppUpgradeRequired)
			{
				await vm.CheckAndShowUpgradeRequiredMessage();
			}
			else if (!FensaZo.Shared.BL.Util.IsValidEmail(vm.Username))
			{
				vm.ShowErrorMessage(TextResources.login_error_invalid_email);
			}
			else
			{
				vm.LoginCommand.Execute(null);
			}
		}

		private void OnShowHidePasswordTapped(object sender, EventArgs e)
		{
			vm.ShowHidePasswordCommand.Execute(sender);
		}

		private void OnShowForgotPasswordTapped(object sender, EventArgs e)
		{
			vm.ShowForgotPasswordCommand.Execute(sender);
		}

		private void OnNeedHelpTapped(object sender, EventArgs e)
		{
			vm.NeedHelpCommand.Execute(sender);
		}
		#endregion
	}
}
