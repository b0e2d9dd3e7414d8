/*
 * Stores license entries as JSON in two files and, as a hosted service, watches the second file
 * for changes made elsewhere. Reads merge the app-keyed second file with the legacy first file,
 * adding only legacy entries not already present in the second. Each write rebuilds both files
 * from one list. A file holds either plain JSON or an 'X' marker byte followed by XOR-encoded
 * JSON. Mutating methods read, change and rewrite the whole list while holding a named mutex, and
 * a one-second loop compares a SHA-256 hash of the second file to run the registered callbacks on
 * the thread pool.
 */
namespace SolvaRio.Licensing.AppServices
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Linq;
    using SolvaRio.Licensing.Parser;
    using SolvaRio.Extensions;
    using System.Text.Json;
    using SolvaRio.Licensing;
    using System.IO;
    using System.Security.Cryptography;
    using System.Runtime.InteropServices;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Options;

    [SolvaRio.Extensions.ServiceRegisterAsAttribute(typeof(ILicenseStorage))]
    [SolvaRio.Extensions.ServiceRegisterAs(typeof(IHostedService))]
    public class LicenseFileStorage : BackgroundService, ILicenseStorage
    {
        private readonly LicenseFileStorageOptions _options;
        /// <summary>
        /// Named after the class type name, so every instance of this class, in any process, shares
        /// one mutex; it guards each read-modify-write of the files and the callback list.
        /// </summary>
        private readonly Mutex _mutex;
        private readonly ILogger<LicenseFileStorage> _logger;
        private readonly IKeyStore _keyStore;
        private readonly List<UpdateEventHandler> _updateEvents = new List<UpdateEventHandler>();
        /// <summary>
        /// SHA-256 of the second file as last written or seen; empty when the file did not exist.
        /// </summary>
        private ReadOnlyMemory<byte> _fileHash;

        public LicenseFileStorage(ILogger<LicenseFileStorage> logger, IOptions<LicenseFileStorageOptions> options, IKeyStore keyStore)
        {
            options = options ?? throw new ArgumentNullException(nameof(options));
            _options = options.Value;
            _mutex = new Mutex(false, GetType().Name);
            _logger = logger;
            _keyStore = keyStore;
            // Seeding the hash at construction means the first poll reports a change only if the
            // file changed after this point.
            _fileHash = GetFileHash();
        }

        public override void Dispose()
        {
            _mutex.Dispose();
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // On cancellation Task.Delay throws, which ends the loop; otherwise a check runs about
            // once per second.
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(1000, stoppingToken);
                CheckIsUpdated();
            }
        }

        public IReadOnlyList<ILicenseStorageBriefItem> GetAll()
        {
            var items = ReadStorage();

            // Yields one brief per serial number: the entry with the latest non-null RenewedUtc
            // for that serial. For example, serial s1 renewed at 10:00 for app1 and at 11:00 for
            // app2 yields only the 11:00 entry. If no entry for a serial has a timestamp, Max
            // gives null, and the first entry with a null RenewedUtc matches because null equals
            // null.
            return items.GroupBy(a => a.SerialNumber, (a, e) => (a, e.Where(a => a.RenewedUtc.HasValue).Max(a => a.RenewedUtc))).Select(a => items.FirstOrDefault(b => b.SerialNumber == a.a && b.RenewedUtc == a.Item2))
                .Select(a => new LicenseStorageBriefItem { SerialNumber = a.SerialNumber, RenewedUtc = a.RenewedUtc, ExpirationDate = a.Container?.ExpirationDate, LicenseModel = a.Container?.LicenseModel }).ToList();
        }

        public IReadOnlyList<string> GetApps()
        {
            // Legacy-only entries carry a null App, so null can appear in this list.
            return ReadStorage().Select(a => a.App).Distinct().ToList();
        }

        public IReadOnlyList<ILicenseStorageItem> GetAll(string app)
        {
            // Entries with a null App, which come only from the legacy file, match every app name.
            return ReadStorage().Where(a => a.App == null || a.App == app).ToList();
        }

        public IReadOnlyList<ILicenseStorageItem> GetAllOnline()
        {
            // Entries with no container are kept. Others are parsed with the key store and kept
            // when they are flagged Online and either have a token expiration or have no products;
            // this includes the case where parsing yields no key.
            return ReadStorage().Where(a =>
            {
                if (a.Container == null)
                {
                    return true;
                }

                var (key, flags) = KeyParser.Parse(a.Container.Data, _keyStore);
                return flags.HasFlag(LicenseFlags.Online) && ((key?.TokenExpirationUtcTime.HasValue == true) || key?.Products == null);
            }).ToList();
        }

        public ILicenseStorageItem Add(string app, Guid serialNumber, LicenseContainer container, Client.LicenseClientOptions clientOptions)
        {
            using (_mutex.WaitOneHandle())
            {
                var items = ReadStorage();

                // A duplicate (app, serial) pair returns null without writing. A new entry is
                // stamped with the current UTC time and both files are rewritten.
                if (items.Any(a => a.App == app && a.SerialNumber == serialNumber))
                {
                    return null;
                }

                var node = new StorageItem
                {
                    App = app,
                    SerialNumber = serialNumber,
                    Container = container,
                    RenewOptions = clientOptions,
                    RenewedUtc = DateTime.UtcNow,
                };
                items.Add(node);
                WriteStorage(items);
                return node;
            }
        }

        public ILicenseStorageItem Update(string app, Guid serialNumber, LicenseContainer container)
        {
            container = container ?? throw new ArgumentNullException(nameof(container));
            using (_mutex.WaitOneHandle())
            {
                var items = ReadStorage();

                // The match is on app and serial, so a legacy entry with a null App is found only
                // when app is null; no match returns null without writing.
                var node = items.FirstOrDefault(a => a.App == app && a.SerialNumber == serialNumber);
                if (node == null)
                {
                    return null;
                }

                node.Container = container;
                node.RenewedUtc = DateTime.UtcNow;
                WriteStorage(items);

                return node;
            }
        }

        public void Remove(string app, Guid serialNumber)
        {
            using (_mutex.WaitOneHandle())
            {
                var items = ReadStorage();
                // Every matching entry is removed, and both files are rewritten even when nothing
                // matched.
                items.RemoveAll(a => a.App == app && a.SerialNumber == serialNumber);
                WriteStorage(items);
            }
        }

        public IDisposable RegisterOnUpdate(Action<ILicenseStorage> action)
        {
            action = action ?? throw new ArgumentNullException(nameof(action));

            // The returned handler removes itself from the list on Dispose, taking the same mutex.
            var item = new UpdateEventHandler(this, action);

            using (_mutex.WaitOneHandle())
            {
                _updateEvents.Add(item);
                return item;
            }
        }

        private List<StorageItem> ReadStorage()
        {
            var itemsOld = ReadStorageV1();
            var items = ReadStorageV2();

            // A legacy entry is skipped when a second-file entry has the same serial, the same
            // RenewedUtc and container data that is either null in both or byte-equal. Legacy
            // entries that remain are added with App null, since the legacy shape has no App
            // property.
            items.AddRange(itemsOld.Where(a => !items.Any(b => a.SerialNumber == b.SerialNumber && ((a.Container?.Data == null && b.Container?.Data == null) || (a.Container?.Data != null && b.Container?.Data != null && a.Container.Data.SequenceEqual(b.Container.Data))) && a.RenewedUtc == b.RenewedUtc)));

            return items;
        }

        private List<StorageItem> ReadStorageV1()
        {
            // A missing or empty file yields an empty list. A leading 'X' marks the rest as
            // encoded, and JSON that fails to parse also yields an empty list instead of throwing.
            if (!File.Exists(_options.StoragePath))
            {
                return new List<StorageItem>();
            }

            var rawText = File.ReadAllBytes(_options.StoragePath);
            if (rawText.Length == 0)
            {
                return new List<StorageItem>();
            }

            if (rawText[0] == 'X')
            {
                rawText = Decode(rawText.AsSpan().Slice(1));
            }

            try
            {
                return JsonSerializer.Deserialize<List<StorageItem>>(rawText);
            }
            catch
            {
                return new List<StorageItem>();
            }
        }

        private List<StorageItem> ReadStorageV2()
        {
            // Same rules as the legacy reader, applied to the second path.
            if (!File.Exists(_options.StoragePathV2))
            {
                return new List<StorageItem>();
            }

            var rawText = File.ReadAllBytes(_options.StoragePathV2);
            if (rawText.Length == 0)
            {
                return new List<StorageItem>();
            }

            if (rawText[0] == 'X')
            {
                rawText = Decode(rawText.AsSpan().Slice(1));
            }

            try
            {
                return JsonSerializer.Deserialize<List<StorageItem>>(rawText);
            }
            catch
            {
                return new List<StorageItem>();
            }
        }

        private void WriteStorage(List<StorageItem> items)
        {
            // The legacy list keeps one entry per serial among app-bound entries plus every
            // app-less entry. For example, A(app1, s1), B(app2, s1) and C(no app, s2) write A and
            // C to the legacy file and A and B to the second file. On the next read, the legacy
            // copy of A matches A in the second file and is dropped, and C returns with App null.
            var itemsOld = items.Where(a => a.App != null).GroupBy(a => a.SerialNumber, (a, e) => e.First()).Concat(items.Where(a => a.App == null)).Select(a => new StorageItemObsolete
            {
                SerialNumber = a.SerialNumber,
                Container = a.Container,
                RenewOptions = a.RenewOptions,
                RenewedUtc = a.RenewedUtc
            }).ToList();
            WriteStorageV1(itemsOld);
            // Only app-bound entries go to the second file, so app-less entries live only in the
            // legacy file.
            WriteStorageV2(items.Where(a => a.App != null).ToList());
        }

        private void WriteStorageV1(List<StorageItemObsolete> items)
        {
            // ClearText writes indented, readable JSON; null properties are omitted in both modes.
            JsonSerializerOptions serializerOptions = new JsonSerializerOptions
            {
                WriteIndented = _options.ClearText,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            };
            var binContent = JsonSerializer.SerializeToUtf8Bytes(items, serializerOptions);
            var storageFileInfo = new FileInfo(_options.StoragePath);

            if (!storageFileInfo.Directory.Exists)
            {
                // Creates the storage directory on the first write.
                storageFileInfo.Directory.Create();
            }

            var fileBytes = binContent;

            if (!_options.ClearText)
            {
                // The layout is one 'X' byte followed by encoded bytes of the same length as the
                // JSON. Plain JSON for a list starts with '[', so a reader can tell the two forms
                // apart.
                fileBytes = GC.AllocateUninitializedArray<byte>(binContent.Length + 1);
                fileBytes[0] = (byte)'X';
                Encode(binContent).CopyTo(fileBytes.AsSpan().Slice(1));
            }

            File.WriteAllBytes(storageFileInfo.FullName, fileBytes);
        }

        private void WriteStorageV2(List<StorageItem> items)
        {
            JsonSerializerOptions serializerOptions = new JsonSerializerOptions
            {
                WriteIndented = _options.ClearText,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            };
            var binContent = JsonSerializer.SerializeToUtf8Bytes(items, serializerOptions);
            var storageFileInfo = new FileInfo(_options.StoragePathV2);

            if (!storageFileInfo.Directory.Exists)
            {
                storageFileInfo.Directory.Create();
            }

            var fileBytes = binContent;

            if (!_options.ClearText)
            {
                fileBytes = GC.AllocateUninitializedArray<byte>(binContent.Length + 1);
                fileBytes[0] = (byte)'X';
                Encode(binContent).CopyTo(fileBytes.AsSpan().Slice(1));
            }

            File.WriteAllBytes(storageFileInfo.FullName, fileBytes);
            using var ms = new MemoryStream(fileBytes);
            // Hashing the exact bytes just written makes the poller treat this process's own write
            // as unchanged, so callbacks fire only for changes made by others.
            _fileHash = GetHash(ms);
        }

        private byte[] Decode(Span<byte> data)
        {
            var output = new byte[data.Length];
            var asset = AssetManager.GetAsset(typeof(string).Name, "asset");

            for (var c = 0; c < data.Length; ++c)
            {
                // Each byte is XORed with the asset byte at its index modulo the asset length. XOR
                // undoes itself, so this and Encode are the same operation and a round trip
                // returns the input.
                output[c] = (byte)(data[c] ^ asset[c % asset.Length]);
            }

            return output;
        }

        private byte[] Encode(Span<byte> data)
        {
            var output = new byte[data.Length];
            var asset = AssetManager.GetAsset(typeof(string).Name, "asset");
            for (var c = 0; c < data.Length; ++c)
            {
                output[c] = (byte)(data[c] ^ asset[c % asset.Length]);
            }

            return output;
        }

        private void CheckIsUpdated()
        {
            using (_mutex.WaitOneHandle())
            {
                var newHash = GetFileHash();

                // Holding the mutex here means a writer in another process that uses the same
                // mutex has finished before the file is hashed.
                if (!newHash.Span.SequenceEqual(_fileHash.Span))
                {
                    _fileHash = newHash;
                    FireOnUpdateEvent();
                }
            }
        }

        private void FireOnUpdateEvent()
        {
            // Each handler is started without waiting, so a slow handler does not delay the others
            // or the polling loop.
            foreach (var item in _updateEvents.EmptyIfNull())
            {
                item.FireEvent();
            }
        }

        private ReadOnlyMemory<byte> GetHash(Stream stream)
        {
            if (stream == null)
            {
                // A null stream gives an empty hash, the same as a missing file.
                return default;
            }

            using var sha256 = SHA256.Create();
            return sha256.ComputeHash(stream);
        }

        private ReadOnlyMemory<byte> GetFileHash()
        {
            // A missing file gives an empty hash, and two empty hashes compare equal, so nothing
            // fires while the file stays absent. Its creation or deletion does count as a change.
            if (!File.Exists(_options.StoragePathV2))
            {
                return default;
            }

            using FileStream stream = new FileStream(_options.StoragePathV2, FileMode.Open, FileAccess.Read, FileShare.Read);
            return GetHash(stream);
        }

        private class UpdateEventHandler : IDisposable
        {
            private readonly LicenseFileStorage _owner;
            private readonly Action<ILicenseStorage> _action;

            public UpdateEventHandler(LicenseFileStorage owner, Action<ILicenseStorage> action)
            {
                _owner = owner;
                _action = action;
            }

            public void Dispose()
            {
                using (_owner._mutex.WaitOneHandle())
                {
                    _owner._updateEvents.Remove(this);
                }
            }

            public void FireEvent()
            {
                // Runs the callback on the thread pool. A faulted run logs only its first inner
                // exception.
                Task.Run(() => _action(_owner)).ContinueWith(t =>
                {
                    _owner._logger.LogError(t.Exception.InnerExceptions[0], "Unhandled exception in FireEvent");
                }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Shape of the second file and of entries returned to callers; a null App marks an entry
        /// read from the legacy file.
        /// </summary>
        private class StorageItem : ILicenseStorageItem
        {
            public string App { get; set; }

            public Guid SerialNumber { get; set; }

            public LicenseContainer Container { get; set; }

            public Client.LicenseClientOptions RenewOptions { get; set; }

            public DateTime? RenewedUtc { get; set; }

            public StorageItem() { }
        }

        /// <summary>
        /// Shape written to the legacy file, which has no App field.
        /// </summary>
        private class StorageItemObsolete
        {
            public Guid SerialNumber { get; set; }

            public LicenseContainer Container { get; set; }

            public Client.LicenseClientOptions RenewOptions { get; set; }

            public DateTime? RenewedUtc { get; set; }

            public StorageItemObsolete() { }
        }
    }
}
