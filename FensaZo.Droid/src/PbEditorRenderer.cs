/*
 * Shows a PbEditor as a native Android editor with an optional thin rounded border, a coloured
 * placeholder hint and, when expandable, no vertical scrollbar. OnElementChanged saves the
 * control's first background and applies the starting settings; OnElementPropertyChanged
 * re-applies placeholder, colour and border as they change, restoring the saved background when
 * the border is switched off.
 */
using System.ComponentModel;
using Android.Content;
using Android.Support.V4.Content;
using Android.Views;
using FensaZo.Droid;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using FensaZo.Shared.UI;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Widget;

namespace FensaZo.Droid
{
    /// <summary>
    /// Custom renderer for the PbEditor control. This allows for border and such.
    /// </summary>
    public class PbEditorRenderer : EditorRenderer
    {
        /// <summary>
        /// Captured once, guarded by initial, before ApplyBorder can replace it, so switching the
        /// border off restores the default look.
        /// </summary>
        private Drawable originalBackground;
        bool initial = true;

        public PbEditorRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);

            if (base.Control != null && initial == true)
            {
                originalBackground = Control.Background;
                initial = false;
            }

            if (e.NewElement != null)
            {
                var element = (PbEditor)Element;

                if (element.HasRoundedCorner == true)
                {
                    ApplyBorder(element);
                }

                if (element.IsExpandable == true)
                {
                    // Only reached when IsExpandable is true, so this always disables the
                    // scrollbar; other editors keep the default.
                    Control.VerticalScrollBarEnabled = !element.IsExpandable;
                }

                // A null or empty placeholder leaves the hint and its colour untouched at
                // creation.
                if (string.IsNullOrEmpty(element.Placeholder) == false)
                {
                    Control.Hint = element.Placeholder;
                    Control.SetHintTextColor(element.PlaceholderColor.ToAndroid());
                }
            }
        }


        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            var element = (PbEditor)Element;

            // Later changes set the hint even when empty, clearing it.
            if (PbEditor.PlaceholderProperty.PropertyName == e.PropertyName)
            {
                Control.Hint = element.Placeholder;
            }

            if (PbEditor.PlaceholderColorProperty.PropertyName == e.PropertyName)
            {
                Control.SetHintTextColor(element.PlaceholderColor.ToAndroid());
            }

            if (PbEditor.HasRoundedCornerProperty.PropertyName == e.PropertyName)
            {
                if (element.HasRoundedCorner == true)
                {
                    ApplyBorder(element);
                }
                else
                {
                    Control.Background = originalBackground;
                }
            }
        }


        /// <summary>
        /// Corner radius 5 and stroke width 1 are raw pixels for GradientDrawable; BorderColor is
        /// read only when this runs.
        /// </summary>
        private void ApplyBorder(PbEditor pbEditor) {
            GradientDrawable gradientDrawable = new GradientDrawable();
            gradientDrawable.SetCornerRadius(5);
            gradientDrawable.SetStroke(1, pbEditor.BorderColor.ToAndroid());

            Control.Background = gradientDrawable;
        }
    }
}
