/*
 * Android implementation of IDevice, registered through the Xamarin.Forms Dependency attribute.
 * The identity and version properties query Android's Build values, Settings.Secure and the
 * PackageManager afresh on every read, through the application context. The keyboard and settings
 * actions use the activity stored by SetAppContext, so that call must come before any of them.
 * CloseAppInstance also needs that activity to be a MainActivity.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views.InputMethods;
using FensaZo.Shared.BL;

[assembly: Xamarin.Forms.Dependency(typeof(FensaZo.Droid.Device_Android))]

namespace FensaZo.Droid
{
    /// <summary>
    /// Android specific implementation of the device service: the
    /// handheld's identity, the app's version and the system screens.
    /// </summary>
    public class Device_Android : IDevice
    {
        private const string ZEBRA_MANUFACTURER = "Zebra Technologies";

        /// <summary>
        /// Null until SetAppContext runs. HideKeyboard and both settings methods dereference it
        /// without a check.
        /// </summary>
        private Activity activity;

        public Device_Android()
        {
        }

        /// <summary>
        /// The ANDROID_ID of the handheld.
        /// </summary>
        public string DeviceID
        {
            get { return Android.Provider.Settings.Secure.GetString(Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId); }
        }

        public string ShortDeviceID
        {
            get { return Util.Right(DeviceID, 8); }
        }

        public string Model
        {
            get { return Build.Model; }
        }

        public string OsVersion
        {
            get { return Build.VERSION.Release; }
        }

        public string AppVersion
        {
            get { return GetPackageInfo().VersionName; }
        }

        public int AppVersionCode
        {
            get { return GetPackageInfo().VersionCode; }
        }

        public bool IsZebraDevice
        {
            // The comparison ignores case, so "ZEBRA TECHNOLOGIES" also counts as a Zebra device.
            get { return string.Equals(Build.Manufacturer, ZEBRA_MANUFACTURER, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// True on the Android emulator.
        /// </summary>
        public bool IsSimulator
        {
            get
            {
                // Any one of the three checks is enough. All three are case-sensitive: the
                // fingerprint prefix is compared ordinally, and string.Contains is ordinal too.
                return Build.Fingerprint.StartsWith("generic", StringComparison.Ordinal)
                    || Build.Model.Contains("Emulator")
                    || Build.Model.Contains("Android SDK built for x86");
            }
        }

        public void SetAppContext(object context)
        {
            // The cast throws InvalidCastException when context is not an Activity.
            // CloseAppInstance casts it further to MainActivity.
            activity = (Activity)context;
        }

        /// <summary>
        /// Hands over to the launcher app, which closes this instance.
        /// </summary>
        /// <param name="reason">"true" when the user asked for the launcher</param>
        public void CloseAppInstance(string reason)
        {
            ((MainActivity)activity).OpenLauncherApp(reason);
        }

        public void HideKeyboard()
        {
            var inputMethodManager = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);
            // CurrentFocus is null when no view in the activity has focus. There is then no window
            // token to pass, so nothing is hidden.
            var focus = activity.CurrentFocus;

            if (focus != null)
            {
                inputMethodManager.HideSoftInputFromWindow(focus.WindowToken, HideSoftInputFlags.None);
            }
        }

        public void OpenBluetoothSettings()
        {
            // Opens the system settings screen on top of the stored activity; the app stays in the
            // back stack.
            activity.StartActivity(new Intent(Android.Provider.Settings.ActionBluetoothSettings));
        }

        public void OpenWiFiSettings()
        {
            activity.StartActivity(new Intent(Android.Provider.Settings.ActionWifiSettings));
        }

        private Android.Content.PM.PackageInfo GetPackageInfo()
        {
            // Uses the application context, not the stored activity, so AppVersion and
            // AppVersionCode work before SetAppContext.
            Context context = Application.Context;
            // Flags 0 ask for no extra package details. AppVersion and AppVersionCode each call
            // this anew.
            return context.PackageManager.GetPackageInfo(context.PackageName, 0);
        }
    }
}
