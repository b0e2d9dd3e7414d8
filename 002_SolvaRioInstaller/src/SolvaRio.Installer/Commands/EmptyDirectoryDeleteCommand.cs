/*
 * Removes a directory only when it exists and holds nothing, leaving in place any folder that
 * still contains files or subfolders.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaRio.Installer.Commands
{
    public class EmptyDirectoryDeleteCommand : ICommand
    {
        private string? _path;
        private readonly InstallerDiagnostics<EmptyDirectoryDeleteCommand> _diag;

        public EmptyDirectoryDeleteCommand(InstallerDiagnostics<EmptyDirectoryDeleteCommand>? diag = null)
        {
            _diag = diag;
        }

        public ICommand Init(string path)
        {
            _path = path;
            return this;
        }

        public CommandStage Priority { get; } = CommandStage.ContentDelete;

        public Task ExecuteAsync(CancellationToken ct)
        {
            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("path", _path)
                .Start();
            var di = new DirectoryInfo(_path!);
            // EnumerateFileSystemInfos yields both files and subfolders, and Any stops at the
            // first one. A missing folder is skipped rather than raising an error.
            if (di.Exists && !di.EnumerateFileSystemInfos().Any())
            {
                // A non-recursive Delete; the emptiness check just above is what lets it succeed.
                di.Delete();
            }

            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return $"EmptyDirectory Delete {_path}";
        }
    }
}
