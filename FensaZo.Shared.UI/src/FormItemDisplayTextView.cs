/*
 * Builds a read-only item: the caption label over a value label whose Text is bound to the asset
 * property that the field names. With no such property the value label stays empty.
 */
using FensaZo.Shared.BL;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Read-only form item: the caption and, under it, the asset property's text (for example
    /// the status name or the status timestamp).
    /// </summary>
    internal sealed class FormItemDisplayTextView : FormItemBase
    {
        readonly Label labelValue;

        public FormItemDisplayTextView(MobileDisplayText layoutField, WorkflowViewModel vm) : base(layoutField, vm)
        {
            view.Children.Add(GetLabel());

            labelValue = new Label
            {
                AutomationId = layoutField.FieldName,
                Style = FindStyle("formDisplayTextStyle")
            };
            view.Children.Add(labelValue);

            BindingField = LayoutManager.GetBindingPropertyName(Field);

            SetBinding();
        }

        /// <summary>
        /// Reads vm.asset at the time of the call, so calling it again binds the label to whichever
        /// asset the view model then holds.
        /// </summary>
        public override void SetBinding()
        {
            if (BindingField != null)
            {
                labelValue.BindingContext = vm.asset;
                labelValue.SetBinding(Label.TextProperty, BindingField);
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
            // There is no input control, so only the item's own IsEnabled changes.
            IsEnabled = isEnabled;
        }
    }
}
