using Android;
using Android.Support.V4.App;
using Android.Bluetooth;
using LinkOS.Plugin;
using LinkOS.Plugin.Abstractions;
using FensaZo.Shared.BL;
using System.Threading.Tasks;

namespace FensaZo.Droid
{
    /// <summary>
    /// Android specific implementation of the printer discovery
    /// service interface.
    /// </summary>
    public class PrinterDiscovery_Android : IPrinterDiscovery
    {
        public readonly string[] PermissionsLocation =
        {
            Manifest.Permission.AccessCoarseLocation
        };

        public const int RequestLocationId = 0;

        public static IDiscoveryHandler TempHandler { get; set; } = null;

        public PrinterDiscovery_Android()
        {

        }

        /// <summary>
        /// Cancel printer discovery sessions.
        /// </summary>
        public void CancelDiscovery()
        {
			// DefaultAdapter is null on devices without Bluetooth, so it is checked before use.
			if (BluetoothAdapter.DefaultAdapter != null && BluetoothAdapter.DefaultAdapter.IsDiscovering == true)
			{
                Logger.Log(LogSeverity.Information, "Cancelling discovery");
				BluetoothAdapter.DefaultAdapter.CancelDiscovery();
			}
            
            
        }

        /// <summary>
        /// Find Bluetooth printers
        /// </summary>
        /// <param name="handler"></param>
        public void FindBluetoothPrinters(IDiscoveryHandler handler)
        {
			// Bluetooth discovery needs coarse location; without it the handler is parked in
			// TempHandler so the discovery can run once the permission result comes back.
			if (Android.Support.V4.Content.ContextCompat.CheckSelfPermission(
				  Android.App.Application.Context, Manifest.Permission.AccessCoarseLocation) == Android.Content.PM.Permission.Granted)
			{
				Logger.Log(LogSeverity.Information, "Permission.AccessCoarseLocation Granted. Invoke FindPrinters.");
                BluetoothDiscoverer.Current.FindPrinters(Android.App.Application.Context, handler);
			}
			else
			{
				Logger.Log(LogSeverity.Information, "Permission.AccessCoarseLocation NOT Granted");
				TempHandler = handler;

				Logger.Log(LogSeverity.Information, "ActivityCompat.RequestPermissions Permission.AccessCoarseLocation");
                // RequestLocationId is the request code the permission result is matched against.
                ActivityCompat.RequestPermissions(MainActivity.GetActivity(), PermissionsLocation, RequestLocationId);
			}
        }

        /// <summary>
        /// Find USB printers
        /// </summary>
        /// <param name="handler"></param>
        public void FindUsbPrinters(IDiscoveryHandler handler)
        {
            UsbDiscoverer.Current.FindPrinters(Android.App.Application.Context, handler);
        }

		/// <summary>
		/// Request a USB permission
		/// </summary>
		/// <param name="printer"></param>
		public void RequestUsbPermission(IDiscoveredPrinterUsb printer)
		{
			// Only asks when access is missing, so already granted printers do not prompt again.
			if (printer.HasPermissionToCommunicate == false)
			{
				printer.RequestPermission(Android.App.Application.Context);
			}
		}



		/// <summary>
		/// Turn on Bluetooth. This method will pause for two seconds to allow BT to turn on
		/// </summary>
		/// <returns></returns>
		public async Task EnableBluetooth()
        {
			if (IsBluetoothEnabled() == false)
			{
				// Unlike IsBluetoothEnabled, this does not check for a null adapter; Enable only
				// starts the switch, so the fixed 2000 ms wait gives the radio time before it is
				// used.
				BluetoothAdapter.DefaultAdapter.Enable();
                await Task.Delay(2000);
			}
        }

		/// <summary>
		/// Check to see if Bluetooth is enabled on the mobile device.
		/// </summary>
		/// <returns></returns>
		public bool IsBluetoothEnabled()
		{
			// A device with no adapter counts as enabled, so EnableBluetooth will not try to turn
			// it on.
			bool enabled = true;
			if (BluetoothAdapter.DefaultAdapter != null)
			{
				enabled = BluetoothAdapter.DefaultAdapter.IsEnabled;
			}

			return enabled;
		}
    }
}
