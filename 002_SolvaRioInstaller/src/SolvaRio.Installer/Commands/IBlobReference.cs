namespace SolvaRio.Installer.Commands
{
    /// <summary>
    /// A command that reads a blob; the blob source sets where the blob is
    /// </summary>
    public interface IBlobReference
    {
        /// <summary>
        /// Hash names the blob file. BlobPath stays null until a source finds that file.
        /// </summary>
        string Hash { get; }

        string? BlobPath { get; set; }
    }
}
