using System.ComponentModel;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Support.V4.Content;
using Android.Views;
using FensaZo.Shared.UI;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace FensaZo.Droid
{
    /// <summary>
    /// Custom renderer for the PbEntry control. Draws the element's Image at its ImageAlignment and
    /// runs its ActionCommand when that image is touched.
    /// </summary>
    public class PbEntryRenderer : EntryRenderer
    {
        public PbEntryRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            // if getting unwanted callbacks, exit now if were not applying an another element
            if (e.OldElement != null || e.NewElement == null)
                return;

            UpdateImage();
            Control.Touch += Control_Touch;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (PbEntry.ImageProperty.PropertyName == e.PropertyName || PbEntry.ImageAlignmentProperty.PropertyName == e.PropertyName)
            {
                UpdateImage();
            }
        }

        private void UpdateImage()
        {
            var element = (PbEntry)Element;
            Drawable image = element.Image == PbEntryImage.SpinnerDown ? ContextCompat.GetDrawable(Context, Resource.Drawable.spinner_down) : null;

            Control.SetCompoundDrawablesWithIntrinsicBounds(
                element.ImageAlignment == PbEntryImageAlignment.Left ? image : null, null,
                element.ImageAlignment == PbEntryImageAlignment.Right ? image : null, null);
        }

        /// <summary>
        /// A touch on the image is taken, and runs ActionCommand when the finger is lifted; any
        /// other touch goes on to the entry.
        /// </summary>
        private void Control_Touch(object sender, TouchEventArgs e)
        {
            var element = (PbEntry)Element;
            var images = Control.GetCompoundDrawables();
            float x = e.Event.GetX();
            bool onImage = (images[0] != null && x <= Control.TotalPaddingLeft)
                || (images[2] != null && x >= Control.Width - Control.TotalPaddingRight);

            e.Handled = onImage && element.ActionCommand != null;
            if (e.Handled && e.Event.Action == MotionEventActions.Up && element.ActionCommand.CanExecute(null))
            {
                element.ActionCommand.Execute(null);
            }
        }
    }
}
