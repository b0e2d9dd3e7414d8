/*
 * Deletes one file and then passes its folder and a stop directory to DirectoryExt.DeleteEmptyTo.
 * Init takes the stop directory and the file path, and FileInfo exposes the target file to other
 * code.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaRio.Installer.Commands
{
    public class FileDeleteCommand : ICommand, IFileReference
    {
        private string? _dirPath;
        private string? _filePath;
        private readonly InstallerDiagnostics<FileDeleteCommand> _diag;

        public FileDeleteCommand(InstallerDiagnostics<FileDeleteCommand>? diag = null)
        {
            _diag = diag;
        }

        public ICommand Init(string dirPath, string filePath)
        {
            _dirPath = dirPath;
            _filePath = filePath;
            return this;
        }

        public CommandStage Priority { get; } = CommandStage.ContentDelete;

        public async Task ExecuteAsync(CancellationToken ct)
        {
            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("path", _filePath)
                .Start();
            var fi = new FileInfo(_filePath!);
            if (fi.Exists)
            {
                // An access error gets one retry after five seconds. A second failure propagates,
                // and the folder cleanup below is then skipped.
                try
                {
                    fi.Delete();
                }
                catch (UnauthorizedAccessException)
                {
                    await Task.Delay(5000);
                    fi.Delete();
                }
            }

            // This step also runs when the file was already missing, so the folder pass happens
            // even if nothing was deleted.
            DirectoryExt.DeleteEmptyTo(fi.Directory, _dirPath!);
        }

        public override string ToString()
        {
            return $"File Delete {_filePath}";
        }

        FileInfo IFileReference.FileInfo => new(_filePath!);
    }
}
