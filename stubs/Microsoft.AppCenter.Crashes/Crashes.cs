// Stand-in for the Microsoft.AppCenter.Crashes package: Crashes.TrackError.
// Errors are kept in memory (most recent last) and written to Debug; nothing is sent.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.AppCenter.Crashes
{
    /// <summary>
    /// Past a thousand errors the oldest is dropped, and GetTrackedErrors has no counterpart in the
    /// App Center Crashes class.
    /// </summary>
    public class Crashes
    {
        private const int MaxKept = 1000;
        private static readonly List<KeyValuePair<Exception, IDictionary<string, string>>> errors = new List<KeyValuePair<Exception, IDictionary<string, string>>>();

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            if (!AppCenter.IsActive)
            {
                return;
            }
            lock (errors)
            {
                errors.Add(new KeyValuePair<Exception, IDictionary<string, string>>(exception, properties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(properties)));
                if (errors.Count > MaxKept)
                {
                    errors.RemoveAt(0);
                }
            }
            Debug.WriteLine("Crashes.TrackError: " + exception?.GetType().Name + ": " + exception?.Message);
        }

        /// <summary>The errors tracked so far (a copy).</summary>
        public static List<KeyValuePair<Exception, IDictionary<string, string>>> GetTrackedErrors()
        {
            lock (errors)
            {
                return new List<KeyValuePair<Exception, IDictionary<string, string>>>(errors);
            }
        }
    }
}
