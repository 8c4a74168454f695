/*
 * Adds bindable settings to Editor. AutoCorrection is the only one acted on here: a callback
 * copies it to both text prediction and spell checking, while the other four settings are only
 * stored.
 */
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Editor with the app's extra settings. AutoCorrection switches text prediction and spell
    /// checking; HasRoundedCorner, BorderColor, IsExpandable and ReturnKey are read by the
    /// platform renderer (PbEditorRenderer draws the rounded border in BorderColor).
    /// </summary>
    public class PbEditor : Editor
    {
        /// <summary>
        /// IsExpandable, HasRoundedCorner, BorderColor and ReturnKey have no callback, so changing
        /// them has no effect within this class.
        /// </summary>
        public static readonly BindableProperty IsExpandableProperty =
            BindableProperty.Create(nameof(IsExpandable), typeof(bool), typeof(PbEditor), false);

        public bool IsExpandable
        {
            get { return (bool)GetValue(IsExpandableProperty); }
            set { SetValue(IsExpandableProperty, value); }
        }

        public static readonly BindableProperty HasRoundedCornerProperty =
            BindableProperty.Create(nameof(HasRoundedCorner), typeof(bool), typeof(PbEditor), false);

        public bool HasRoundedCorner
        {
            get { return (bool)GetValue(HasRoundedCornerProperty); }
            set { SetValue(HasRoundedCornerProperty, value); }
        }

        /// <summary>
        /// Light gray is the border colour until another is set.
        /// </summary>
        public static readonly BindableProperty BorderColorProperty =
            BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(PbEditor), Color.LightGray);

        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set { SetValue(BorderColorProperty, value); }
        }

        /// <summary>
        /// Defaults to true, and the callback runs only on a change. An editor that never sets
        /// AutoCorrection keeps Editor's own prediction and spell-check settings; setting it to
        /// false turns both off.
        /// </summary>
        public static readonly BindableProperty AutoCorrectionProperty =
            BindableProperty.Create(nameof(AutoCorrection), typeof(bool), typeof(PbEditor), true,
                                    propertyChanged: OnAutoCorrectionChanged);

        public bool AutoCorrection
        {
            get { return (bool)GetValue(AutoCorrectionProperty); }
            set { SetValue(AutoCorrectionProperty, value); }
        }

        public static readonly BindableProperty ReturnKeyProperty =
            BindableProperty.Create(nameof(ReturnKey), typeof(PbEntryReturnKey), typeof(PbEditor), PbEntryReturnKey.Default);

        public PbEntryReturnKey ReturnKey
        {
            get { return (PbEntryReturnKey)GetValue(ReturnKeyProperty); }
            set { SetValue(ReturnKeyProperty, value); }
        }

        /// <summary>
        /// Both flags take the same value, so they cannot be set apart through this property.
        /// </summary>
        static void OnAutoCorrectionChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var editor = (PbEditor)bindable;
            editor.IsTextPredictionEnabled = (bool)newValue;
            editor.IsSpellCheckEnabled = (bool)newValue;
        }
    }
}
