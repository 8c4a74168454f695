namespace FensaZo.Shared.BL
{
    /// <summary>
    /// An entity that can be shown as a row of a dropdown or lookup list.
    /// </summary>
    public interface IDropdownData
    {
        DropdownData ToDropdownData(bool useFullName = false);
    }
}
