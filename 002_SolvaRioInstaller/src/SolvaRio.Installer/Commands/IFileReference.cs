using System.IO;

namespace SolvaRio.Installer.Commands
{
    /// <summary>
    /// A command that writes or deletes a file; the installer waits until no process holds the file
    /// </summary>
    public interface IFileReference
    {
        /// <summary>
        /// Path of the file the command writes or deletes.
        /// </summary>
        FileInfo FileInfo { get; }
    }
}
