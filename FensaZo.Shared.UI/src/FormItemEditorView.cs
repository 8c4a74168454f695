/*
 * Builds a form item for a MobileEditorBox field: a label and a multi-line editor in a horizontal
 * row, inside a vertical stack. For barcode fields on non-Zebra devices, it adds a row with a scan
 * icon that opens ScanPage. The constructor resolves BindingField before calling SetBinding.
 * SetBinding ties the editor text either to a property on vm.asset or to the Value of a
 * CustomProperty, creating that property if it is missing. Typing marks the view model dirty, and
 * focusing the editor records this item as the current form item.
 */
using System;
using System.Threading.Tasks;
using DLToolkit.Forms.Controls;
using Plugin.Connectivity;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using FensaZo.Shared.UI.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Asset = FensaZo.Shared.BL.Asset;
using Device = Xamarin.Forms.Device;
namespace FensaZo.Shared.UI
{
    public class FormItemEditorView : FormItemBase
    {
        private readonly PbEditor entry;
        private readonly Image imageScan;
        /// <summary>
        /// Kept as the concrete MobileEditorBox so SetBinding can read DefaultValue without casting
        /// Field.
        /// </summary>
        private readonly MobileEditorBox layoutField;
        public FormItemEditorView(MobileEditorBox layoutField, WorkflowViewModel vm) : base(layoutField, vm)
        {
            this.layoutField = layoutField;
            var label = GetLabel();

            var vertStack = new StackLayout {Orientation = StackOrientation.Vertical};
            // On Android the vertical stack has no spacing, so the barcode row sits directly under
            // the editor row.
            if (Device.RuntimePlatform == Device.Android) vertStack.Spacing = 0;
            var stack = new StackLayout {Orientation = StackOrientation.Horizontal};
            stack.HorizontalOptions = LayoutOptions.FillAndExpand;
            vertStack.Children.Add(stack);
            
            stack.Children.Add(label);

            entry = new PbEditor();
            entry.IsEnabled = layoutField.IsEnabled;
            entry.IsExpandable = layoutField.IsExpandable;
            entry.HasRoundedCorner = layoutField.HasRoundedCorner;
            // The editor grows in height as text is added, rather than keeping a fixed size.
            entry.AutoSize = EditorAutoSizeOption.TextChanges;
            entry.AutoCorrection = false;
            // Custom fields use the layout's AutomationId; all other fields use their field name
            // as the automation id.
            entry.AutomationId = layoutField.IsCustomField ? layoutField.AutomationId : layoutField.FieldName;
            entry.Style = (Style)Application.Current.Resources["formEditorStyle"];
            entry.ReturnKey = PbEntryReturnKey.Next;
            entry.HorizontalOptions = LayoutOptions.FillAndExpand;
            entry.VerticalOptions = LayoutOptions.Center;
            entry.Placeholder = layoutField.HintText;
            // The grid wraps the editor so it fills the remaining width of the row beside the
            // label.
            var entryGrid = new Grid{HorizontalOptions = LayoutOptions.Fill};
            entryGrid.Children.Add(entry);
            stack.Children.Add(entryGrid);


            if (Field.IsBarcode)
            {
                // This flag is set only in the non-Zebra branch, so the barcode row is added to
                // the stack only when a scan icon exists.
                bool showScanButton = false;
                var stackBarcode = new StackLayout { Orientation = StackOrientation.Horizontal };

                // Zebra devices have a built-in scanner
                if (!App.g.Device.IsZebraDevice)
                {
                    entry.AutoCorrection = false;
                    imageScan = new Image()
                    {
                        AutomationId = "buttonScan",
                        Source = "icon_scan.png",
                        VerticalOptions = LayoutOptions.Center,
                        Margin = new Thickness(5, 30, 0, 5)
                    };
                    stackBarcode.Children.Add(imageScan);

                    var tgr = new TapGestureRecognizer();
                    // The tap handler awaits ButtonScan_Clicked, so the scan page is pushed
                    // asynchronously from the gesture.
                    tgr.Tapped += async (sender, e) => await ButtonScan_Clicked(sender, e);
                    imageScan.GestureRecognizers.Add(tgr);
                    showScanButton = true;
                }
                if (showScanButton)
                {
                    vertStack.Children.Add(stackBarcode);
                }
            }

            // Bind to corresponding field on Asset
            BindingField = LayoutManager.GetBindingPropertyName(Field);

            // This runs after BindingField is assigned; if GetBindingPropertyName returned null,
            // SetBinding does nothing and the editor stays unbound.
            SetBinding();
            // The handlers are attached after the first SetBinding, so the initial bound value
            // does not set vm.IsDirty.
            entry.TextChanged += Entry_TextChanged;
            entry.Completed += Entry_Completed;
            entry.Focused += Entry_Focused;

            view.Children.Add(vertStack);
        }

