// Stand-in for Mono.Android's Android.Views.InputMethods.InputMethodManager and Android.OS.IBinder:
// the soft keyboard, which is shown while a text field has focus and hidden on request.
namespace Android.OS
{
    public interface IBinder
    {
    }

    internal sealed class WindowToken : Java.Lang.Object, IBinder
    {
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1,
        NotAlways = 2
    }

    public sealed class InputMethodManager : Java.Lang.Object
    {
        internal static readonly InputMethodManager Default = new InputMethodManager();

        /// <summary>The soft keyboard is on screen.</summary>
        public bool IsSoftInputShown { get; set; }

        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags)
        {
            if (windowToken == null)
            {
                return false;
            }
            bool wasShown = IsSoftInputShown;
            IsSoftInputShown = false;
            return wasShown;
        }
    }
}
