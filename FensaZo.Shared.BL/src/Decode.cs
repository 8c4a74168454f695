/*
 * One decoded barcode result from JSON, selectable in a list. Selecting it raises both
 * PropertyChanged and OnItemSelected. Display names are built from the name arrays, and
 * SetProperty lets callers fill fields by their JSON names.
 */
using System;
using System.Text.RegularExpressions;
using MvvmHelpers;
using Newtonsoft.Json;

namespace FensaZo.Shared.BL
{
    [JsonObject]
    public class Decode : ObservableObject
    {
        private bool _isSelected;

        [JsonProperty("tracking_number")] public string TrackingNumber { get; set; }
        [JsonProperty("carrier_id")] public int? CarrierId { get; set; }
        [JsonProperty("carrier_name")] public string CarrierName { get; set; }

        [JsonProperty("recipient_name")] public string[] RecipientNames { get; set; }
        public string RecipientName => GetName(RecipientNames);
        public int? RecipientID { get; set; }

        [JsonProperty("sender_name")] public string[] SenderNames { get; set; }
        public string SenderName => GetName(SenderNames);
        public int? SenderID { get; set; }

        [JsonProperty("bad_scan_type")] public ScanType BadScanType { get; set; }

        [JsonProperty("proof_of_delivery_scan")] public string ScanID { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            // The guard means setting the same value raises neither PropertyChanged nor
            // OnItemSelected.
            set
            {
                if (_isSelected != value)
                {
                    SetProperty(ref _isSelected, value);
                    UpdateSelectedItem();
                }
            }
        }

        public void UpdateSelectedItem()
        {
            OnItemSelected?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler OnItemSelected;

        //Sets a decode property value
        //Accepts the JSON property name and the value to assign
        public void SetProperty(string propertyName, object value)
        {
            try
            {
                if (propertyName == "tracking_number")
                    TrackingNumber = (string) value;
                else if (propertyName == "carrier_id")
                    CarrierId = int.Parse(value.ToString());
                else if (propertyName == "carrier_name")
                    CarrierName = (string) value;
                else if (propertyName == "recipient_name")
                    RecipientNames = (string[]) value;
                else if (propertyName == "sender_name")
                    SenderNames = (string[]) value;
                else if (propertyName == "bad_scan_type")
                    BadScanType = (ScanType) value;
                else if (propertyName == "proof_of_delivery_scan")
                    ScanID = (string) value;
                else
                    Logger.Log(nameof(Decode) + "." + nameof(SetProperty), LogSeverity.Error,
                        "Error setting Property {0}, Value {1}. No such property", propertyName, value);
            }
            catch (Exception ex)
            {
                Logger.Log(nameof(Decode) + "." + nameof(SetProperty), LogSeverity.Error,
                    "Error setting Property {0}, Value {1}. {2}", propertyName, value, ex.ToString());
            }
        }

        private string GetName(string[] names)
        {
            var res = string.Empty;

            res = Contact.ParseName(names, out _, out _, out _, false);
            // Removes any two characters enclosed by double hashes, so "Smith##x1##" becomes
            // "Smith".
            res = Regex.Replace(res, "##..##", string.Empty);
            return res;
        }
    }
}
