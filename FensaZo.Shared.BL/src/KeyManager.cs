/*
 * Builds a device-specific key by joining a fixed salt and the current device's id with a hyphen.
 */
using System;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using FensaZo.Shared.Localization;
using Xamarin.Forms;

namespace FensaZo.Shared.BL
{
    /// <summary>   Manager for key. </summary>
    public static class KeyManager
    {
        private static string salt = "SALT_PLACEHOLDER";    // old static key
        public static string GetKey() {
            string key = $"{salt}-{GetDynamicSalt()}";
            return key;
        }

        private static string GetDynamicSalt()
        {
            string defaultDeviceId = "DEVICE_ID_PLACEHOLDER";
            string deviceId = null;
            // If reading the device id throws, or it is null or empty, a fixed default is used
            // instead, so GetKey always returns a key.
            try {
                deviceId = Data.Instance.Device.DeviceID;
            }
            catch (Exception e) {
                Logger.Log(LogSeverity.Error, $"Error getting DeviceID", e);
            }
            if (string.IsNullOrEmpty(deviceId))
                deviceId = defaultDeviceId;
            return deviceId;
        }
    }
}
