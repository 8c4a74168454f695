using System.Globalization;
using System.Threading;
using FensaZo.Shared.Localization;

[assembly: Xamarin.Forms.Dependency(typeof(FensaZo.Droid.Localize_Android))]

namespace FensaZo.Droid
{
    /// <summary>
    /// Android specific localization: the culture of the device's
    /// language setting.
    /// </summary>
    public class Localize_Android : ILocalize
    {
        private CultureInfo cultureInfo = null;

        public Localize_Android()
        {
        }

        /// <summary>
        /// The .NET culture for the Android locale (en_US gives en-US). A locale
        /// .NET does not know falls back to its language, then to English.
        /// </summary>
        public CultureInfo GetCurrentCultureInfo()
        {
            if (cultureInfo != null)
            {
                return cultureInfo;
            }

            var androidLocale = Java.Util.Locale.Default;
            string netLanguage = androidLocale.ToString().Replace("_", "-");

            try
            {
                cultureInfo = new CultureInfo(netLanguage);
            }
            catch (CultureNotFoundException)
            {
                try
                {
                    cultureInfo = new CultureInfo(androidLocale.Language);
                }
                catch (CultureNotFoundException)
                {
                    cultureInfo = new CultureInfo("en");
                }
            }

            return cultureInfo;
        }

        public void SetLocale()
        {
            var ci = GetCurrentCultureInfo();

            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;
        }

        /// <summary>
        /// Reads the device language again, since it may have changed
        /// while the app was in the background.
        /// </summary>
        public void ResetCultureInfo()
        {
            cultureInfo = null;
            SetLocale();
        }
    }
}
