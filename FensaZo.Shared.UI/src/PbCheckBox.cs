/*
 * Shows one of two glyphs in a label and keeps the glyph and CheckedChanged in step with the
 * Checked bindable property. A tap only flips Checked; the property callback updates the glyph and
 * raises the event.
 */
using System;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Check box drawn as a box glyph. A tap toggles Checked while the box is enabled; every
    /// change of Checked, from a tap or a binding, raises CheckedChanged with the new state.
    /// </summary>
    public class PbCheckBox : ContentView
    {
        const string CheckedGlyph = "\u2611";
        const string UncheckedGlyph = "\u2610";

        /// <summary>
        /// TwoWay by default, so a tap writes the new state back to a bound source; the callback
        /// runs only when the value actually changes, so setting the same value raises nothing.
        /// </summary>
        public static readonly BindableProperty CheckedProperty =
            BindableProperty.Create(nameof(Checked), typeof(bool), typeof(PbCheckBox), false, BindingMode.TwoWay,
                                    propertyChanged: OnCheckedPropertyChanged);

        public bool Checked
        {
            get { return (bool)GetValue(CheckedProperty); }
            set { SetValue(CheckedProperty, value); }
        }

        public event EventHandler<bool> CheckedChanged;

        readonly Label box;

        public PbCheckBox()
        {
            // InputTransparent lets taps on the glyph reach the gesture recognizer on the view
            // itself.
            box = new Label
            {
                Text = UncheckedGlyph,
                FontSize = 24,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                InputTransparent = true
            };
            Content = box;

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (sender, e) =>
            {
                // A disabled box ignores taps, but Checked can still change from code or a
                // binding.
                if (IsEnabled)
                {
                    Checked = !Checked;
                }
            };
            GestureRecognizers.Add(tapGestureRecognizer);
        }

        static void OnCheckedPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var checkBox = (PbCheckBox)bindable;
            var isChecked = (bool)newValue;
            checkBox.box.Text = isChecked ? CheckedGlyph : UncheckedGlyph;
            checkBox.CheckedChanged?.Invoke(checkBox, isChecked);
        }
    }
}
