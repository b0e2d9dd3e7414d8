/*
 * Deletes a directory in the content-delete stage. Init must supply the path before ExecuteAsync,
 * which records it on an optional diagnostics activity. ExecuteAsync then hands the folder to
 * DirectoryExt.DeleteUnattended with the true flag.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaRio.Installer.Commands
{
    public class DirectoryRemoveCommand : ICommand
    {
        private string? _path;
        private readonly InstallerDiagnostics<DirectoryRemoveCommand> _diag;

        public DirectoryRemoveCommand(InstallerDiagnostics<DirectoryRemoveCommand>? diag = null)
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
            DirectoryExt.DeleteUnattended(new DirectoryInfo(_path!), true);
            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return $"Directory Delete {_path}";
        }
    }
}
