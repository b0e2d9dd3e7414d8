/*
 * Serves products and blobs from one local directory in place of a remote store. products.json
 * holds the product list, each product is stored as product.{Code}.{Version}.json, and each blob
 * is a file named by its key. Lookups read these files, the Set methods overwrite them, and
 * download planning creates no commands: it only points blob-referencing commands at blob files
 * already on disk. CleanupAsync reads the same files to decide which directory entries to keep.
 */
using SolvaRio.Installer.Commands;
using SolvaRio.Installer.Json;
using SolvaRio.Installer.Model;
using File = System.IO.File;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaRio.Installer
{
    public class OfflineBlobSource : IBlobSource
    {
        readonly OfflineBlobSourceOptions _options;
        readonly string _productsFilePath;

        public OfflineBlobSource(IOptions<OfflineBlobSourceOptions> options)
        {
            _options = options.Value;
            _productsFilePath = Path.Combine(_options.BlobPath, "products.json");
        }

        /// <summary>
        /// Single-blob download commands are not supported offline.
        /// </summary>
        public ICommand CreateBlobDownloadCommand(Product product, string blobKey, Blob blob, string blobPath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The command's Hash is used as the blob key, so a command gets a path only when a file
        /// with that name exists in the blob directory; otherwise its BlobPath is left unchanged.
        /// </summary>
        public Task<List<ICommand>> CreateBlobDownloadCommandsAsync(Product product, IEnumerable<ICommand> commands, CancellationToken ct)
        {
            foreach (var command in commands.OfType<IBlobReference>())
            {
                var blobPath = GetBlobPath(product, command.Hash);
                if (File.Exists(blobPath))
                    command.BlobPath = blobPath;
            }

            // Offline there is nothing to download, so the list is always empty.
            return Task.FromResult(new List<ICommand>());
        }

        public async Task<ProductRef> GetProductRefAsync(string productCode, string productVersion, string channel, CancellationToken ct)
        {
            // "primary" in any letter case counts as no channel: "Primary" passes, while "beta"
            // throws.
            channel = channel?.ToLower() == "primary" ? null : channel;
            if (channel != null)
                throw new InstallerException("Unsupported argument channel in offline mode");

            var products = await GetProductRefsAsync(ct);
            // A null version matches any version, so two versions of one code with no version
            // given make SingleOrDefault throw; no match yields null.
            return products.SingleOrDefault(a => a.Code == productCode && (productVersion == null || a.Version == productVersion));
        }

        public async Task<Product> GetProductAsync(ProductRef productRef, CancellationToken ct)
        {
            var fileInfo = new FileInfo(Path.Combine(_options.BlobPath, $"product.{productRef.Code}.{productRef.Version}.json"));
            using var fs = fileInfo.OpenRead();
            return await JsonProductSerializer.DeserializeAsync(fs, ct);
        }

        public async Task SetProductAsync(Product product, CancellationToken ct)
        {
            var fileInfo = new FileInfo(Path.Combine(_options.BlobPath, $"product.{product.Code}.{product.Version}.json"));
            fileInfo.Directory.CreateUnattended();
            // FileInfo.Create truncates an existing product file before serializing.
            using var fs = fileInfo.Create();
            await JsonProductSerializer.SerializeAsync(fs, product, ct);
        }

        public async Task<List<ProductRef>> GetProductRefsAsync(CancellationToken ct)
        {
            var fileInfo = new FileInfo(_productsFilePath);
            // A missing list file reads as no products rather than an error.
            if (!fileInfo.Exists)
                return new List<ProductRef>();

            using var fs = fileInfo.OpenRead();
            return await JsonSerializer.DeserializeAsync<List<ProductRef>>(fs, cancellationToken: ct);
        }

        public async Task SetProductRefsAsync(List<ProductRef> products, CancellationToken ct)
        {
            var fileInfo = new FileInfo(_productsFilePath);
            fileInfo.Directory.CreateUnattended();
            using var fs = fileInfo.Create();
            await JsonSerializer.SerializeAsync(fs, products, cancellationToken: ct);
        }

        public bool ValidateBlob(Product product, string blobKey, Blob blob)
        {
            var fileInfo = new FileInfo(GetBlobPath(product, blobKey));
            // The && chain reads the hash last, so it is computed only for an existing file of the
            // right length.
            return fileInfo.Exists && fileInfo.Length == blob.Length && fileInfo.GetSHA1String() == blob.Hash;
        }

        public string GetBlobPath(Product product, string blobKey)
        {
            // Only the key decides the path, so products that share a blob key share one file.
            return Path.Combine(_options.BlobPath, blobKey);
        }

        public async Task CleanupAsync(CancellationToken ct)
        {
            // Keep-list of file names: the list file, each product file and every blob key of
            // every listed product.
            var files = new List<string> { "products.json" };
            foreach (var productRef in await GetProductRefsAsync(ct))
            {
                files.Add("product" + "." + productRef.Code + "." + productRef.Version + ".json");
                var product = await GetProductAsync(productRef, ct);
                files.AddRange(product.Blobs.Select(a => a.Key));
            }

            // Only top-level files are checked, and names must match exactly, including case;
            // ToList collects the matches before any file is deleted.
            foreach (var file in new DirectoryInfo(_options.BlobPath).EnumerateFiles().Where(a => !files.Contains(a.Name)).ToList())
            {
                Console.WriteLine("Delete " + file.FullName);
                file.Delete();
            }
        }
    }
}
