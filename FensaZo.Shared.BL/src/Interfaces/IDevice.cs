namespace FensaZo.Shared.BL
{
    /// <summary>
    /// The device the app runs on; the platform project implements it.
    /// </summary>
    public interface IDevice
    {
        string DeviceID { get; }

        string ShortDeviceID { get; }

        string Model { get; }

        string OsVersion { get; }

        string AppVersion { get; }

        int AppVersionCode { get; }

        bool IsZebraDevice { get; }

        bool IsSimulator { get; }

        /// <summary>Gives the implementation the platform's activity/context.</summary>
        void SetAppContext(object context);

        void CloseAppInstance(string reason);

        void HideKeyboard();

        void OpenBluetoothSettings();

        void OpenWiFiSettings();
    }
}
