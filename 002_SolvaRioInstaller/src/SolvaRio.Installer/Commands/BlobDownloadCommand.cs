/*
 * Downloads a file from a URI to a local path under a retry policy and exposes its progress.
 * DownloadPolicyOptions holds the Polly policy, and each attempt runs through it. DownloadAsync
 * reports byte counts back through Report, and failed tries are counted in Attempts. Init must
 * supply the URI and path before ExecuteAsync, and final failures other than cancellation surface
 * as DownloadException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Extensions.Http;
using Polly.Retry;

namespace SolvaRio.Installer.Commands
{
    public class DownloadPolicyOptions
    {
        /// <summary>
        /// Handles transient HTTP failures (5xx, 408, HttpRequestException) plus timeout- or
        /// IO-caused cancellations, invalid operations, IO and socket errors. It retries up to five
        /// times, waiting attempt squared seconds: 1, 4, 9, 16 and 25, which is 55 seconds of
        /// waiting at most.
        /// </summary>
        public AsyncRetryPolicy<HttpResponseMessage> Policy { get; } = HttpPolicyExtensions
            .HandleTransientHttpError()
            .Or<TaskCanceledException>(t => t?.InnerException is TimeoutException)
            .Or<TaskCanceledException>(t => t?.InnerException is IOException)
            .Or<InvalidOperationException>()
            .Or<IOException>()
            .Or<SocketException>()
            .WaitAndRetryAsync(5, retryAttempt => TimeSpan.FromSeconds(retryAttempt * retryAttempt));
    }

    public class BlobDownloadCommand : ICommand, IFileReference, IProgress<(long, long?)>, IProgressViewer
    {
        private Uri? _uri;
        private string? _targetPath;
        private readonly ILogger<BlobDownloadCommand> _logger;
        private readonly InstallerDiagnostics<BlobDownloadCommand> _diag;
        private readonly CloudHttpClient _httpClient;
        private readonly DownloadPolicyOptions _policyOptions;

        public BlobDownloadCommand(CloudHttpClient httpClient, ILogger<BlobDownloadCommand> logger, DownloadPolicyOptions policyOptions, InstallerDiagnostics<BlobDownloadCommand>? diag = null)
        {
            _httpClient = httpClient;
            _logger = logger;
            _diag = diag;
            _policyOptions = policyOptions;
        }

        public ICommand Init(Uri uri, string targetPath)
        {
            _uri = uri;
            _targetPath = targetPath;
            return this;
        }

        public CommandStage Priority { get; } = CommandStage.Download;

        public async Task ExecuteAsync(CancellationToken ct)
        {

            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("uri", _uri)
                .AddTag("targetPath", _targetPath)
                .Start();
            var fi = new FileInfo(_targetPath!);
            // The target folder is created once, before the first attempt, so every attempt can
            // write the file.
            DirectoryExt.CreateUnattended(fi.Directory);

            try
            {
                await _policyOptions.Policy.ExecuteAsync(async a =>
                {
                    try
                    {
                        await _httpClient.DownloadAsync(_uri!, fi, this, _logger, a);
                        // The policy is typed on HttpResponseMessage, so a synthetic 200 stands
                        // for success; a failed download reaches the policy only as an exception.
                        return new HttpResponseMessage(HttpStatusCode.OK);
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning(e, $"Error while downloading {_uri}");
                        // Attempts counts failed tries, and Completed is reset so a progress
                        // viewer does not keep showing bytes from the abandoned attempt.
                        Attempts++;
                        Completed = 0;
                        // Rethrowing hands the exception to the policy, which decides whether to
                        // wait and retry or give up.
                        throw;
                    }
                }, ct);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                throw new DownloadException(exception.Message + "\n" + _uri?.ToString(), exception);
            }
        }

        public override string ToString()
        {
            return $"Blob Download {_uri}";
        }

        /// <summary>
        /// Receives the bytes done and the total, which may be null, from the download and stores
        /// them for the IProgressViewer properties.
        /// </summary>
        public void Report((long, long?) value)
        {
            Completed = value.Item1;
            Total = value.Item2;
        }

        FileInfo IFileReference.FileInfo => new FileInfo(_targetPath!);
        public long Completed { get; private set; }
        public long? Total { get; private set; }
        public int Attempts { get; private set; }
    }
}
