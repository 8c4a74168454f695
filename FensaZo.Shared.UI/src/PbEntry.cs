/*
 * Extends Entry with bindable settings, two of which have callbacks here. ReturnKey is translated
 * to the Entry's ReturnType, and AutoCorrection is copied to text prediction and spell checking.
 * Image, ImageAlignment, ActionCommand and MultiLine are only stored, and nothing in this class
 * runs ActionCommand.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Entry with the app's extra settings. ReturnKey chooses the keyboard's return key and
    /// AutoCorrection switches text prediction and spell checking; Image, ImageAlignment,
    /// ActionCommand and MultiLine are kept for the platform renderer, which draws the icon and
    /// runs ActionCommand when it is tapped.
    /// </summary>
    public class PbEntry : Entry
    {
        /// <summary>
        /// The default value does not fire the callback, so ReturnType stays at Entry's own default
        /// until ReturnKey is set to another value.
        /// </summary>
        public static readonly BindableProperty ReturnKeyProperty =
            BindableProperty.Create(nameof(ReturnKey), typeof(PbEntryReturnKey), typeof(PbEntry), PbEntryReturnKey.Default,
                                    propertyChanged: OnReturnKeyChanged);

        public PbEntryReturnKey ReturnKey
        {
            get { return (PbEntryReturnKey)GetValue(ReturnKeyProperty); }
            set { SetValue(ReturnKeyProperty, value); }
        }

        /// <summary>
        /// No icon unless set; the value is only stored.
        /// </summary>
        public static readonly BindableProperty ImageProperty =
            BindableProperty.Create(nameof(Image), typeof(PbEntryImage), typeof(PbEntry), PbEntryImage.None);

        public PbEntryImage Image
        {
            get { return (PbEntryImage)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        public static readonly BindableProperty ImageAlignmentProperty =
            BindableProperty.Create(nameof(ImageAlignment), typeof(PbEntryImageAlignment), typeof(PbEntry), PbEntryImageAlignment.None);

        public PbEntryImageAlignment ImageAlignment
        {
            get { return (PbEntryImageAlignment)GetValue(ImageAlignmentProperty); }
            set { SetValue(ImageAlignmentProperty, value); }
        }

        /// <summary>
        /// Null until set or bound; this class never executes it.
        /// </summary>
        public static readonly BindableProperty ActionCommandProperty =
            BindableProperty.Create(nameof(ActionCommand), typeof(ICommand), typeof(PbEntry), null);

        public ICommand ActionCommand
        {
            get { return (ICommand)GetValue(ActionCommandProperty); }
            set { SetValue(ActionCommandProperty, value); }
        }

        /// <summary>
        /// Defaults to true. Because the callback runs only on a change, prediction and spell
        /// checking keep Entry's own settings until AutoCorrection is set to false.
        /// </summary>
        public static readonly BindableProperty AutoCorrectionProperty =
            BindableProperty.Create(nameof(AutoCorrection), typeof(bool), typeof(PbEntry), true,
                                    propertyChanged: OnAutoCorrectionChanged);

        public bool AutoCorrection
        {
            get { return (bool)GetValue(AutoCorrectionProperty); }
            set { SetValue(AutoCorrectionProperty, value); }
        }

        public static readonly BindableProperty MultiLineProperty =
            BindableProperty.Create(nameof(MultiLine), typeof(bool), typeof(PbEntry), false);

        public bool MultiLine
        {
            get { return (bool)GetValue(MultiLineProperty); }
            set { SetValue(MultiLineProperty, value); }
        }

        static void OnReturnKeyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var entry = (PbEntry)bindable;
            // Next, Done and Go map one to one. Any other value, Default included, falls to
            // ReturnType.Default; setting Go and then Default gives ReturnType.Go and then
            // ReturnType.Default.
            switch ((PbEntryReturnKey)newValue)
            {
                case PbEntryReturnKey.Next:
                    entry.ReturnType = ReturnType.Next;
                    break;
                case PbEntryReturnKey.Done:
                    entry.ReturnType = ReturnType.Done;
                    break;
                case PbEntryReturnKey.Go:
                    entry.ReturnType = ReturnType.Go;
                    break;
                default:
                    entry.ReturnType = ReturnType.Default;
                    break;
            }
        }

        /// <summary>
        /// Both flags follow the same value, so they cannot be switched separately through this
        /// property.
        /// </summary>
        static void OnAutoCorrectionChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var entry = (PbEntry)bindable;
            entry.IsTextPredictionEnabled = (bool)newValue;
            entry.IsSpellCheckEnabled = (bool)newValue;
        }
    }
}
