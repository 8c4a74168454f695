/*
 * Acts as the Android entry activity: it starts the shared device service, the Forms libraries and
 * App Center, then loads the shared Forms app. The start stops early when the launcher package is
 * installed and the activity was opened without link data. While the window has focus, a broadcast
 * receiver listens for the scan action and sends scanned text to the shared BarcodeScannedCommand.
 * A static field holds the current activity for GetActivity and OpenLauncherApp.
 */
using System;
using Android.App;
using Android.Widget;
using Android.OS;
using Android.Runtime;
using Android.Content;
using Android.Content.PM;
using Android.Support.V4.View;
using Android.Support.V4.App;
using FensaZo.Shared.BL;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace FensaZo.Droid
{
    /// <summary>
    /// Screen size and orientation changes are handled in place, so rotating does not rerun
    /// OnCreate. The intent filter lets a browsable link with this scheme and host open the
    /// activity, and that link becomes Intent.DataString.
    /// </summary>
    [Activity(Label = "FensaZo.Droid", Icon = "@drawable/icon", Theme = "@style/Theme.White", MainLauncher = false, ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation)]
    [IntentFilter(new[] { Android.Content.Intent.ActionView }, Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme = "sstoscheme", DataHost = "bradelin.com")]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        // Set in OnCreate, so it holds the most recently created instance.
        static Android.App.Activity activity;

        DecodeEventHandler _decodeEvent;
        ScanEventHandler _scanEvent;

        // One action string is used by both the receiver and its IntentFilter, so they must stay
        // equal.
        private const string SCAN_INTENT = "pb.bradelin.scan";

        // Only created in InitDevice when the device reports IsZebraDevice; it stays null if its
        // constructor throws.
        private ZebraEmdkWrapper zebraEmdkWrapper = null;
        // Non-null only while registered, which stops double registration and double
        // unregistration.
        private ZebraScannerBroadcastReceiver broadcastReceiver = null;
        // Each access returns the shared Data.Instance singleton.
        public static FensaZo.Shared.BL.Data g
        {
            get
            {
                return FensaZo.Shared.BL.Data.Instance;
            }
        }
        protected override void OnCreate(Bundle bundle)
        {
            var oncreateStartTime = DateTime.Now;
            // These must be set before base.OnCreate so the Forms activity inflates these layouts.
            TabLayoutResource = FensaZo.Droid.Resource.Layout.Tabbar;
            ToolbarResource = FensaZo.Droid.Resource.Layout.Toolbar;
            base.OnCreate(bundle);
            activity = this;
            g.IsLauncherAppInstalled = appInstalledOrNot("com.pb.launcherApp");
            // Forms.Init runs before InitDevice because InitDevice resolves IDevice through
            // DependencyService.
            var temp = DateTime.Now;            Forms.Init(this, bundle);
Logger.LogTimeTaken(temp, "Xamarin.Forms.Forms.Init");
            var device_StartTime = DateTime.Now;
            InitDevice();
            Logger.LogTimeTaken(device_StartTime, "InitDevice");
            
            // If the launcher is installed and no link started this activity, the instance is
            // closed through the device service. The return skips App Center, the plugins and
            // LoadApplication.
            if(g.IsLauncherAppInstalled && string.IsNullOrEmpty(this.Intent.DataString))
            {
                g.Device.CloseAppInstance("false");
                return;
            }
            var appCenterStartTime = DateTime.Now;
            InitAppCenter();
            Logger.LogTimeTaken(appCenterStartTime, "InitAppCenter");            
            var initComponentStartTime = DateTime.Now;
            InitComponents();
            Logger.LogTimeTaken(initComponentStartTime, "InitComponents");
            var zxStartTime = DateTime.Now;
            ZXing.Net.Mobile.Forms.Android.Platform.Init();
            Logger.LogTimeTaken(zxStartTime, "ZXing.Net.Init");
            var userDialogStartTime = DateTime.Now;
            Acr.UserDialogs.UserDialogs.Init(this);
            Logger.LogTimeTaken(userDialogStartTime, "Acr.UserDialogs.Init");
            var popupStartTime = DateTime.Now;
            Rg.Plugins.Popup.Popup.Init(this, bundle);
            Logger.LogTimeTaken(popupStartTime, "Rg.Plugins.Popup.Popup.Init");
            var appStartTime = DateTime.Now;
            // Runs last, after every plugin it may depend on has been initialized.
            LoadApplication(new FensaZo.Shared.UI.App());
            Logger.LogTimeTaken(appStartTime, "LoadApplication");
            // Logs the total time since OnCreate began.
            Logger.LogTimeTaken(oncreateStartTime);
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (zebraEmdkWrapper != null)
            {
                zebraEmdkWrapper.Dispose();
                zebraEmdkWrapper = null;
            }
        }
        // The argument is appended without encoding, so "abc" gives a launcherUsed value of "abc".
        // If CanOpenAsync reports false, nothing happens. Otherwise the launcher opens and the
        // static activity's task is finished.
        public async void OpenLauncherApp(string changeproduct)
        {
            string appuri = "pblauncherapp://sstolauncher.com?launcherUsed=" + changeproduct;

            bool checkuri = await Launcher.CanOpenAsync(appuri);
            if (checkuri)
            {
                await Launcher.OpenAsync(appuri);
                activity.FinishAndRemoveTask();
            }
        }

        // Returns true when GetPackageInfo finds the package. NameNotFoundException is logged at
        // debug level and gives false; other exceptions propagate.
        private bool appInstalledOrNot(string uri)
        {
            PackageManager pm = PackageManager;
            try
            {
                pm.GetPackageInfo(uri, 0);
                return true;
            }
            catch (PackageManager.NameNotFoundException e)
            {
                Logger.Log(LogSeverity.Debug, "Error in app check: " + e.Message);
            }
            return false;
        }
        // Only request code 0 with a granted first result starts Bluetooth printer discovery. The
        // length check skips an empty result array, and denials are ignored.
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
            if (requestCode == 0)
            {
                if (grantResults.Length > 0 && grantResults[0] == Android.Content.PM.Permission.Granted)
                {
                    var discovery = new PrinterDiscovery_Android();
                    discovery.FindBluetoothPrinters(PrinterDiscovery_Android.TempHandler);
                }
            }
        }

        internal static Android.App.Activity GetActivity()
        {
            return activity;
        }

        // Gives the resolved IDevice this activity as its context before storing it in shared
        // data, where the launcher check in OnCreate reads it.
        private void InitDevice()
        {
            IDevice device = DependencyService.Get<IDevice>();

            device.SetAppContext(this);

            g.Device = device;

            if (g.Device.IsZebraDevice)
            {
                try
                {
                    this.zebraEmdkWrapper = new ZebraEmdkWrapper(this.ApplicationContext);
                }
                catch (Exception ex)
                {
                    Logger.Log(
                        LogSeverity.Error,
                        string.Format("Error initializing Zebra EMDK: {0}", ex)
                    );
                }
            }
        }

        private void InitAppCenter()
        {
            // The key comes from Setting, and the Analytics and Crashes services are enabled.
            Microsoft.AppCenter.AppCenter.Start(Setting.GetAppCenterKey(), typeof(Microsoft.AppCenter.Analytics.Analytics), typeof(Microsoft.AppCenter.Crashes.Crashes));
        }

        private void InitComponents()
        {
            CarouselView.FormsPlugin.Android.CarouselViewRenderer.Init();

            SQLitePCL.lib.embedded.Init();
            SQLitePCL.Batteries_V2.Init();
        }

        public override void OnWindowFocusChanged(bool hasFocus)
        {
            base.OnWindowFocusChanged(hasFocus);            


            // Scans are received only while this window is focused; losing focus unregisters the
            // receiver, so broadcasts sent during that time are not handled.
            if (hasFocus)
            {
                RegisterScanner(OnScanResult);
            }
            else
            {
                UnRegisterScanner();
            }
        }

        protected virtual void RegisterScanner(ScanEventHandler scanEventHandler, DecodeEventHandler decodeEventHandler = null)
        {
            try
            {
                // Unregistering first stops repeated focus gains from stacking receivers. After
                // this call the receiver is null, so only a null handler skips registration.
                this.UnRegisterScanner();

                if (this.broadcastReceiver == null && scanEventHandler != null)
                {
                    Logger.Log("MainActivity.RegisterScanner", LogSeverity.Info, "Register Broadcast Receiver");

                    this._scanEvent = scanEventHandler;
                    this.broadcastReceiver = new ZebraScannerBroadcastReceiver(this, scanEventHandler, MainActivity.SCAN_INTENT);

                    var intentFilter = new IntentFilter(MainActivity.SCAN_INTENT);

                    this.RegisterReceiver(this.broadcastReceiver, intentFilter);

                    // A null decode handler leaves any earlier stored value in place.
                    if (decodeEventHandler != null)
                    {
                        this._decodeEvent = decodeEventHandler;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the activity can be left without a
                // receiver.
                Logger.Log("MainActivity.RegisterScanner", LogSeverity.Error, ex);
            }
        }

        protected virtual void UnRegisterScanner()
        {
            if (this.broadcastReceiver != null)
            {
                Logger.Log("MainActivity.UnRegisterScanner", LogSeverity.Info, "Unregister Broadcast Receiver");

                this.UnregisterReceiver(this.broadcastReceiver);
                this.broadcastReceiver = null;
            }
        }

        public void OnScanResult(string scannedData)
        {
            Logger.Log("FormView.OnScanResult", LogSeverity.Info, "Start");

            // If no command is set, the scan is only logged and then dropped.
            if (g.BarcodeScannedCommand != null)
            {
                g.BarcodeScannedCommand.Execute(scannedData);
            }

            Logger.Log("FormView.OnScanResult", LogSeverity.Info, "Finish");
        }
    }
}
