/*
 * Holds the version text and visibility flag for the what's-new view, each raising change
 * notification through SetProperty; on a device where g.Device.IsZebraDevice is true, constructing
 * it also calls DataWedge.GetInstance().Reload().
 */
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
   public class WhatsNewViewModel : ViewModelBase
    {
        public WhatsNewViewModel() : base()
        {

            if(g.Device.IsZebraDevice)
            {
                DataWedge.GetInstance().Reload();
            }
        }
        private string _versionNumberText;
        private bool _isVisible;
        public string VersionNumberText
        {
            get { return _versionNumberText; }
            set { SetProperty(ref _versionNumberText, value); }
        }
        public bool IsVisible
        {
            get { return _isVisible; }
            set { SetProperty(ref _isVisible, value); }
        }

    }
}
