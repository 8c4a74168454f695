// Stand-in for Mono.Android's Android.Widget (TextView, Button, EditText, ImageView, ImageButton,
// ProgressBar, FrameLayout) and Android.Text.Method. Plain view objects holding what is set on them.
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text.Method;
using Android.Views;

namespace Android.Text.Method
{
    public interface ITransformationMethod
    {
        string GetTransformation(string source, View view);
    }
}

namespace Android.Widget
{
    public class FrameLayout : ViewGroup
    {
        public new class LayoutParams : ViewGroup.MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }
        }

        public FrameLayout(Context context) : base(context)
        {
        }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; }

        public string Hint { get; set; }

        public Color CurrentTextColor { get; private set; } = Color.Black;

        public Color CurrentHintTextColor { get; private set; } = Color.Gray;

        public Typeface Typeface { get; set; }

        public ITransformationMethod TransformationMethod { get; set; }

        public bool AllCaps { get; private set; }

        public int MinWidth { get; private set; }

        public void SetTextColor(Color color)
        {
            CurrentTextColor = color;
        }

        public void SetHintTextColor(Color color)
        {
            CurrentHintTextColor = color;
        }

        public void SetAllCaps(bool allCaps)
        {
            AllCaps = allCaps;
        }

        public void SetMinWidth(int minPixels)
        {
            MinWidth = minPixels;
        }

        private Drawable[] compoundDrawables = new Drawable[4];

        /// <summary>Left, top, right and bottom.</summary>
        public Drawable[] GetCompoundDrawables()
        {
            return (Drawable[])compoundDrawables.Clone();
        }

        public void SetCompoundDrawablesWithIntrinsicBounds(Drawable left, Drawable top, Drawable right, Drawable bottom)
        {
            compoundDrawables = new[] { left, top, right, bottom };
        }

        /// <summary>The padding with the width of the drawable on that side.</summary>
        public int TotalPaddingLeft
        {
            // Adds only the left drawable's intrinsic width, and a negative width counts as zero.
            // Android's total padding also adds the compound drawable padding when a drawable is
            // set. So padding 8 with a 24-wide drawable gives 32 here.
            get { return PaddingLeft + System.Math.Max(compoundDrawables[0]?.IntrinsicWidth ?? 0, 0); }
        }

        public int TotalPaddingRight
        {
            // As TotalPaddingLeft, for the right-hand drawable.
            get { return PaddingRight + System.Math.Max(compoundDrawables[2]?.IntrinsicWidth ?? 0, 0); }
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
            SetAllCaps(true);
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }

        public Drawable ProgressDrawable { get; set; } = new Drawable();

        public int Max { get; set; } = 100;

        public int Progress { get; set; }
    }
}
