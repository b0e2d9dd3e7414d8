/*
 * Looks up product metadata on an HTTP distribution server and turns blob references into download
 * commands. GetProductRefAsync fetches a product ref by code plus an optional version or channel
 * under a retry policy, and GetProductAsync then loads the full product relative to that ref.
 * Every deserialized ref and product gets its SourceUri stamped, so later relative lookups (the
 * product, then each blob) resolve against the address it came from.
 * CreateBlobDownloadCommandsAsync groups blob-referencing commands by hash, points them all at one
 * cache file and emits a download only where the cached copy is missing or stale.
 */
using SolvaRio.Extensions;
using SolvaRio.Installer.Commands;
using SolvaRio.Installer.Json;
using SolvaRio.Installer.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace SolvaRio.Installer;

public class CloudBlobSource : IBlobSource
{
    private readonly IServiceProvider _serviceProvider;
    private readonly CloudHttpClient _httpClient;
    private readonly CloudBlobSourceOptions _options;
    private readonly DownloadPolicyOptions _policyOptions;
    private readonly ILogger<CloudBlobSource> _logger;

    public CloudBlobSource(IServiceProvider serviceProvider
        , CloudHttpClient httpClient
        , IOptions<CloudBlobSourceOptions> options
        , DownloadPolicyOptions policyOptions
        , ILogger<CloudBlobSource> logger)
    {
        _serviceProvider = serviceProvider;
        _httpClient = httpClient;
        _options = options.Value;
        _policyOptions = policyOptions;
        _logger = logger;
    }

    public ICommand CreateBlobDownloadCommand(Product product, string blobKey, Blob blob, string targetPath)
    {
        var targetFile = new FileInfo(targetPath);

        if (targetFile.Exists)
        {
            // A cached file is reused only when both its length and its SHA1 string equal the
            // blob's; the string comparison is ordinal, so casing must match too. Otherwise the
            // file is deleted before a new download is queued.
            if (targetFile.Length == blob.Length && FileInfoExt.GetSHA1String(targetFile) == blob.Hash)
                return null;
            else
                targetFile.Delete();
        }

        // Resolution follows relative-URI rules: with a product source of
        // ".../app/1.2/product.json" and key "abc", the result is ".../app/1.2/abc".
        var uri = new Uri(((ISourceInfo)product).SourceUri, blobKey ?? "");
        return _serviceProvider.CreateInstance<BlobDownloadCommand>().Init(uri, targetPath);
    }

    public Task<List<ICommand>> CreateBlobDownloadCommandsAsync(Product product, IEnumerable<ICommand> commands, CancellationToken ct)
    {
        List<ICommand> blobDownloadCommands = new();

        // Grouping by hash means several commands that reference the same blob share one download
        // and one cache file.
        foreach (IGrouping<string, IBlobReference> g in commands.OfType<IBlobReference>().GroupBy(a => a.Hash).ToList())
        {
            Blob blob = product.Blobs[g.Key];
            string targetBlobPath = Path.Combine(product.CachePath, g.Key);

            // Paths are assigned even when no download is needed, so every reference points at the
            // cache file whether it was already present or not.
            foreach (IBlobReference item in g)
                item.BlobPath = targetBlobPath;

            blobDownloadCommands.Add(CreateBlobDownloadCommand(product, g.Key, blob, targetBlobPath));
        }

        // Null entries stand for blobs already valid in the cache and are dropped; the work is
        // synchronous, so the task is already complete.
        return Task.FromResult(blobDownloadCommands.Where(a => a != null).ToList());
    }

    public async Task<ProductRef> GetProductRefAsync(string productCode, string productVersion, string channel, CancellationToken ct)
    {
        // "primary" in any casing, or an empty string, means the default channel and is treated as
        // no channel.
        channel = channel?.ToLower() == "primary" || channel == string.Empty ? null : channel;
        if (productVersion != null && channel != null)
            throw new InstallerException("Either product version or channel must be specified");

        string productVersionWithPrefix = productVersion == null ? "" : productVersion + ".";
        string channelWithPrefix = channel == null ? "" : channel + ".";
        Uri baseUri = new(_options.Uri);
        // For code "abc": channel "beta" gives "abc/product.beta.json", version "1.2" gives
        // "abc/product.1.2.json", neither gives "abc/product.json". The tick query gives each
        // request a distinct URL.
        Uri uri = new(baseUri, $"{productCode}/product.{channelWithPrefix}{productVersionWithPrefix}json?t={DateTime.Now.Ticks}");

        try
        {
            ProductRef product_ref = null;

            // product_ref is set only after a successful read, so if the policy returns after a
            // failing status without throwing, the method returns null.
            await _policyOptions.Policy.ExecuteAsync(async ct =>
            {
                using var response = await _httpClient.Client.GetAsync(uri, ct);

                // Only the status code is handed back to the policy, so it can judge whether to
                // retry; the real response is disposed by the using.
                if (!response.IsSuccessStatusCode)
                    return new HttpResponseMessage(response.StatusCode);

                using var s = await response.Content.ReadAsStreamAsync(ct);

                var pr = await JsonSerializer.DeserializeAsync<ProductRef>(s, cancellationToken: ct);

                ((ISourceInfo)pr).SourceUri = uri;

                product_ref = pr;

                return new HttpResponseMessage(HttpStatusCode.OK);
            }, ct);

            return product_ref;
        }
        catch (Exception ex) when ((ex.InnerException as SocketException)?.SocketErrorCode == SocketError.HostNotFound)
        {
            throw new Exception("Installer cannot find distribution server. Please check your internet connection");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Error while downloading product ref. {uri}");
            throw;
        }
    }

    public async Task<Product> GetProductAsync(ProductRef productRef, CancellationToken ct)
    {
        // With a ref from ".../abc/product.json?t=1" and Version "1.2", this resolves to
        // ".../abc/1.2/product.json"; the query is dropped.
        Uri uri = new(((ISourceInfo)productRef).SourceUri, (productRef.Uri ?? productRef.Version + "/product.json"));

        try
        {
            using var response = await _httpClient.Client.GetAsync(uri, ct);

            if (response.IsSuccessStatusCode)
            {
                using var s = await response.Content.ReadAsStreamAsync(ct);
                var p = await JsonProductSerializer.DeserializeAsync(s, ct);
                ((ISourceInfo)p).SourceUri = uri;
                return p;
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
        }
        catch (Exception ex) when ((ex.InnerException as SocketException)?.SocketErrorCode == SocketError.HostNotFound)
        {
            throw new Exception("Installer cannot find distribution server. Please check your internet connection");
        }

        throw new InvalidOperationException();
    }
}
