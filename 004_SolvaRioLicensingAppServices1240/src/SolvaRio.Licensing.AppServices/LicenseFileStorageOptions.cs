/*
 * Options for the file storage: whether to write plain JSON or the marked encoded form, and where
 * the legacy file and the app-keyed file are stored.
 */
namespace SolvaRio.Licensing.AppServices
{
    using System;
    using System.IO;

    public class LicenseFileStorageOptions
    {
        public bool ClearText { get; set; }

        /// <summary>
        /// Both defaults are under the common application data folder.
        /// </summary>
        public string StoragePath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"DalviVia.net", @"lstorage.dat");

        public string StoragePathV2 { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"DalviVia.net", @"lstorage2.dat");
    }
}
