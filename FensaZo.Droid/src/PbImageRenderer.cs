/*
 * Adds long-press and single-tap events to PbImage on Android. Touch and generic motion events
 * from the native view are fed into a GestureDetector. Its listener forwards recognised gestures
 * to the current PbImage through FireLongPress and FireSinglePress.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Android.Views;
using Android.OS;
using FensaZo.Shared.UI;


namespace FensaZo.Droid
{
    public class PbImageRenderer : ImageRenderer
    {
        PbImage PackageImage;
        /// <summary>
        /// The listener and detector are created once per renderer and shared across element
        /// changes.
        /// </summary>
        readonly ImageGestureListener _listener;
        readonly GestureDetector _detector;

        public PbImageRenderer(Context context) : base(context)
        {
            _listener = new ImageGestureListener();
            _detector = new GestureDetector(_listener);
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            base.OnElementChanged(e);

            PackageImage = Element as PbImage;
            // The listener's target is updated on every element change, before the early return,
            // so gestures reach the current element.
            _listener.pbImage = PackageImage;

            // if getting unwanted callbacks, exit now if were not applying an another element
            if (e.OldElement != null || e.NewElement == null)
                return;

            if (e.OldElement == null)
            {
                // Handlers are added only on first attachment, so each event is subscribed once
                // per renderer.
                UpdateEventHandlers();
            }

        }

        void UpdateEventHandlers()
        {

            _listener.pbImage = PackageImage;
            // Both touch and generic motion events go to the same detector, which decides which
            // gesture occurred.
            GenericMotion += (object s, GenericMotionEventArgs a) =>
            {
                _detector.OnTouchEvent(a.Event);
            };

            Touch += (object s, TouchEventArgs a) =>
            {
                _detector.OnTouchEvent(a.Event);
            };
        }
    }

    public class ImageGestureListener : GestureDetector.SimpleOnGestureListener
    {
        /// <summary>
        /// Only the renderer sets this, and it can be null when the element is not a PbImage, in
        /// which case gestures are ignored.
        /// </summary>
        public PbImage pbImage { private get; set; }

        public override void OnLongPress(MotionEvent e)
        {
            base.OnLongPress(e);

            if (pbImage != null)
                pbImage.FireLongPress(new EventArgs());
        }

        /// <summary>
        /// Fires only after the detector rules out a double tap, so a double tap does not raise a
        /// single press.
        /// </summary>
        public override bool OnSingleTapConfirmed(MotionEvent e)
        {
            if (pbImage != null)
                pbImage.FireSinglePress(new EventArgs());

            return base.OnSingleTapConfirmed(e);
        }
    }
}
