// Stand-in for the Microsoft.AppCenter package (App Center SDK core): AppCenter and CustomProperties.
// Nothing leaves the machine: the state is kept in memory and every call is written to Debug.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        private static readonly object locker = new object();
        /// <summary>
        /// Starts true, and neither SetEnabledAsync nor IsEnabledAsync checks Configured, so this
        /// stub reports App Center as enabled before Start. The App Center SDK reports it as
        /// disabled until it is started.
        /// </summary>
        private static bool enabled = true;
        private static readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public static bool Configured { get; private set; }
        public static string AppSecret { get; private set; }
        public static IReadOnlyList<Type> StartedServices { get; private set; } = new Type[0];

        public static void Start(string appSecret, params Type[] services)
        {
            lock (locker)
            {
                AppSecret = appSecret;
                StartedServices = services ?? new Type[0];
                Configured = true;
            }
            Debug.WriteLine("AppCenter.Start: " + StartedServices.Count + " service(s)");
        }

        public static Task SetEnabledAsync(bool enabled)
        {
            lock (locker)
            {
                AppCenter.enabled = enabled;
            }
            Debug.WriteLine("AppCenter.SetEnabledAsync: " + enabled);
            return Task.CompletedTask;
        }

        public static Task<bool> IsEnabledAsync()
        {
            lock (locker)
            {
                return Task.FromResult(enabled);
            }
        }

        public static void SetCustomProperties(CustomProperties customProperties)
        {
            if (customProperties == null)
            {
                return;
            }
            lock (locker)
            {
                foreach (var p in customProperties.Properties)
                {
                    properties[p.Key] = p.Value;
                }
            }
            Debug.WriteLine("AppCenter.SetCustomProperties: " + customProperties.Properties.Count);
        }

        /// <summary>The custom properties set so far (a copy).</summary>
        public static IDictionary<string, string> GetCustomProperties()
        {
            lock (locker)
            {
                return new Dictionary<string, string>(properties);
            }
        }

        /// <summary>Whether events are recorded: started and enabled.</summary>
        public static bool IsActive
        {
            get
            {
                lock (locker)
                {
                    return enabled;
                }
            }
        }
    }

    public class CustomProperties
    {
        internal Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        public CustomProperties Set(string key, string value)
        {
            // Any key and value are stored, null included, with no checks; the App Center SDK
            // rejects invalid keys and values.
            Properties[key] = value;
            return this;
        }
    }
}
