using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SolvaRio.Diagnostics;

namespace SolvaRio.Installer.Commands
{
    /// <summary>
    /// Deletes a shell link (.lnk) at the path the derived command gives, and its sub directory when it is left empty
    /// </summary>
    public abstract class LinkDeleteBaseCommand : ICommand
    {
        private readonly DiagnosticsBase? _diag;

        protected LinkDeleteBaseCommand(DiagnosticsBase? diag)
        {
            _diag = diag;
        }

        public virtual CommandStage Priority { get; } = CommandStage.Configuring;

        public string? Caption { get; set; }
        public string? BackupCaption { get; set; }
        public string? LinkSubDirectory { get; set; }

        public string? LinkPath { get; private set; }

        /// <summary>
        /// The special folder the links are in
        /// </summary>
        protected abstract Environment.SpecialFolder Folder { get; }

        protected abstract string GetLinkPath();

        public Task ExecuteAsync(CancellationToken ct)
        {
            LinkPath = GetLinkPath();

            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("linkPath", LinkPath)
                .Start();

            var link = new FileInfo(LinkPath);
            // A missing link is not an error, so the command can run again safely.
            if (link.Exists)
            {
                link.Delete();
            }

            // Empty directories are cleaned up only when links go into a sub directory; the
            // special folder is passed as the upper bound.
            if (!string.IsNullOrEmpty(LinkSubDirectory) && link.Directory != null)
            {
                DirectoryExt.DeleteEmptyTo(link.Directory, Environment.GetFolderPath(Folder));
            }

            return Task.CompletedTask;
        }
    }
}
