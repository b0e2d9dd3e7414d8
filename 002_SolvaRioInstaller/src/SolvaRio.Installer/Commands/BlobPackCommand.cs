/*
 * Packs one source file into a zip archive named after the file's hash inside an output folder. It
 * then writes the archive's length and SHA-1 onto the Blob given to Init. The Blob is changed in
 * place, so callers read the new Length and Hash after ExecuteAsync; Init must run first.
 */
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using SolvaRio.Installer.Model;
using static SolvaRio.Installer.ProductComposer;

namespace SolvaRio.Installer.Commands
{
    public class BlobPackCommand : ICommand
    {
        private Blob? _blob;
        private SourceFile? _file;
        private string? _outputPath;
        private readonly InstallerDiagnostics<BlobPackCommand> _diag;

        public BlobPackCommand(InstallerDiagnostics<BlobPackCommand>? diag = null)
        {
            _diag = diag;
        }

        public ICommand Init(Blob blob, SourceFile file, string outputPath)
        {
            _blob = blob;
            _file = file;
            _outputPath = outputPath;
            return this;
        }

        public CommandStage Priority { get; } = CommandStage.Unknown;

        public Task ExecuteAsync(CancellationToken ct)
        {
            DirectoryExt.CreateUnattended(new DirectoryInfo(_outputPath!));
            // Example: output folder C:\out and file hash abc give the archive C:\out\abc, and its
            // single entry is also named abc, so a lookup by hash finds it.
            var path = Path.Combine(_outputPath!, _file!.Hash);
            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("sourcePath", _file!.SourcePath)
                .AddTag("targetPath", path)
                .Start();
            // The archive and stream close at the end of this block, before measuring, so the
            // length and SHA-1 describe the finished zip rather than a partly written one.
            using (var streamZip = new FileStream(path, FileMode.Create))
            {
                using var archive = new ZipArchive(streamZip, ZipArchiveMode.Create, true);
                archive.CreateEntryFromFile(_file.SourcePath, _file.Hash);
            }

            var fi = new FileInfo(path);
            _blob!.Length = fi.Length;
            _blob.Hash = fi.GetSHA1String();
            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return $"Blob pack {_file!.SourcePath}";
        }
    }
}
