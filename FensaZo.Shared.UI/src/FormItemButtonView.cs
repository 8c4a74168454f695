using System.Windows.Input;
using FensaZo.Shared.BL;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Form item that shows one button running the command it is given: the group page, or the
    /// proof-of-delivery capture when the layout asks for several proof buttons. The button holds
    /// no value of the asset.
    /// </summary>
    internal sealed class FormItemButtonView : FormItemBase
    {
        readonly PbButton button;

        public FormItemButtonView(MobileButton layoutField, WorkflowViewModel vm, ICommand command) : base(layoutField, vm)
        {
            button = new PbButton
            {
                AutomationId = layoutField.IsMultipleButtons ? "buttonFormGetDeliveryProof" : "buttonFormGroup",
                Text = layoutField.Caption,
                Style = FindStyle("formButtonStyle"),
                IsEnabled = layoutField.IsEnabled,
                Command = command
            };
            view.Children.Add(button);
        }

        /// <summary>
        /// Shows or hides the button itself; the item stays in the form.
        /// </summary>
        public void SetAssignButtonVisible(bool isVisible)
        {
            button.IsVisible = isVisible;
        }

        public override void SetBinding()
        {
        }

        public override void SetFocus()
        {
        }

        public override void SetIsValid(bool isValid)
        {
            IsValid = isValid;
        }

        public override void SetIsEnabled(bool isEnabled)
        {
            IsEnabled = isEnabled;
            button.IsEnabled = isEnabled;
        }
    }
}
