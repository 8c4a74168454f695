/*
 * Holds a label printer's name, address, label settings, last print time and selection state as a
 * bindable entity whose setters go through SetProperty from the base class. Die-cut is the parent
 * setting, and clearing it also clears gap sensing and pause-to-peel. LastPrinted,
 * HasLastPrintDate and IsSelected are skipped by SQLite. The first two are derived from
 * LastPrintDate. Setting IsSelected to true raises OnItemSelected.
 */
using System;
using FensaZo.Shared.Localization.Resx;

namespace FensaZo.Shared.BL
{
    public class Printer : BusinessEntityBase
    {
        private string _name;
        private string _address;
        private bool _isDieCut;
        private bool _useGapSense;
        private bool _pauseToPeel;
        private DateTime _lastPrintDate;
        private bool _isSelected;

        public Printer() { }
        public Printer(string name, string address)
        {
            Name = name;
            Address = address;
        }
        public Printer(LinkOS.Plugin.Abstractions.IDiscoveredPrinter p)
        {
            // Reads FriendlyName by reflection on the runtime type. The result is null if that
            // type has no such property or its value is not a string.
            Name = p.GetType().GetProperty("FriendlyName")?.GetValue(p) as string;
            Address = p.Address;
        }

        public string Name
        {
            get { return _name; }
            set
            {
                SetProperty(ref _name, value);
                // Every Name assignment, including the ones made in the constructors, stamps
                // DiscoveredTime with the current local time.
                DiscoveredTime = DateTime.Now;
            }
        }
        public string Address
        {
            get { return _address; }
            set
            {
                SetProperty(ref _address, value);
            }
        }
        public bool IsDieCut
        {
            get { return _isDieCut; }
            set
            {
                SetProperty(ref _isDieCut, value);
                // Only turning die-cut off changes the dependent settings. Turning it on leaves
                // UseGapSense and PauseToPeel as they were.
                if (!value)
                {
                    UseGapSense = false;
                    PauseToPeel = false;
                }
            }
        }
        public bool UseGapSense
        {
            get { return _useGapSense; }
            set
            {
                SetProperty(ref _useGapSense, value);
            }
        }
        public bool PauseToPeel
        {
            get { return _pauseToPeel; }
            set
            {
                SetProperty(ref _pauseToPeel, value);
            }
        }

        /// <summary>
        /// Raises change notifications for the three label settings without changing their values.
        /// </summary>
        public void FirePropertyChanged()
        {
            OnPropertyChanged("IsDieCut");
            OnPropertyChanged("UseGapSense");
            OnPropertyChanged("PauseToPeel");
        }

        public DateTime LastPrintDate
        {
            get { return _lastPrintDate; }
            set
            {
                SetProperty(ref _lastPrintDate, value);
                // The two derived properties have no setters, so their change notices must be
                // raised here.
                OnPropertyChanged("LastPrinted");
                OnPropertyChanged("HasLastPrintDate");
            }
        }

        public DateTime DiscoveredTime { get; set; }

        [SQLite.Ignore]
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                SetProperty(ref _isSelected, value);
                // Only selecting raises OnItemSelected. Deselecting raises no event.
                if (value)
                    UpdateSelectedItem();
            }
        }

        public void UpdateSelectedItem()
        {
            OnItemSelected?.Invoke(this, EventArgs.Empty);
        }


        [SQLite.Ignore]
        public string LastPrinted
        {
            get { return string.Format(TextResources.printers_last_printed, Util.GetFormattedDateTime(LastPrintDate, false, false, true, false)); }
        }

        [SQLite.Ignore]
        public bool HasLastPrintDate
        {
            // Util.InitialDate marks a printer that has no recorded print.
            get { return LastPrintDate != Util.InitialDate; }
        }

        public event EventHandler OnItemSelected;
    }
}
