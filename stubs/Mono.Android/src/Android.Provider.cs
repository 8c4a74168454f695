// Stand-in for Mono.Android's Android.Provider.Settings (the system settings screens' intent actions and
// Settings.Secure) and Android.Content.ContentResolver. Secure settings live in the device's system
// folder under $HOME; ANDROID_ID is made once, at random, as Android does on first boot.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Android.Content;

namespace Android.Content
{
    /// <summary>
    /// An empty class here; Android's ContentResolver queries and changes data through content
    /// providers.
    /// </summary>
    public class ContentResolver : Java.Lang.Object
    {
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionBluetoothSettings = "android.settings.BLUETOOTH_SETTINGS";
        public const string ActionWifiSettings = "android.settings.WIFI_SETTINGS";

        public static class Secure
        {
            public const string AndroidId = "android_id";

            private static readonly object gate = new object();

            private static string FilePath
            {
                get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "android-standin", "settings_secure"); }
            }

            public static string GetString(ContentResolver resolver, string name)
            {
                // The resolver argument is unused here; Android reads the setting through it from
                // the settings provider.
                lock (gate)
                {
                    var values = Read();
                    string value;
                    if (!values.TryGetValue(name, out value) && name == AndroidId)
                    {
                        var bytes = new byte[8];
                        RandomNumberGenerator.Fill(bytes);
                        value = string.Concat(bytes.Select(b => b.ToString("x2")));
                        values[name] = value;
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                        File.WriteAllLines(FilePath, values.Select(kv => kv.Key + "=" + kv.Value));
                    }
                    return value;
                }
            }

            private static Dictionary<string, string> Read()
            {
                var values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                {
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0)
                        {
                            values[line.Substring(0, eq)] = line.Substring(eq + 1);
                        }
                    }
                }
                return values;
            }
        }
    }
}
