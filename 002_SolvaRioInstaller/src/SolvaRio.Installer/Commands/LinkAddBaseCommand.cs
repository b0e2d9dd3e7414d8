/*
 * Base command that writes a shell link whose target, arguments, description, working directory
 * and icon come from its properties. A derived class chooses the link path and can mark the run as
 * skipped, in which case nothing is written.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SolvaRio.Diagnostics;

namespace SolvaRio.Installer.Commands
{
    /// <summary>
    /// Creates a shell link (.lnk) to <see cref="ExePath"/> at the path the derived command gives
    /// </summary>
    public abstract class LinkAddBaseCommand : ICommand
    {
        private readonly DiagnosticsBase? _diag;

        protected LinkAddBaseCommand(DiagnosticsBase? diag)
        {
            _diag = diag;
        }

        public virtual CommandStage Priority { get; } = CommandStage.Configuring;

        public string? Caption { get; set; }
        public string? BackupCaption { get; set; }
        public string? LinkSubDirectory { get; set; }
        public string? Description { get; set; }
        public string? WorkingDirectory { get; set; }
        public string? Arguments { get; set; }
        public bool ForceCreate { get; set; }
        public string ExePath { get; set; } = default!;

        public string? LinkPath { get; private set; }

        /// <summary>
        /// Set by <see cref="GetLinkPath"/> when the link already exists and targets <see cref="ExePath"/>
        /// </summary>
        protected bool Skipping { get; set; }

        protected abstract string GetLinkPath();

        public Task ExecuteAsync(CancellationToken ct)
        {
            // Reset before GetLinkPath so that a skip decided in an earlier run does not carry
            // over.
            Skipping = false;
            LinkPath = GetLinkPath();

            // The tags are taken after GetLinkPath, so they show the final path and the skip
            // decision.
            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("linkPath", LinkPath)
                .AddTag("exePath", ExePath)
                .AddTag("skipping", Skipping)
                .Start();

            if (Skipping)
            {
                return Task.CompletedTask;
            }

            // The link object is filled through IShellLink and written to LinkPath through
            // IPersistFile.
            IShellLink link = new ShellLink();
            link.SetPath(ExePath);
            link.SetArguments(Arguments ?? string.Empty);
            link.SetDescription(Description ?? string.Empty);
            // An empty working directory falls back to the target's folder: C:\App\app.exe gives
            // C:\App.
            link.SetWorkingDirectory(string.IsNullOrEmpty(WorkingDirectory) ? Path.GetDirectoryName(ExePath)! : WorkingDirectory);
            // The link shows the first icon of the target file.
            link.SetIconLocation(ExePath, 0);
            ((IPersistFile)link).Save(LinkPath, true);

            return Task.CompletedTask;
        }
    }
}
