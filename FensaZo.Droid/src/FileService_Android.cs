using System;
using System.IO;
using FensaZo.Shared.BL;

namespace FensaZo.Droid
{
    /// <summary>
    /// Android specific file service for accessing files and 
    /// paths on the device.
    /// </summary>
    public class FileService_Android : IFileService
    {
        public FileService_Android()
        {
        }

        /// <summary>
        /// Get the full file path for the filename. Returns
        /// a string for manual inspection like Android Studio.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public string GetDocumentsFullPath(string filename)
        {
            // The file name is appended to the personal documents folder returned by Environment;
            // an absolute filename replaces that folder under Path.Combine.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), filename);
        }
    }
}
