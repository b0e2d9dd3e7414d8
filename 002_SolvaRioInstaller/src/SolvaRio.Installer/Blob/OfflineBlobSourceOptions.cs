/*
 * Holds the offline blob directory, which defaults to a blobs folder under the application base
 * directory; SectionName names its configuration section.
 */
using System;
using System.IO;

namespace SolvaRio.Installer
{
    public class OfflineBlobSourceOptions
    {
        public const string SectionName = "OfflineSource";

        public OfflineBlobSourceOptions()
        {
            BlobPath = Path.Combine(AppContext.BaseDirectory, "blobs");
        }

        public string BlobPath { get; set; }
    }
}
