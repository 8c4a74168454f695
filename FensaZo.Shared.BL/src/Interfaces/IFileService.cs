namespace FensaZo.Shared.BL
{
    /// <summary>
    /// File locations of the app; the platform project implements it.
    /// </summary>
    public interface IFileService
    {
        string GetDocumentsFullPath(string fileName);
    }
}
