/*
 * Partial page class whose constructor only builds the XAML-declared layout through
 * InitializeComponent.
 */
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization;
using FensaZo.Shared.Localization.Resx;
using Xamarin.Forms;
using FensaZo.Shared.BL.COMMS;

namespace FensaZo.Shared.UI
{
    public partial class AboutPage : PbContentPage
    {
        public AboutPage()
        {
            InitializeComponent();
        }
    }
}
