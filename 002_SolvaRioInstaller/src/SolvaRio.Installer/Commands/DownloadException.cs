/*
 * Exception carrying a message and an optional inner exception as cause.
 */
using System;

namespace SolvaRio.Installer
{
    public class DownloadException : Exception
    {
        public DownloadException(string message, Exception? innerException)
            : base(message, innerException)
        {
        }
    }
}
