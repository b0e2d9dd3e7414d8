/*
 * Extension methods that build the installer's host: configuration sources, licensing, blob
 * sources, controllers, options, a retrying HTTP client for the cloud blob source, and Serilog
 * logging. ConfigureInstaller registers default services and then invokes the caller's action.
 * That action can swap implementations through UseController or UseLicenseController, which drop
 * any earlier registration. ConfigureComposer is a reduced setup with only diagnostics, the cloud
 * blob source and logging.
 */
using System;
using System.IO;
using System.Net;
using SolvaRio.Installer.Commands;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Extensions.Http;
using Polly.Timeout;
using SolvaRio.Licensing.AppServices;
using SolvaRio.Licensing.Hardware;

namespace SolvaRio.Installer;

public static class HostBuilderExtensions
{
    public static IHostBuilder ConfigureInstaller(this IHostBuilder hb, Action<IServiceCollection> action = null,bool logVerbose = false)
    {
        // Optional machine-wide settings file under common application data.
        var commonAppSettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DalviVia.net", "Installer",
            "appsettings.json");
        hb.ConfigureAppConfiguration(
            (hbc, cb) =>
            {
                // The local file is optional and reloads on change. The common file is added after
                // it, so for the same key its value overrides the local one.
                cb.AddJsonFile(LocalConfiguration.Path, true, true);
                cb.AddJsonFile(commonAppSettingsPath, true);
            });
        
        hb.ConfigureLicensingHardware()
            .ConfigureLicensing(cfg => cfg.AddFileStorage());

        hb.ConfigureServices((hbc, services) =>
        {
            // Registered as an open generic, so any InstallerDiagnostics<T> resolves with its
            // matching ILogger<T>.
            services.AddSingleton(typeof(InstallerDiagnostics<>))
                .Configure<OfflineBlobSourceOptions>(hbc.Configuration.GetSection(OfflineBlobSourceOptions.SectionName))
                .AddSingleton<OfflineBlobSource>()
                .AddSingleton<MixedBlobSource>()
                .ConfigureCloudBlobSource(hbc.Configuration)
                .Configure<LocalConfiguration>(hbc.Configuration)
                .AddScoped<IController, Controller>()
                .AddScoped<ILicenseController, LicenseController>()
                .AddSingleton<ICurrentUser, CurrentUserWindows>()
                .Configure<ControllerOptions>(hbc.Configuration.GetSection(ControllerOptions.SectionName))
                .PostConfigure<ControllerOptions>(PostConfigureControllerOptions)
                .TryAddEnumerable(ServiceDescriptor.Singleton<IHttpMessageHandlerBuilderFilter, LoggingHttpMessageHandlerBuilderFilter>());

            // Runs after the defaults, so registrations added here come later in the collection.
            action?.Invoke(services);
        });
        hb.ConfigureSerilogLogging(logVerbose);

        return hb;
    }

    /// <summary>
    /// Binds AppOptions to the root configuration. A non-null channel overrides the configured
    /// Channel, because post-configure runs after binding.
    /// </summary>
    public static IHostBuilder ConfigureAppOptions(this IHostBuilder hb, string? channel = null)
    {
        hb.ConfigureServices((hbc, services) =>
        {
            services.Configure<AppOptions>(hbc.Configuration);
            if (channel is not null)
                services.PostConfigure<AppOptions>(s => s.Channel = channel);
        });
        return hb;
    }

    public static IServiceCollection UseController<TController>(this IServiceCollection services)
        where TController : class, IController
    {
        // Removing first leaves TController as the only registration, so enumerating IController
        // yields just this one.
        services.RemoveAll<IController>();
        services.AddScoped<IController, TController>();
        return services;
    }
    public static IServiceCollection UseLicenseController<TController>(this IServiceCollection services)
        where TController : class, ILicenseController
    {
        services.RemoveAll<ILicenseController>();
        services.AddScoped<ILicenseController, TController>();
        return services;
    }

    private static void PostConfigureControllerOptions(ControllerOptions opt)
    {
        // A blobs folder next to the executable forces Mixed mode. This overrides the configured
        // Mode, since post-configure runs after Configure.
        if (Directory.Exists(Path.Combine(AppContext.BaseDirectory, "blobs")))
        {
            opt.Mode = ControllerMode.Mixed;
        }
    }

    /// <summary>
    /// Unlike ConfigureInstaller, this adds no local configuration file, no licensing and no
    /// controllers.
    /// </summary>
    public static IHostBuilder ConfigureComposer(this IHostBuilder hb, bool logVerbose = false)
    {
        var commonAppSettingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "DalviVia.net", "Installer",
                "appsettings.json");
        hb.ConfigureAppConfiguration(
            (hbc, cb) => { cb.AddJsonFile(commonAppSettingsPath, true); });
        hb.ConfigureServices((hbc, services) =>
        {
            services.AddSingleton(typeof(InstallerDiagnostics<>))
                .ConfigureCloudBlobSource(hbc.Configuration)
                .TryAddEnumerable(
                    ServiceDescriptor.Singleton<IHttpMessageHandlerBuilderFilter, LoggingHttpMessageHandlerBuilderFilter>());
        });
        hb.ConfigureSerilogLogging(logVerbose);

        return hb;
    }

    #region CloudBlobSource

    public static IServiceCollection ConfigureCloudBlobSource(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<CloudBlobSourceOptions>(configuration.GetSection(CloudBlobSourceOptions.SectionName))
            .AddSingleton<CloudBlobSource>()
            .AddSingleton<DownloadPolicyOptions>()
            .ConfigureInstallerHttpClient();
        return services;
    }

    public static IServiceCollection ConfigureInstallerHttpClient(this IServiceCollection services)
    {
        // Retries transient HTTP failures, Polly timeouts and 500 responses up to 5 times. Waits
        // are 25·2^n ms: 50, 100, 200, 400 and 800 ms, about 1.55 s in all.
        var httpRetryPolicy = HttpPolicyExtensions.HandleTransientHttpError()
            .Or<TimeoutRejectedException>()
            .OrResult(msg => msg.StatusCode == HttpStatusCode.InternalServerError)
            .WaitAndRetryAsync(5, retryAttempt => TimeSpan.FromMilliseconds(25 * Math.Pow(2, retryAttempt)));

        services
            .AddHttpClient<CloudHttpClient>((sp, client) =>
            {
                var options = sp.GetService<IOptions<CloudBlobSourceOptions>>();
                // A null or malformed Uri in the options throws here, when the client is created.
                client.BaseAddress = new Uri(options.Value.Uri);
            })
            .SetHandlerLifetime(TimeSpan.FromMinutes(2))
            .AddPolicyHandler(httpRetryPolicy);

        return services;
    }

    #endregion CloudBlobSource
}
