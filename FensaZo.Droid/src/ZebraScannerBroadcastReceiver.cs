/*
 * Receives scan broadcasts and hands the scanned text to a callback. The argument constructor
 * stores the callback and the accepted intent action; OnReceive drops other actions, logs source,
 * symbology and length for scanner or MSR data, then passes the text to the callback.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using FensaZo.Shared.BL;

namespace FensaZo.Droid
{
    /// <summary>
    /// Instances the system creates for this boot filter use the parameterless constructor and so
    /// have no ScanEvent.
    /// </summary>
    [BroadcastReceiver]
    [IntentFilter(new[] { Intent.ActionBootCompleted})]
    public class ZebraScannerBroadcastReceiver : BroadcastReceiver {
        private static String SOURCE_TAG = "com.motorolasolutions.emdk.datawedge.source";
        private static String LABEL_TYPE_TAG = "com.motorolasolutions.emdk.datawedge.label_type";
        private static String DATA_STRING_TAG = "com.motorolasolutions.emdk.datawedge.data_string";

        // Static: the filter from the latest constructed receiver applies to every instance.
        private static string ourIntentAction = string.Empty;

        // global scanevent handler
        ScanEventHandler ScanEvent;

        public ZebraScannerBroadcastReceiver() {

        }

        public ZebraScannerBroadcastReceiver(Activity baseActivity, ScanEventHandler ScanEvent, string filter) {
            this.ScanEvent = ScanEvent;

            ourIntentAction = filter;
        }

        public override void OnReceive(Context context, Intent intent) {
            Logger.Log("ZebraScannerBroadcastReceiver.OnReceive", LogSeverity.Information, "Start");

            if (intent.Action == ourIntentAction) {
                string dataSource = intent.GetStringExtra(SOURCE_TAG);
                // A missing source extra counts as the scanner.
                if (dataSource == null) {
                    dataSource = "scanner";
                }

                string barcodeData = intent.GetStringExtra(DATA_STRING_TAG);
                int dataLength = 0;
                if (barcodeData != null) {
                    dataLength = barcodeData.Length;
                }

                if (dataSource.ToLowerInvariant().Equals("scanner") && barcodeData != null && barcodeData.Length > 0) {
                    string decodedSource = intent.GetStringExtra(LABEL_TYPE_TAG);
                    // The label type loses its first 11 characters; e.g. a 15-character value logs
                    // its last 4. Eleven or fewer, or missing, logs Unknown.
                    if (decodedSource != null && decodedSource.Length > 11) {
                        decodedSource = decodedSource.Substring(11);
                    }
                    else {
                        decodedSource = "Unknown";
                    }

                    Logger.Log("ZebraScannerBroadcastReceiver.OnReceive", LogSeverity.Information, $"Source: Scanner, Symbology: {decodedSource}, Length: {dataLength.ToString()}");
                }

                // Other sources log nothing but still reach the callback.
                if (dataSource.ToLower().Equals("msr")) {
                    Logger.Log("ZebraScannerBroadcastReceiver.OnReceive", LogSeverity.Information, $"Source: MSR, Length: {dataLength.ToString()}");
                }

                // Call the redirect scanner event in the MainPage ContentPage
                if (ScanEvent != null) {
                    // barcodeData may be null here when the data extra is missing.
                    ScanEvent.Invoke(barcodeData);
                }
            }
        }
    }
}
