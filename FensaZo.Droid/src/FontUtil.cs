/*
 * Caches one Typeface per font family name in a static dictionary, so each family is created once,
 * in normal style, on first request.
 */
using System.Collections.Generic;
using Android.Graphics;

namespace FensaZo.Droid
{
    /// <summary>
    /// Typefaces by font family name, created once each.
    /// </summary>
    public static class FontUtil
    {
        private static readonly Dictionary<string, Typeface> typefaces = new Dictionary<string, Typeface>();

        public static Typeface GetTypeface(string fontFamily)
        {
            Typeface typeface;

            // Lookup uses the exact string, so "Arial" and "arial" get separate entries. A null
            // name makes TryGetValue throw ArgumentNullException.
            if (!typefaces.TryGetValue(fontFamily, out typeface))
            {
                typeface = Typeface.Create(fontFamily, TypefaceStyle.Normal);
                typefaces[fontFamily] = typeface;
            }

            return typeface;
        }
    }
}
