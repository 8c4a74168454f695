using System;
using System.Reflection;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// The device until the platform's IDevice is set: describes the machine the code runs on;
    /// it has no scanner and the platform actions do nothing.
    /// </summary>
    public class DefaultDevice : IDevice
    {
        public string DeviceID => System.Environment.MachineName;

        public string ShortDeviceID => Util.Right(DeviceID, 8);

        public string Model => "Generic";

        public string OsVersion => System.Environment.OSVersion.VersionString;

        public string AppVersion => typeof(DefaultDevice).Assembly.GetName().Version.ToString();

        public int AppVersionCode => typeof(DefaultDevice).Assembly.GetName().Version.Build;

        public bool IsZebraDevice => false;

        public bool IsSimulator => false;

        public void SetAppContext(object context)
        {
        }

        public void CloseAppInstance(string reason)
        {
        }

        public void HideKeyboard()
        {
        }

        public void OpenBluetoothSettings()
        {
        }

        public void OpenWiFiSettings()
        {
        }
    }
}
