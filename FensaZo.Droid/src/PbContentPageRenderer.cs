/*
 * Keeps the hosting activity's requested screen orientation in step with a PbContentPage: each
 * property change on the page either locks the current orientation or re-applies the page's
 * Orientation.
 */
using System.ComponentModel;
using Android.Content.PM;
using FensaZo.Shared.UI;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace FensaZo.Droid
{
    /// <summary>
    /// Android renderer to do portait or landscape locked pages.
    /// </summary>
    public class PbContentPageRenderer : PageRenderer
    {
        PbContentPage page;

        public PbContentPageRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Unchecked casts: attach only to PbContentPage, with an Activity as Context.
            page = (PbContentPage)sender;
            var activity = (Android.App.Activity)Context;
            if (e.PropertyName == "IsLocked")
            {
                // Locked freezes the current screen orientation and skips the switch; turning
                // IsLocked off falls through and re-applies Orientation.
                if (page.IsLocked)
                {
                    activity.RequestedOrientation = ScreenOrientation.Locked;
                    return;
                }
            }

            switch (page.Orientation)
            {
                case PageOrientation.Portrait:
                    activity.RequestedOrientation = ScreenOrientation.Portrait;
                    break;
                case PageOrientation.Landscape:
                    activity.RequestedOrientation = ScreenOrientation.Landscape;
                    break;
                // Any orientation other than Portrait or Landscape lets the system choose.
                default:
                    activity.RequestedOrientation = ScreenOrientation.Unspecified;
                    break;
            }
        }

    }
}
