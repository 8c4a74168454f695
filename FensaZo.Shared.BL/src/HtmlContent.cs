/*
 * A plain holder for a page to show: its title, either a URL or raw HTML, and two display flags.
 */
namespace FensaZo.Shared.BL
{
    public class HtmlContent
    {
        public string PageTitle { get; set; }
        public string Url { get; set; }
        public string Html { get; set; }
        public bool ShowBottomLogo { get; set; }
        public bool IsLocalAsset { get; set; }

        public HtmlContent()
        {

        }
    }
}
