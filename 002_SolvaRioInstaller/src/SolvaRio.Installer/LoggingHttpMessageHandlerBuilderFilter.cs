/*
 * Wraps the handler pipeline of every named HTTP client with a logging handler. For each request
 * it logs the method, the address, the status and the elapsed time, or a warning when the request
 * fails. The factory calls Configure while it builds a client. The returned action runs the rest
 * of the chain first and only then appends the handler, so the handler goes after the ones
 * registered for that client, innermost, and each attempt that reaches it is logged separately.
 */
using System.Diagnostics;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;

namespace SolvaRio.Installer;

/// <summary>
/// Logs each request of the installer's http clients, retries included
/// (the library's own logging of <see cref="CloudHttpClient"/> is filtered out in <see cref="HostBuilderLoggingExtensions"/>).
/// </summary>
public class LoggingHttpMessageHandlerBuilderFilter : IHttpMessageHandlerBuilderFilter
{
    private readonly ILoggerFactory _loggerFactory;

    public LoggingHttpMessageHandlerBuilderFilter(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    public Action<HttpMessageHandlerBuilder> Configure(Action<HttpMessageHandlerBuilder> next)
    {
        return builder =>
        {
            next(builder);
            // The logger category ends with the client name, so a client named Feeds logs under
            // SolvaRio.Installer.Http.Feeds and log filters can target one client.
            builder.AdditionalHandlers.Add(new LoggingHandler(_loggerFactory.CreateLogger($"{typeof(LoggingHttpMessageHandlerBuilderFilter).Namespace}.Http.{builder.Name}")));
        };
    }

    private class LoggingHandler : DelegatingHandler
    {
        private readonly ILogger _logger;

        public LoggingHandler(ILogger logger)
        {
            _logger = logger;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var response = await base.SendAsync(request, cancellationToken);
                // The status is written both as a number and as a name, for example "404 NotFound
                // in 120 ms".
                _logger.LogInformation($"{request.Method} {request.RequestUri} - {(int)response.StatusCode} {response.StatusCode} in {sw.ElapsedMilliseconds} ms");
                return response;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is excluded by the filter, so it passes up without a warning; any
                // other failure is logged with its elapsed time and rethrown unchanged.
                _logger.LogWarning(ex, $"{request.Method} {request.RequestUri} failed after {sw.ElapsedMilliseconds} ms");
                throw;
            }
        }
    }
}
