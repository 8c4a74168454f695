using System;
using System.IO;
using System.Runtime.CompilerServices;
using FensaZo.Shared.BL;
using SQLite;

[assembly: Xamarin.Forms.Dependency(typeof(FensaZo.Droid.SQLite_Android))]

namespace FensaZo.Droid
{
    /// <summary>
    /// Android specific implementation of the local database files. Files are
    /// kept in the app's own folder and opened with SQLite3 Multiple Ciphers,
    /// encrypted when a key is given.
    /// </summary>
    public class SQLite_Android : ISQLite
    {
        public SQLite_Android()
        {
        }

        /// <summary>
        /// Opens (or creates) the database file with the key. The licenseKey is
        /// not used: SQLite3 Multiple Ciphers needs no licence.
        /// </summary>
        public SQLiteConnection GetConnection(string fileName, string licenseKey, string key, bool reset)
        {
            string path = GetPath(fileName);

            if (reset && File.Exists(path))
            {
                File.Delete(path);
            }

            // sqlite-net sets its own (unencrypted) provider when SQLiteConnection is first used,
            // which replaces the one MainActivity set; the class is initialised first and the
            // SQLite3 Multiple Ciphers provider set again.
            RuntimeHelpers.RunClassConstructor(typeof(SQLiteConnection).TypeHandle);
            SQLitePCL.Batteries_V2.Init();

            var connectionString = new SQLiteConnectionString(path, true, string.IsNullOrEmpty(key) ? null : key);
            return new SQLiteConnection(connectionString);
        }

        public bool Exists(string fileName)
        {
            return File.Exists(GetPath(fileName));
        }

        public void Delete(string fileName)
        {
            string path = GetPath(fileName);

            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// The file in the app's personal (files) folder.
        /// </summary>
        private static string GetPath(string fileName)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            return Path.Combine(folder, fileName);
        }
    }
}
