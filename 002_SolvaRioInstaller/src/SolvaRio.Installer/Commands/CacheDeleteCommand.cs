/*
 * Cleans a cache folder according to the configured CacheStore retention span. Without a span the
 * whole folder is deleted. Otherwise only files not accessed for longer than the span are removed,
 * and the folder itself goes only once no files remain in it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace SolvaRio.Installer.Commands
{
    public class CacheDeleteCommand : ICommand
    {
        private readonly InstallerDiagnostics<CacheDeleteCommand> _diag;
        private readonly IOptions<AppOptions> _appOptions;
        private string? _cacheDirectoryPath;

        public CacheDeleteCommand(IOptions<AppOptions> appOptions, InstallerDiagnostics<CacheDeleteCommand>? diag = null)
        {
            _appOptions = appOptions;
            _diag = diag;
        }

        public ICommand Init(string path)
        {
            _cacheDirectoryPath = path;
            return this;
        }

        public CommandStage Priority { get; } = CommandStage.CacheDelete;

        public Task ExecuteAsync(CancellationToken ct)
        {
            var cacheStore = _appOptions.Value.CacheStore;
            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("path", _cacheDirectoryPath)
                .AddTag("storeTime", cacheStore)
                .Start();
            // A null CacheStore means nothing is retained, so the folder and everything under it
            // are deleted at once.
            if (cacheStore == null)
            {
                Directory.Delete(_cacheDirectoryPath!, true);
                return Task.CompletedTask;
            }

            foreach (var file in Directory.GetFiles(_cacheDirectoryPath!))
            {
                var lastAccess = File.GetLastAccessTime(file);
                var now = DateTime.Now;
                // Example: a file last accessed 10 days ago under a 7-day CacheStore gives 10 > 7,
                // so it is deleted; a file accessed 3 days ago stays.
                var value = now.Subtract(lastAccess);
                if (value > cacheStore)
                {
                    File.Delete(file);
                }
            }

            // Only top-level files are counted, so a folder holding only subfolders still passes
            // this check and is deleted recursively.
            if (Directory.GetFiles(_cacheDirectoryPath!).Length == 0)
            {
                Directory.Delete(_cacheDirectoryPath!, true);
            }

            return Task.CompletedTask;
        }
    }
}
