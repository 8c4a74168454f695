// Stand-in for ZXing.Net.Mobile.Forms.ZXingDefaultOverlay (package ZXing.Net.Mobile.Forms): the overlay over the
// camera view with its flash button.
using System;
using Xamarin.Forms;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingDefaultOverlay : Grid
    {
        public static readonly BindableProperty ShowFlashButtonProperty =
            BindableProperty.Create(nameof(ShowFlashButton), typeof(bool), typeof(ZXingDefaultOverlay), false);

        public event EventHandler FlashButtonClicked;

        /// <summary>
        /// Only the flash button is built here; the library's overlay also lays out top and bottom
        /// text and a scan line.
        /// </summary>
        public ZXingDefaultOverlay()
        {
            var flash = new Button { Text = "Flash", AutomationId = "zxingDefaultOverlay_FlashButton", HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Start };
            flash.SetBinding(IsVisibleProperty, new Binding(nameof(ShowFlashButton), source: this));
            flash.Clicked += (sender, e) => FlashButtonClicked?.Invoke(flash, e);
            Children.Add(flash);
        }

        public bool ShowFlashButton
        {
            get { return (bool)GetValue(ShowFlashButtonProperty); }
            set { SetValue(ShowFlashButtonProperty, value); }
        }
    }
}
