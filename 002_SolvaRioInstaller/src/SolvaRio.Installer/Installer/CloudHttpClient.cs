/*
 * Wraps an HttpClient and streams one URI into a file, passing byte progress along with the
 * response's declared length.
 */
using Microsoft.Extensions.Logging;
using System.Text;

namespace SolvaRio.Installer;

public class CloudHttpClient
{
    public CloudHttpClient(HttpClient httpClient)
    {
        Client = httpClient;
    }

    public HttpClient Client { get; }

    public async Task DownloadAsync(Uri uri, FileInfo targetFile, IProgress<(long ReceivedBytes, long? TotalBytes)> progress, ILogger<Commands.BlobDownloadCommand> logger, CancellationToken ct)
    {
        // Reading headers first lets the body stream to disk instead of being buffered whole in
        // memory.
        using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);

        // On a failing status, the status, reason and headers are logged and the reason phrase is
        // thrown, before any target file is created.
        if (!response.IsSuccessStatusCode)
        {
            StringBuilder sb = new();
            sb.AppendLine($"Error while downloading:");
            sb.AppendLine("Response status code: " + response.StatusCode);
            sb.AppendLine("Response message: " + response.ReasonPhrase);
            sb.AppendLine("Response headers:");
            sb.AppendLine(response.Headers.ToString());
            logger.LogError(sb.ToString());
            throw new InvalidOperationException(response.ReasonPhrase);
        }

        // Null when the server sends no Content-Length; that null is passed to progress consumers
        // as an unknown total.
        var totalLength = response.Content.Headers.ContentLength;

        // Create truncates any existing file at the target path.
        using var fs = targetFile.Create();
        using var readStream = await response.Content.ReadAsStreamAsync(ct);

        await readStream.CopyToAsync(fs, 81920, new ProgressWrapper(totalLength, progress), ct);
    }

    /// <summary>
    /// Adapts a plain byte count into the (received, total) pair by attaching the fixed total; a
    /// null consumer turns reports into no-ops.
    /// </summary>
    private class ProgressWrapper : IProgress<long>
    {
        private readonly long? _total;
        private readonly IProgress<(long ReceivedBytes, long? TotalBytes)> _next;

        public ProgressWrapper(long? total, IProgress<(long ReceivedBytes, long? TotalBytes)> next)
        {
            _total = total;
            _next = next;
        }

        public void Report(long value) => _next?.Report((value, _total));
    }
}
