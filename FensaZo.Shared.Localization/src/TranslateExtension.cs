using System;
using System.Globalization;
using FensaZo.Shared.Localization.Resx;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaZo.Shared.Localization
{
    /// <summary>
    /// XAML markup extension {i18n:Translate key}: looks the key up in TextResources for the
    /// current culture and returns the key itself when there is no entry.
    /// </summary>
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
                return string.Empty;

            var translation = TextResources.ResourceManager.GetString(Text, GetCulture());
            if (translation == null)
                translation = Text;
            return translation;
        }

        private static CultureInfo GetCulture()
        {
            ILocalize localize = null;
            try
            {
                localize = DependencyService.Get<ILocalize>();
            }
            catch (InvalidOperationException)
            {
                // Xamarin.Forms is not initialised yet, so no platform service can be asked.
            }
            return localize?.GetCurrentCultureInfo() ?? CultureInfo.CurrentUICulture;
        }
    }
}
