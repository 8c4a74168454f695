using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Shared-code handle on the Zebra DataWedge scanner service. The service itself belongs to
    /// the platform: Reload asks it, through the MessagingCenter message ReloadMessage, to apply
    /// the scanner profile again.
    /// </summary>
    public class DataWedge
    {
        public const string ReloadMessage = "DataWedgeReload";

        private static readonly DataWedge instance = new DataWedge();

        private DataWedge()
        {
        }

        public static DataWedge GetInstance()
        {
            return instance;
        }

        public void Reload()
        {
            MessagingCenter.Send(Application.Current, ReloadMessage);
        }
    }
}
