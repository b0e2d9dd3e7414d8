/*
 * Provides test doubles for the licensing tests: a wrapper that launches the Python license server
 * stub and learns its URI from the first output line, a logger provider that hands every formatted
 * message to a callback, and a minimal HTTP file server. Each owns a process or listener that its
 * Dispose shuts down.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SolvaRio.Tests;

// Запускает stubs/license-server (всегда отказывает) на свободном порту 127.0.0.1, который выбирает сам сервер
public sealed class LicenseServerStub : IDisposable
{
    private readonly Process _process;

    private LicenseServerStub(Process process, string uri)
    {
        _process = process;
        Uri = uri;
    }

    public string Uri { get; }

    public static LicenseServerStub Start()
    {
        // Port 0 lets the stub pick a free port. The URI is the last space-separated word of the
        // first line on redirected output, so Start blocks until the stub prints it.
        var process = Process.Start(new ProcessStartInfo("python3", $"{Path.Combine(RepoRoot(), "stubs", "license-server", "license_server.py")} --port 0")
        {
            RedirectStandardOutput = true,
        })!;
        // «license-server listening on http://127.0.0.1:<порт>/»
        return new LicenseServerStub(process, process.StandardOutput.ReadLine()!.Split(' ').Last());
    }

    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time, and two levels up from
    /// tests/SolvaRio.Tests is the repository root.
    /// </summary>
    private static string RepoRoot([System.Runtime.CompilerServices.CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", ".."));

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

/// <summary>
/// One object serves as both provider and logger. Every category gets it, every level is enabled,
/// scopes are ignored, and each message reaches the callback already formatted.
/// </summary>
public class CallbackLoggerProvider(Action<string> callback) : ILoggerProvider, ILogger
{
    public ILogger CreateLogger(string categoryName) => this;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) => callback(formatter(state, exception));

    public void Dispose() { }
}

// Раздаёт папку как статический сервер дистрибутивов (PLAN.md) на 127.0.0.1; Requests — пути запросов
public sealed class StaticFileServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;

    public StaticFileServer(string root)
    {
        _root = root;
        // Binding port 0 and stopping again yields a free loopback port for the HttpListener
        // prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Uri = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Uri);
        _listener.Start();
        // Serving runs in the background without being awaited, and it ends when Close makes
        // GetContextAsync throw.
        _ = ServeAsync();
    }

    public string Uri { get; }

    public List<string> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var path = context.Request.Url!.AbsolutePath;
            // Requests is locked because this loop adds to it while the test thread may be reading
            // it.
            lock (Requests) Requests.Add(path);
            var file = Path.Combine(_root, System.Uri.UnescapeDataString(path).TrimStart('/'));
            if (File.Exists(file))
            {
                var bytes = await File.ReadAllBytesAsync(file);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            // Close sends the response, including a 404 with an empty body.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
