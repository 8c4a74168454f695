// Stand-in for Mono.Android's Java.Util.Locale (the system locale, from the host's LANG as the
// handheld's language setting) and Java.IO.FileNotFoundException.
using System;

namespace Java.Util
{
    public sealed class Locale : Java.Lang.Object
    {
        private readonly string language;
        private readonly string country;

        public Locale(string language, string country)
        {
            // Null becomes empty and the case is kept as given. Java's Locale instead rejects
            // null, lowercases the language and uppercases the country.
            this.language = language ?? string.Empty;
            this.country = country ?? string.Empty;
        }

        public static Locale Default
        {
            get
            {
                string lang = Environment.GetEnvironmentVariable("LC_ALL");
                if (string.IsNullOrEmpty(lang))
                {
                    lang = Environment.GetEnvironmentVariable("LANG");
                }
                if (string.IsNullOrEmpty(lang) || lang == "C" || lang.StartsWith("C.") || lang == "POSIX")
                {
                    return new Locale("en", "US");
                }
                int cut = lang.IndexOfAny(new[] { '.', '@' });
                if (cut >= 0)
                {
                    lang = lang.Substring(0, cut);
                }
                var parts = lang.Split('_', '-');
                return new Locale(parts[0].ToLowerInvariant(), parts.Length > 1 ? parts[1].ToUpperInvariant() : string.Empty);
            }
        }

        public string Language
        {
            get { return language; }
        }

        public string Country
        {
            get { return country; }
        }

        public override string ToString()
        {
            return country.Length == 0 ? language : language + "_" + country;
        }
    }
}

namespace Java.IO
{
    public class FileNotFoundException : Java.Lang.Exception
    {
        public FileNotFoundException(string message) : base(message)
        {
        }
    }
}
