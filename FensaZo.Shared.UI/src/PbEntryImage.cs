/*
 * Lists three image values. A zeroed value is SpinnerDown, because None comes last at 2.
 */
namespace FensaZo.Shared.UI
{
    public enum PbEntryImage
    {
        SpinnerDown,
        ShowPassword,
        None
    }
}
