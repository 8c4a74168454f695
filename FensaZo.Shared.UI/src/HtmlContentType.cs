/*
 * Lists two HTML content kinds. A zeroed value is Uri, numbered 0.
 */
namespace FensaZo.Shared.UI
{
    public enum HtmlContentType
    {
        Uri,
        HtmlString
    }
}
