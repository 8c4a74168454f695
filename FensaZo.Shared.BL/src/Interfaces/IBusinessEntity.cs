namespace FensaZo.Shared.BL
{
    /// <summary>
    /// A locally stored entity; ID is its primary key.
    /// </summary>
    public interface IBusinessEntity
    {
        int ID { get; set; }
    }
}
