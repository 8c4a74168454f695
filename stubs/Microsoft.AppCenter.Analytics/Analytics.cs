// Stand-in for the Microsoft.AppCenter.Analytics package: Analytics.TrackEvent.
// Events are kept in memory (most recent last) and written to Debug; nothing is sent.
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
        private const int MaxKept = 1000;
        private static readonly List<KeyValuePair<string, IDictionary<string, string>>> events = new List<KeyValuePair<string, IDictionary<string, string>>>();

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            if (!AppCenter.IsActive)
            {
                return;
            }
            lock (events)
            {
                events.Add(new KeyValuePair<string, IDictionary<string, string>>(name, properties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(properties)));
                if (events.Count > MaxKept)
                {
                    events.RemoveAt(0);
                }
            }
            Debug.WriteLine("Analytics.TrackEvent: " + name);
        }

        /// <summary>The events tracked so far (a copy).</summary>
        public static List<KeyValuePair<string, IDictionary<string, string>>> GetTrackedEvents()
        {
            lock (events)
            {
                return new List<KeyValuePair<string, IDictionary<string, string>>>(events);
            }
        }
    }
}