        private void Entry_Focused(object sender, FocusEventArgs e)
        {
            vm.CurrentFormItem = this;
        }

        /// <summary>
        /// Picks the binding source and path. For a custom field, the field name is mapped to an ID
        /// and the matching CustomProperty in vm.asset is used with path "Value". For other fields,
        /// vm.asset itself is bound with BindingField as the path. Editor.Text binds two-way by
        /// default, so edits flow back into the source.
        /// </summary>
        public override void SetBinding()
        {
            if (BindingField != null)
            {
                object bindingContext;
                string bindingField;
                if (Field.IsCustomField)
                {
                    int customFieldId = LayoutManager.GetCustomFieldIdFromName(BindingField);
                    var customProperty = vm.asset.CustomProperties.Find(o => o.CustomFieldID == customFieldId);
                    // Find runs first, so only one CustomProperty per field ID is added. The new
                    // one is appended to the asset's list so edits are kept with the asset.
                    if (customProperty == null)
                    {
                        customProperty = new CustomProperty();
                        customProperty.CustomFieldID = customFieldId;
                        vm.asset.CustomProperties.Add(customProperty);
                    }
                    // The default is applied only to an empty value on a decoded asset. For
                    // example, a null Value with IsDecoded true becomes DefaultValue, but an
                    // existing value is never overwritten.
                    if (vm.asset.IsDecoded && String.IsNullOrEmpty(customProperty.Value))
                        customProperty.Value = layoutField.DefaultValue;
                    bindingContext = customProperty;
                    bindingField = "Value";
                }
                else
                {
                    bindingContext = vm.asset;
                    bindingField = BindingField;
                }

                // The placeholder is reset from the field on every rebind.
                entry.Placeholder = ((MobileEditorBox)Field).HintText;
                entry.BindingContext = bindingContext;
                entry.SetBinding(Editor.TextProperty, bindingField);
            }
        }

        public override void SetFocus()
        {
        }

        private void Entry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every text change raised after subscription, including ones from later rebinding,
            // marks the workflow as having unsaved changes.
            vm.IsDirty = true;
        }

        private void Entry_Completed(object sender, EventArgs e)
        {
        }

        private async Task Entry_Unfocused(object sender, FocusEventArgs e)
        {
            await TrackingNumberEntered();
        }
        
        private async Task TrackingNumberEntered()
        {
            if (Field.IsBarcode)
            {
                var value = entry.Text;
                if (!vm.asset.IsDecoded && !String.IsNullOrEmpty(value))
                {
                    vm.IsTrackingNumberManuallyEntered = true;
                    await vm.ProcessTrackingNumber(value);
                    
                    // Since the user typed it, the asset will never be "decoded"
                    Logger.Track("KeyboardEntry", NameValue.TrackingNumber(value), NameValue.Model(g.Device.Model));
                }
            }
        }

        private async Task ButtonScan_Clicked(object sender, EventArgs e)
        {
            // CurrentFormItem is switched to the comments form item before ScanPage is pushed.
            vm.CurrentFormItem = vm.CommentsFormItem;
            await vm.PushPage(new ScanPage());
        }

        public override void SetIsValid(bool isValid)
        {
            IsValid = isValid;
        }

        /// <summary>
        /// Updates the base flag and the editor together, so the control's enabled state follows
        /// the item's state.
        /// </summary>
        public override void SetIsEnabled(bool isEnabled)
        {
            IsEnabled = isEnabled;
            entry.IsEnabled = isEnabled;
        }
    }
}
