using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// One option of a PbTab; the selected option is filled with the primary colour.
    /// </summary>
    public class PbTabOption : Button
    {
        public PbTabOption(string text)
        {
            Text = text;
            CornerRadius = 0;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            SetSelected(false);
        }

        internal void SetSelected(bool isSelected)
        {
            SetDynamicResource(BackgroundColorProperty, isSelected ? "PrimaryBlue" : "White");
            SetDynamicResource(TextColorProperty, isSelected ? "White" : "PrimaryBlue");
        }
    }
}
