/*
 * Models one bindable row in a selectable list, with up to four display texts, a nullable value
 * and a selection flag. Changing IsSelected raises change notices for itself and for its
 * background colour, then raises OnItemSelected, so owners learn of a selection through that
 * event. Static helpers build rows from any IDropdownData list, and the match helpers test the
 * first text when filtering.
 */
using Xamarin.Forms;
using System.Collections.Generic;
using System;
using MvvmHelpers;

namespace FensaZo.Shared.BL
{
    public class DropdownData : ObservableObject
    {
        /// <summary>
        /// Public backing field for DisplayText2; writing it directly skips the change notices that
        /// the property raises.
        /// </summary>
        public string displayText2;
        public int Type;
        private bool _isSelected;
        public event EventHandler OnItemSelected;

        public int? Value { get; set; }
        public string DisplayText1 { get; set; }

        /// <summary>
        /// Setting this also notifies IsDisplayText2Visible, since that value is derived from it;
        /// the other texts are plain properties and raise nothing.
        /// </summary>
        public string DisplayText2
        {
            get { return displayText2; }
            set
            {
                SetProperty(ref displayText2, value);
                OnPropertyChanged("IsDisplayText2Visible");
            }
        }

        public string DisplayText3 { get; set; }
        public string DisplayText4 { get; set; }
        public string UniqueID { get; set; }
        public bool ShowDisplayText2 { get; set; }
        public bool ShowDisplayText3 { get; set; }
        public bool IsInMarket { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsMultiSelectEnabled { get; set; }
        public bool IsAccessibilityRequired { get; set; }
        public string FilterBindingName { get; set; }

        public DropdownData() { }

        public DropdownData(int? value, string t1, string t2 = null, string t3 = null, string t4 = null,
            bool isSelected = false, bool IsAccessibilityRequired = false, EventHandler onItemSelected = null,
            string uniqueID = null, string filterBindingName = null)
        {
            Value = value;
            DisplayText1 = t1;
            DisplayText2 = t2;
            DisplayText3 = t3;
            DisplayText4 = t4;
            // IsSelected is set before OnItemSelected is assigned, so an initial selection passed
            // to this constructor raises no event to the supplied handler.
            IsSelected = isSelected;
            UniqueID = uniqueID;
            // The this. prefix is needed because the parameter has the same name as the property.
            this.IsAccessibilityRequired = IsAccessibilityRequired;
            FilterBindingName = filterBindingName;
            OnItemSelected = onItemSelected;
        }

        public bool IsDisplayText1Visible { get { return !string.IsNullOrEmpty(DisplayText1); } }
        public bool IsDisplayText2Visible { get { return !string.IsNullOrEmpty(DisplayText2); } }
        public bool IsDisplayText3Visible { get { return !string.IsNullOrEmpty(DisplayText3); } }
        public bool IsDisplayText4Visible { get { return !string.IsNullOrEmpty(DisplayText4); } }

        public Color RowBackgroundColor
        {
            get
            {
                // A selected row needs Application.Current to have a SelectedRowBackground
                // resource when this is read; unselected rows use white and don't touch resources.
                var color = IsSelected ? (Color)Application.Current.Resources["SelectedRowBackground"] : Color.White;
                return color;
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // SetProperty reports whether the value changed, so setting the same value again
                // raises no notices and no selection event.
                if (SetProperty(ref _isSelected, value))
                {
                    OnPropertyChanged("RowBackgroundColor");
                    UpdateSelectedItem();
                }
            }
        }

        public void UpdateSelectedItem()
        {
            OnItemSelected?.Invoke(this, EventArgs.Empty);
        }

        public bool IsContains(string s)
        {
            bool isContain = false;
            // Case-insensitive substring match on DisplayText1 only; a null DisplayText1 never
            // matches, and s must not be null.
            if (DisplayText1 != null && DisplayText1.ToLowerInvariant().Contains(s.ToLowerInvariant()))
            {
                isContain = true;
            }

            return isContain;
        }

        public bool IsStartsWith(string s)
        {
            bool isContain = false;
            if (DisplayText1 != null && DisplayText1.StartsWith(s, StringComparison.OrdinalIgnoreCase))
            {
                isContain = true;
            }

            return isContain;
        }

        /// <summary>
        /// Returns one row per item, in the same order, built by each item's own ToDropdownData.
        /// </summary>
        public static List<DropdownData> ToDropdownDataList<T>(List<T> list, bool useFullName = false) where T : IDropdownData
        {
            List<DropdownData> ret = new List<DropdownData>();
            foreach (var t in list)
            {
                ret.Add(t.ToDropdownData(useFullName));
            }

            return ret;
        }

        public static void LogList(string name, List<DropdownData> list)
        {
            foreach (var d in list)
            {
            }
        }
    }
}
