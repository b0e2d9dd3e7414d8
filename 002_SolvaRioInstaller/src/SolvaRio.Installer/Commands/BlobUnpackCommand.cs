/*
 * Extracts one file from a zip blob to its install location. Init sets the model file and target
 * path, and BlobPath must be set separately before ExecuteAsync. The zip entry is looked up by the
 * file's hash. Hash and FileInfo let other code pair this command with its blob and its target
 * file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaRio.Installer.Commands
{
    public class BlobUnpackCommand : ICommand, IBlobReference, IFileReference
    {
        private readonly InstallerDiagnostics<BlobUnpackCommand> _diag;
        private string? _targetPath;

        public BlobUnpackCommand(InstallerDiagnostics<BlobUnpackCommand>? diag = null)
        {
            _diag = diag;
        }

        public ICommand Init(Model.File file, string targetPath)
        {
            File = file;
            _targetPath = targetPath;
            return this;
        }

        public Model.File File { get; private set; } = default!;
        public string Hash => File.Hash;
        public string? BlobPath { get; set; }

        public CommandStage Priority { get; } = CommandStage.ContentAdd;

        public async Task ExecuteAsync(CancellationToken ct)
        {
            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("blobPath", BlobPath)
                .AddTag("targetPath", _targetPath)
                .Start();
            var fi = new FileInfo(_targetPath!);
            // The target's folder is created first so ExtractToFile can write into it.
            DirectoryExt.CreateUnattended(fi.Directory);
            try
            {
                ExecuteInternal();
            }
            catch (UnauthorizedAccessException)
            {
                await Task.Delay(5000);
                ExecuteInternal();
            }
        }

        public void ExecuteInternal()
        {
            using var streamZip = new FileStream(BlobPath!, FileMode.Open);
            using var archive = new ZipArchive(streamZip, ZipArchiveMode.Read, true);
            // The true flag overwrites an existing target. If no entry carries the hash, the
            // null-forgiving access throws a NullReferenceException.
            archive.GetEntry(File.Hash)!.ExtractToFile(_targetPath!, true);
        }

        public override string ToString()
        {
            return $"Blob Unpack {_targetPath}";
        }

        FileInfo IFileReference.FileInfo => new FileInfo(_targetPath!);
    }
}
