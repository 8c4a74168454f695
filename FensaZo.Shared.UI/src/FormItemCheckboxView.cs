using FensaZo.Shared.BL;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Form item for a yes/no field (for example "arrived damaged"): a check box bound to the
    /// asset property, with the caption beside it. Tapping the caption toggles the box too.
    /// </summary>
    internal sealed class FormItemCheckboxView : FormItemBase
    {
        readonly PbCheckBox checkBox;

        public FormItemCheckboxView(MobileCheckBox layoutField, WorkflowViewModel vm) : base(layoutField, vm)
        {
            var stackLayout = new StackLayout { Orientation = StackOrientation.Horizontal };

            checkBox = new PbCheckBox
            {
                AutomationId = layoutField.FieldName,
                IsEnabled = layoutField.IsEnabled,
                VerticalOptions = LayoutOptions.Center
            };
            stackLayout.Children.Add(checkBox);

            var label = GetLabel();
            label.VerticalOptions = LayoutOptions.Center;
            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += (sender, e) =>
            {
                if (checkBox.IsEnabled) checkBox.Checked = !checkBox.Checked;
            };
            label.GestureRecognizers.Add(tapGesture);
            stackLayout.Children.Add(label);

            BindingField = LayoutManager.GetBindingPropertyName(Field);

            // The binding is set before the handler below is attached, so the initial value does
            // not mark the form dirty.
            SetBinding();

            checkBox.CheckedChanged += (sender, isChecked) => vm.IsDirty = true;

            view.Children.Add(stackLayout);
        }

        public override void SetBinding()
        {
            if (BindingField != null)
            {
                checkBox.BindingContext = vm.asset;
                checkBox.SetBinding(PbCheckBox.CheckedProperty, BindingField);
            }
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
            checkBox.IsEnabled = isEnabled;
        }
    }
}
