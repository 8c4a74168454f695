using System.Linq;
using FensaZo.Shared.BL;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Base of every form item on the workflow form. The item is a ContentView whose content is a
    /// vertical stack (view) that subclasses fill with a caption label and their controls. The
    /// value of the item lives on the workflow's asset, under the layout field's name.
    /// </summary>
    public abstract class FormItemBase : ContentView
    {
        protected readonly WorkflowViewModel vm;
        protected readonly StackLayout view;

        Label label;
        bool isValid = true;
        Color? validTextColor;

        protected FormItemBase(LayoutControl field, WorkflowViewModel vm)
        {
            Field = field;
            this.vm = vm;

            view = new StackLayout { Orientation = StackOrientation.Vertical };
            Content = view;

            // The item is its own binding context, so gesture bindings such as
            // "Field.HelperCommand" resolve against it. Controls bound to the asset set their own
            // context.
            BindingContext = this;

            // Hidden layout fields start invisible; the view model shows them when they apply.
            IsVisible = !field.IsHidden;
        }

        protected static Data g { get { return Data.Instance; } }

        public LayoutControl Field { get; private set; }

        /// <summary>
        /// Name of the asset property the item's control binds to; null when it binds to nothing.
        /// </summary>
        protected string BindingField { get; set; }

        /// <summary>
        /// An invalid item shows its caption in red until it is marked valid again.
        /// </summary>
        protected bool IsValid
        {
            get { return isValid; }
            set
            {
                isValid = value;
                if (label == null) return;

                if (!value)
                {
                    if (validTextColor == null) validTextColor = label.TextColor;
                    label.TextColor = Color.Red;
                }
                else if (validTextColor != null)
                {
                    label.TextColor = validTextColor.Value;
                }
            }
        }

        public View GetView()
        {
            return this;
        }

        /// <summary>
        /// The caption label of the item; it is the label that IsValid colours.
        /// </summary>
        protected Label GetLabel()
        {
            label = new Label
            {
                Text = Field.Caption,
                AutomationId = "label_" + Field.FieldName,
                Style = FindStyle("formLabelStyle")
            };
            return label;
        }

        protected Label GetLabelSecondary()
        {
            return new Label { Style = FindStyle("formDisplayTextStyle") };
        }

        protected Label GetLabelHelperText()
        {
            return new Label
            {
                Style = FindStyle("textStyle"),
                VerticalOptions = LayoutOptions.Center
            };
        }

        /// <summary>
        /// The asset's value for this field, read by the name the field binds (for example
        /// "StatusID" or "custom_12"), else by field name. A field without a name has no value.
        /// </summary>
        public object GetValue()
        {
            if (!Field.IsDefined) return null;
            return vm.asset.GetProperty(LayoutManager.GetBindingPropertyName(Field) ?? Field.FieldName);
        }

        /// <summary>
        /// Stores a value on the asset under the name the field binds. A DropdownData stores its Value, and
        /// its DisplayText1 goes to the field's display property when that is a different one.
        /// Fields that bind to no asset property (buttons, tabs) store nothing.
        /// </summary>
        public virtual void SetValue(object value)
        {
            if (!Field.IsDefined || LayoutManager.GetBindingPropertyName(Field) == null) return;

            var dd = value as DropdownData;
            vm.asset.SetProperty(LayoutManager.GetBindingPropertyName(Field), dd != null ? dd.Value : value);

            if (dd != null && LayoutManager.GetBindingDisplayPropertyName(Field) != Field.FieldName)
            {
                SetDisplayValue(dd.DisplayText1);
            }
        }

        /// <summary>
        /// Stores the text shown for the field in the asset's display property (for example
        /// RecipientName or LockerName); null clears it.
        /// </summary>
        public virtual void SetDisplayValue(string displayValue)
        {
            if (!Field.IsDefined) return;

            var name = LayoutManager.GetBindingDisplayPropertyName(Field);
            if (name != null)
            {
                vm.asset.SetProperty(name, displayValue);
            }
        }

        /// <summary>
        /// Takes the focus away from whichever control of the item has it, which raises that
        /// control's Unfocused handlers.
        /// </summary>
        public void UnFocus()
        {
            foreach (var element in view.Descendants().ToList())
            {
                var visual = element as VisualElement;
                if (visual != null && visual.IsFocused)
                {
                    visual.Unfocus();
                }
            }
        }

        public abstract void SetBinding();

        public abstract void SetFocus();

        public abstract void SetIsValid(bool isValid);

        public abstract void SetIsEnabled(bool isEnabled);

        /// <summary>
        /// Application style by key, or null when the application does not define it.
        /// </summary>
        protected static Style FindStyle(string key)
        {
            object value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as Style;
            return null;
        }
    }
}
