// Stand-in for Xamarin.Essentials' Launcher (the served 1.8.1 build throws off-device). The OS side:
// a URI can be opened when an installed app handles its scheme (HandledSchemes); opened URIs are kept
// in OpenedUris instead of starting another app.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        private static readonly List<Uri> opened = new List<Uri>();

        /// <summary>URI schemes some installed app opens.</summary>
        public static ISet<string> HandledSchemes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "http", "https", "mailto", "tel", "sms", "geo" };

        public static IReadOnlyList<Uri> OpenedUris
        {
            get { lock (opened) { return opened.ToArray(); } }
        }

        public static Task<bool> CanOpenAsync(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                throw new ArgumentNullException(nameof(uri));
            }
            return Task.FromResult(CanOpen(new Uri(uri)));
        }

        public static Task OpenAsync(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                throw new ArgumentNullException(nameof(uri));
            }
            var target = new Uri(uri);
            if (!CanOpen(target))
            {
                throw new InvalidOperationException("No installed app opens " + target.Scheme + " URIs.");
            }
            lock (opened)
            {
                opened.Add(target);
            }
            return Task.CompletedTask;
        }

        private static bool CanOpen(Uri uri)
        {
            lock (HandledSchemes)
            {
                return HandledSchemes.Contains(uri.Scheme);
            }
        }
    }
}
