/*
 * The base page that screens derive from for shared behavior. The constructor logs the page by its
 * type name, clears the back-button title and sets iOS safe-area use. OnAppearing and
 * OnDisappearing work as a pair around the shared idle timer in ViewModelBase: leaving a page
 * records the time, and showing one checks it. Appearing also runs a logout if the shared settings
 * flag asks for one. Back presses go to the view model when the binding context is one.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using FensaZo.Shared.BL;
using Rg.Plugins.Popup.Extensions;

namespace FensaZo.Shared.UI
{
    public class PbContentPage : ContentPage
    {
        public static Data g { get { return Data.Instance; } }
        public static Data Global => g;
        public bool IsAndroid { get { return Device.RuntimePlatform == Device.Android; } }
        public bool IsIos { get { return Device.RuntimePlatform == Device.iOS; } }

        /// <summary>
        /// Only useSafeArea changes behavior here, and only on iOS, through the platform-specific
        /// configuration.
        /// </summary>
        public PbContentPage(bool useSafeArea = true, bool showLogo = false, bool keepOutBarcodeRouting = false)
        {
            string name = GetType().Name;
            Logger.Track("Page." + name);
            Xamarin.Forms.NavigationPage.SetBackButtonTitle(this, string.Empty);
            this.On<iOS>().SetUseSafeArea(useSafeArea);
        }

        protected override void OnAppearing()
        {
            Logger.Log(LogSeverity.Debug, "Page: " + GetType().Name + " appearing");
            base.OnAppearing();
            bool res = ViewModelBase.CheckIdleTime();
            if(!res)
            {
                // if we are not signed out due to idle, check if logout was signalled by another process
                var tp = this.GetType();

                // LoginPage and AboutPage are left out, so showing them does not start another
                // logout while the flag is still set.
                if (g.Settings.SignalLogout && tp != typeof(LoginPage) && tp != typeof(AboutPage))
                {
                    Logger.Log(LogSeverity.Warn, "Page - " + tp.Name + ". SignalLogout true. Closing.");
                    ViewModelBase.Logout();
                }
            }            
        }

        protected override void OnDisappearing()
        {
            Logger.Log(LogSeverity.Debug, "Page: " + GetType().Name + " disappearing");
            base.OnDisappearing();
            // Storing the time here lets the next page's CheckIdleTime measure idleness from the
            // moment this page was left.
            ViewModelBase.SaveIdleStartTime();
        }

        // back-button pressed - pass the event to the view model, which can decide to do stuff or not
        protected override bool OnBackButtonPressed()
        {
            var r = false;
            // A null or other kind of binding context falls back to the default handling; a true
            // result means the press was handled.
            var vm = BindingContext as ViewModelBase;
            if (vm != null)
                r = vm.OnBackButtonPressed();
            else
                r = base.OnBackButtonPressed();
            return r;
        }


        protected void AddSafeAreaPaddingBottom(Xamarin.Forms.Layout layout, int padding = 30)
        {
            // Only the exact model string "iPhone X" gets extra padding. Calls add up: a bottom of
            // 10 becomes 40 with the default 30, and 70 after a second call.
            if (g.Device.Model == "iPhone X")
            {
                var newpadding = layout.Padding;
                layout.Padding = new Thickness(newpadding.Left, newpadding.Top, newpadding.Right, newpadding.Bottom + padding);
            }
        }

        protected void AddSafeAreaPaddingTopToActionBar(Xamarin.Forms.Layout layout)
        {
            if (g.Device.Model == "iPhone X")
            {
                var newpadding = layout.Padding;
                // Adds a fixed 24 to the top, which also adds up on repeated calls.
                layout.Padding = new Thickness(newpadding.Left, newpadding.Top + 24, newpadding.Right, newpadding.Bottom);
            }
        }

        #region Orientation
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create("Orientation", typeof(PageOrientation), typeof(PageOrientation), PageOrientation.Portrait, BindingMode.OneWay);
        public PageOrientation Orientation
        {
            get { return (PageOrientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }
        #endregion

        #region IsLocked
        public static readonly BindableProperty IsLockedProperty = BindableProperty.Create("IsLocked", typeof(bool), typeof(bool), false, BindingMode.OneWay);
        public bool IsLocked
        {
            get { return (bool)GetValue(IsLockedProperty); }
            set { SetValue(IsLockedProperty, value); }
        }
        #endregion


        /// <summary>
        /// Exceptions from the pop are swallowed, so callers cannot tell whether it happened.
        /// </summary>
        public async Task PopAsync(bool animate = true)
        {
            try
            {
                await Navigation.PopAsync(animate);
            }
            catch { }
        }


        /// <summary>
        /// Static, so one instance is shared across all pages; it is assigned from outside this
        /// class.
        /// </summary>
        public static INavigation ModalNavigation { get; set; }

        public void ReloadListView(Xamarin.Forms.ListView listView)
        {
            var savedSource = listView.ItemsSource;
            // Clearing and restoring the same collection forces the list to rebuild its rows.
            listView.ItemsSource = null;    // for android
            listView.ItemsSource = savedSource;
        }
    }
}
