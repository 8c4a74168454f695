using SQLite;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// Opens the local database files; the platform project implements it.
    /// </summary>
    public interface ISQLite
    {
        /// <summary>
        /// Opens (or creates) the database file. With reset true the existing file is removed
        /// first.
        /// </summary>
        SQLiteConnection GetConnection(string fileName, string licenseKey, string key, bool reset);

        bool Exists(string fileName);

        void Delete(string fileName);
    }
}
