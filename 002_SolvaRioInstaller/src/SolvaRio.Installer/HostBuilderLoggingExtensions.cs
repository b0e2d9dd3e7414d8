/*
 * Replaces the host's logging providers with Serilog writing two daily rolling text files under
 * common documents: one for every event and one for errors only. Both files use MessageFormatter,
 * which writes one line per event with the time, a level tag, the source context, the rendered
 * message and any exception. In debug mode the line also carries the event's properties as JSON.
 * isDebug sets the minimum level for both Microsoft logging and Serilog.
 */
using System;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;
using Serilog.Formatting;
using Serilog.Formatting.Json;
using System.IO;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.File;

namespace SolvaRio.Installer;

public static class HostBuilderLoggingExtensions
{
    public static IHostBuilder ConfigureSerilogLogging(this IHostBuilder hostBuilder, bool isDebug)
    {
        hostBuilder.ConfigureLogging((a, builder) =>
        {
            // Clearing the providers leaves the Serilog provider added below as the only sink.
            builder
                .ClearProviders()
                .SetMinimumLevel(isDebug ? LogLevel.Trace : LogLevel.Information);

            var logFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            logFolder = Path.Combine(logFolder, "DalviVia.net", "Installer", "Logs");
            const string template = "";
            var config = new LoggerConfiguration();
            if (isDebug)
                config.MinimumLevel.Verbose();
            else
                config.MinimumLevel.Information();

            // The main log rolls daily and at 10 MB, keeps at most 50 files within 30 days, and
            // flushes every second. The error log takes Error and above, caps each file at 1 GB
            // and keeps 31 files. shared lets several processes append to the same file.
            config
                .WriteTo.File(new MessageFormatter(template, isDebug), Path.Combine(logFolder, "Log_.txt"), LogEventLevel.Verbose, 10 * 1024 * 1024,
                    shared: true, flushToDiskInterval: TimeSpan.FromSeconds(1), rollOnFileSizeLimit: true, retainedFileCountLimit: 50,
                    retainedFileTimeLimit: TimeSpan.FromDays(30), rollingInterval: RollingInterval.Day)
                .WriteTo.File(new MessageFormatter(template, isDebug), Path.Combine(logFolder, "Error_.txt"), LogEventLevel.Error,
                    retainedFileTimeLimit: TimeSpan.FromDays(30), fileSizeLimitBytes: 1024 * 1024 * 1024, shared: true, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31);
            var logger = config.CreateLogger();

            // Passing true makes the provider dispose the logger, which flushes the files on
            // shutdown.
            builder.Services.AddSingleton<Microsoft.Extensions.Logging.ILoggerProvider, SerilogLoggerProvider>(_ =>
                new SerilogLoggerProvider(logger, true));

            // A provider-specific rule takes precedence over SetMinimumLevel. Letting Trace
            // through leaves Serilog's own minimum level to decide, while the two CloudHttpClient
            // handler categories are silenced.
            builder
                .AddFilter<SerilogLoggerProvider>(null, LogLevel.Trace)
                .AddFilter<SerilogLoggerProvider>("System.Net.Http.HttpClient.CloudHttpClient.ClientHandler", LogLevel.None)
                .AddFilter<SerilogLoggerProvider>("System.Net.Http.HttpClient.CloudHttpClient.LogicalHandler", LogLevel.None);
        });
        return hostBuilder;
    }

    private class MessageFormatter : ITextFormatter
    {
        private readonly JsonValueFormatter _valueFormatter;
        private readonly string _groupName;
        private readonly bool _isDebug;

        public MessageFormatter(string groupName, bool isDebug, JsonValueFormatter valueFormatter = null)
        {
            // A non-empty group name gets a trailing space to separate it from the source context.
            _groupName = !string.IsNullOrEmpty(groupName) ? groupName + " " : string.Empty;
            _valueFormatter = valueFormatter ?? new JsonValueFormatter("$type");
            _isDebug = isDebug;
        }

        public void Format(LogEvent logEvent, TextWriter output)
        {
            logEvent = logEvent ?? throw new ArgumentNullException(nameof(logEvent));
            output = output ?? throw new ArgumentNullException(nameof(output));

            // The result looks like "14:03:07.123 [INF] Some.Type\t\t| message": time of day only,
            // since the daily roll already separates dates.
            output.Write(logEvent.Timestamp.ToString("HH:mm:ss.fff"));
            output.Write(logEvent.Level switch
            {
                LogEventLevel.Verbose => " [VRB] ",
                LogEventLevel.Debug => " [DBG] ",
                LogEventLevel.Information => " [INF] ",
                LogEventLevel.Warning => " [WRN] ",
                LogEventLevel.Error => " [ERR] ",
                LogEventLevel.Fatal => " [FTL] ",
                _ => " [] "
            });

            output.Write(_groupName);
            // A string SourceContext is written raw without quotes; any other value kind uses its
            // own Render output.
            if (logEvent.Properties.TryGetValue("SourceContext", out var value))
            {
                if (((value as ScalarValue)?.Value is string rawString))
                    output.Write(rawString);
                else
                    value.Render(output);
            }

            output.Write("\t\t| ");
            output.Write(logEvent.MessageTemplate.Render(logEvent.Properties));

            if (logEvent.Exception != null)
                output.Write(Environment.NewLine + logEvent.Exception);

            if (_isDebug)
            {
                FormatProperties(logEvent, output);
            }

            output.WriteLine();
        }

        private void FormatProperties(LogEvent logEvent, TextWriter output)
        {
            var precedingDelimiter = 0;
            foreach (var property in logEvent.Properties)
            {
                // SourceContext is skipped because it was already printed; State is skipped as
                // well.
                if (property.Key == "SourceContext" || property.Key == "State")
                    continue;
                // The first written property opens the brace and later ones get a comma, e.g.
                // {"Count":3,"Name":"x"}.
                output.Write(precedingDelimiter == 0 ? "\t\t{" : ',');
                var name = property.Key;
                if (name.Length > 0 && name[0] == '@')
                {
                    // Escape first '@' by doubling
                    name = '@' + name;
                }

                JsonValueFormatter.WriteQuotedJsonString(name, output);
                output.Write(':');
                _valueFormatter.Format(property.Value, output);
                precedingDelimiter++;
            }

            // The brace is closed only if at least one property was written.
            if (precedingDelimiter != 0)
                output.Write('}');
        }
    }
}
