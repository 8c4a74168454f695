/*
 * Lists three orientations. A zeroed value is Portrait, because Unspecified is numbered 2.
 */
namespace FensaZo.Shared.UI
{
    public enum PageOrientation
    {
        Portrait,
        Landscape,
        Unspecified
    }
}
