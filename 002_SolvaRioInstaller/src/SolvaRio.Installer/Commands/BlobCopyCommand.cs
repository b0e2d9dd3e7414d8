/*
 * Copies one file to a target path as an installer command. Init stores both paths and returns the
 * same instance, so it must run before ExecuteAsync. ExecuteAsync then creates the target's parent
 * folder, opens an optional diagnostics activity tagged with both paths, and copies the file,
 * overwriting any existing target.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaRio.Installer.Commands
{
    public class BlobCopyCommand : ICommand
    {
        private string _sourcePath;
        private string _targetPath;
        private readonly InstallerDiagnostics<BlobCopyCommand> _diag;

        public BlobCopyCommand(InstallerDiagnostics<BlobCopyCommand>? diag = null)
        {
            _diag = diag;
        }

        public ICommand Init(string sourcePath, string targetPath)
        {
            _sourcePath = sourcePath;
            _targetPath = targetPath;
            return this;
        }

        public CommandStage Priority { get; } = CommandStage.Unknown;

        public Task ExecuteAsync(CancellationToken ct)
        {
            // The parent folder is created first so File.Copy can write into a folder that does
            // not exist yet; the null-forgiving operator assumes the target path has a directory
            // part.
            DirectoryExt.CreateUnattended(new DirectoryInfo(Path.GetDirectoryName(_targetPath)!));
            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("sourcePath", _sourcePath)
                .AddTag("targetPath", _targetPath)
                .Start();
            // The true flag replaces an existing target file instead of throwing.
            File.Copy(_sourcePath, _targetPath, true);
            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return $"Blob copy {_sourcePath} to {_targetPath}";
        }
    }
}
