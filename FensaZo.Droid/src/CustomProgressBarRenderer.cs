/*
 * Tints the progress bar's progress drawable a fixed blue with SrcIn, which keeps the drawable's
 * shape and replaces its colours.
 */
using Android.Content;
using Android.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace FensaZo.Droid
{
	public class CustomProgressBarRenderer : ProgressBarRenderer
	{
		public CustomProgressBarRenderer(Context context) : base(context) { }

		protected override void OnElementChanged(ElementChangedEventArgs<ProgressBar> e)
		{
			base.OnElementChanged (e);


			Control.ProgressDrawable.SetColorFilter (Xamarin.Forms.Color.FromHex("#3E53A4").ToAndroid(), PorterDuff.Mode.SrcIn);
		}
	}
}
