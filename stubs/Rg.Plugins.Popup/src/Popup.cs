// Stand-in for Rg.Plugins.Popup's Android start-up call Rg.Plugins.Popup.Popup.Init (package Rg.Plugins.Popup).
namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        /// <summary>The context given to Init (the launching activity on a device).</summary>
        public static object Context { get; private set; }

        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Takes the activity and its saved state as the Android call does; popups are kept by
        /// PopupNavigation in process, so nothing else needs setting up.
        /// </summary>
        public static void Init(object context, object bundle = null)
        {
            Context = context;
            IsInitialized = true;
        }
    }
}
