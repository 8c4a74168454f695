/*
 * Contract for getting, setting and resetting culture; implementations supply the behavior.
 */
using System.Globalization;

namespace FensaZo.Shared.Localization
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
        void SetLocale();

        void ResetCultureInfo();
    }
}
