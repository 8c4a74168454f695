using System;
using System.Collections.Generic;
using FensaZo.Shared.BL;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Form item that picks one row of a list (status, event, locker bank, type or size) with a
    /// Picker. The rows come from the field's lookup, or from SetDataSource/SetLookupData for the
    /// locker fields; the chosen row's Value is stored on the asset under the field name.
    /// </summary>
    internal sealed class FormItemDropdownView : FormItemBase
    {
        readonly MobileDropDown layoutField;
        readonly Picker picker;

        List<DropdownData> items;

        // Set while the picker is changed from code, so only a choice made by the user is handled
        // as a selection.
        bool isUpdating;

        public FormItemDropdownView(MobileDropDown layoutField, WorkflowViewModel vm) : base(layoutField, vm)
        {
            this.layoutField = layoutField;

            view.Children.Add(GetLabel());

            picker = new Picker
            {
                AutomationId = layoutField.FieldName,
                Title = layoutField.Caption,
                IsEnabled = layoutField.IsEnabled,
                ItemDisplayBinding = new Binding(nameof(DropdownData.DisplayText1)),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            picker.Focused += (sender, e) => vm.CurrentFormItem = this;
            picker.SelectedIndexChanged += Picker_SelectedIndexChanged;
            view.Children.Add(picker);

            BindingField = LayoutManager.GetBindingPropertyName(Field);

            SetBinding();
        }

        /// <summary>
        /// Shows the asset's current value as the selected row. The rows are read from the field's
        /// lookup the first time, unless a list was already given.
        /// </summary>
        public override void SetBinding()
        {
            if (items == null)
            {
                var lookup = LayoutManager.GetLookupData(layoutField.FieldName, layoutField.DataSourceID ?? 0);
                items = lookup != null ? lookup.GetAll().Result : new List<DropdownData>();
            }

            ShowItems(FindIndex(GetValue()));
        }

        /// <summary>
        /// Replaces the rows; the first row marked IsSelected is shown as chosen, else the asset's
        /// current value.
        /// </summary>
        public void SetDataSource(List<DropdownData> dataSource)
        {
            items = dataSource ?? new List<DropdownData>();

            var index = items.FindIndex(o => o.IsSelected);
            ShowItems(index >= 0 ? index : FindIndex(GetValue()));
        }

        /// <summary>
        /// Replaces the rows the field looks its value up in and shows the asset's value among
        /// them.
        /// </summary>
        public void SetLookupData(List<DropdownData> lookupData)
        {
            items = lookupData ?? new List<DropdownData>();
            SetBinding();
        }

        /// <summary>
        /// Stores the display text on the asset and shows the row with that text as chosen; no row
        /// is shown when none has it.
        /// </summary>
        public override void SetDisplayValue(string displayValue)
        {
            base.SetDisplayValue(displayValue);
            ShowItems(items == null ? -1 : items.FindIndex(o => o.DisplayText1 == displayValue));
        }

        void ShowItems(int selectedIndex)
        {
            isUpdating = true;
            if (!ReferenceEquals(picker.ItemsSource, items))
            {
                picker.ItemsSource = items;
            }
            picker.SelectedIndex = selectedIndex;
            isUpdating = false;
        }

        /// <summary>
        /// Finds the row for a stored value: a number or enum matches a row's Value, and text
        /// matches a row's display text or key (DisplayText1 or displayText2).
        /// </summary>
        int FindIndex(object value)
        {
            if (value == null || items == null) return -1;

            var text = value.ToString();
            int number;
            bool isNumber;
            if (value is Enum)
            {
                number = Convert.ToInt32(value);
                isNumber = true;
            }
            else
            {
                isNumber = int.TryParse(text, out number);
            }

            return items.FindIndex(o => (isNumber && o.Value == number) || o.DisplayText1 == text || o.displayText2 == text);
        }

        async void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (isUpdating || picker.SelectedIndex < 0 || picker.SelectedIndex >= items.Count) return;

            var dd = items[picker.SelectedIndex];
            vm.CurrentFormItem = this;
            SetValue(dd);
            vm.IsDirty = true;

            // Each field hands the choice on to the workflow step that depends on it.
            switch (layoutField.FieldName)
            {
                case "status_id":
                    vm.StatusChanged(true);
                    break;
                case "event_id":
                    vm.EventChanged();
                    break;
                case "locker_bank":
                    vm.asset.LockerBankID = dd.Value;
                    vm.GetAvailableLockers();
                    break;
                case "locker_type":
                    await vm.SetLockerSize(dd);
                    break;
                case "locker_size":
                    vm.ReserveLockerCommand.Execute(dd);
                    break;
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
            picker.IsEnabled = isEnabled;
        }
    }
}
