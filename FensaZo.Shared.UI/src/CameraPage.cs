using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Full-screen camera page. The platform renderer (CameraPageRenderer on Android) draws the
    /// preview and its buttons, stores each photo in g.Images or g.ProofOfDeliveryImage, sets
    /// g.PageResult and pops the page; the page itself has no content and no navigation bar.
    /// </summary>
    public class CameraPage : PbContentPage
    {
        public CameraPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
        }
    }
}
