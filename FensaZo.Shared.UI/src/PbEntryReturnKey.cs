/*
 * Lists four return-key values, numbered 0 to 3. A zeroed value is Default.
 */
namespace FensaZo.Shared.UI
{
    public enum PbEntryReturnKey
    {
        Default,
        Next,
        Done,
        Go
    }
}
