namespace SolvaRio.Installer.Commands
{
    /// <summary>
    /// A long running command that reports its progress
    /// </summary>
    public interface IProgressViewer
    {
        long Completed { get; }

        /// <summary>
        /// Null when the total is unknown. It uses the same unit as Completed.
        /// </summary>
        long? Total { get; }
    }
}
