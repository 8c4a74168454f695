/*
 * Lists three alignment values. None is numbered 0, so a zeroed value means None.
 */
namespace FensaZo.Shared.UI
{
    public enum PbEntryImageAlignment
    {
        None,
        Left,
        Right
    }
}
