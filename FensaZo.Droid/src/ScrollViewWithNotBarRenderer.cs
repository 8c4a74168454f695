using System.ComponentModel;
using Android.Content;
using Android.Views;
using FensaZo.Shared.UI;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace FensaZo.Droid
{
    public class ScrollViewWithNotBarRenderer : ScrollViewRenderer
    {

        public ScrollViewWithNotBarRenderer(Context context) : base(context) {

                     
        }

        protected override void OnElementChanged(VisualElementChangedEventArgs e)
        {
            base.OnElementChanged(e);

            // Subscribes only on first attachment of an element; a renderer that is reused for a
            // new element does not subscribe again.
            if (e.OldElement != null || Element == null)
            {
                return;
            }

            e.NewElement.PropertyChanged += OnElementPropertyChanged;
        }


        /// <summary>
        /// Runs on every property change of the element, so the scrollbars stay hidden after any
        /// update.
        /// </summary>
        protected void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) {
            // This is used as a work-around to prevent the scrollbars from displaying occasionally during transparency effects during close of select picker / page 
            HorizontalScrollBarEnabled = false;
            VerticalScrollBarEnabled = false;
            ScrollBarSize = 0;
        }
    }
    
}
