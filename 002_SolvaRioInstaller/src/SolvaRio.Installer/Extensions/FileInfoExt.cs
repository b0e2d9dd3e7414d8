/*
 * Computes a file's SHA-1 digest as raw bytes or as an uppercase hex string with BitConverter's
 * dashes removed, and declares a message-only exception type.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace SolvaRio.Installer
{
    public static class FileInfoExt
    {
        public static string GetSHA1String(this FileInfo self)
            => BitConverter.ToString(self.GetSHA1()).Replace("-", "");

        public static byte[] GetSHA1(this FileInfo self)
        {
            using var checksumer = SHA1.Create();
            // FileShare.ReadWrite lets hashing proceed while another process holds the file open
            // for writing.
            using var stream = self.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return checksumer.ComputeHash(stream);
        }
    }
    public class FileUsageFinderException : Exception
    {
        public FileUsageFinderException(string message) : base(message) {}
    }
}
