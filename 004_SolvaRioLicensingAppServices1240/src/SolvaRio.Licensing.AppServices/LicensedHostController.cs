/*
 * Runs an inner host only while the license service reports a valid key. The controller, a
 * background service configured by Init, asks the license service for the key of its instance
 * descriptor. When the flags are exactly Valid, it builds the host from the key, optionally
 * initialises it and starts it. It then rechecks every minute and, once the key is no longer
 * valid, stops that host and the whole application.
 */
namespace SolvaRio.Licensing.AppServices
{
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using System;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Immutable bundle of a serial number, its license container, the parsed key and its flags.
    /// </summary>
    public class KeyHandler
    {
        public KeyHandler(Guid serialNumber, LicenseContainer container, IKey key, LicenseFlags flags)
        {
            SerialNumber = serialNumber;
            Container = container;
            Key = key;
            Flags = flags;
        }

        public Guid SerialNumber { get; }

        public LicenseContainer Container { get; }

        public IKey Key { get; }

        public LicenseFlags Flags { get; }
    }

    public class LicensedHostController : BackgroundService
    {
        private readonly ILogger<LicensedHostController> _logger;
        private readonly HardwareInfo _hardwareInfo;
        private readonly ILicenseService _licenseService;
        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        private readonly ITimeProvider _timeProvider;
        private readonly LicensedHostControllerOptions _options;
        private ProductInstanceDescriptor _instanceDescriptor;
        private Func<IKey, IHostBuilder> _hostBuilder;
        private Func<IHost, Task> _initHostAction;

        public LicensedHostController(ILogger<LicensedHostController> logger, HardwareInfo hardwareInfo, ILicenseService licenseService, IHostApplicationLifetime hostApplicationLifetime, IOptions<LicensedHostControllerOptions> options, ITimeProvider timeProvider)
        {
            _logger = logger;
            _hardwareInfo = hardwareInfo;
            _licenseService = licenseService;
            _hostApplicationLifetime = hostApplicationLifetime;
            _timeProvider = timeProvider;
            _options = options.Value;
        }

        /// <summary>
        /// Call this before the service starts, because ExecuteAsync looks keys up by this
        /// descriptor. Hardware is filled from the injected HardwareInfo only when it is unset, and
        /// the method returns this for chaining.
        /// </summary>
        public LicensedHostController Init(ProductInstanceDescriptor instanceDescriptor, Func<IKey, IHostBuilder> hostBuilder, Func<IHost, Task> initHostAction = null)
        {
            _instanceDescriptor = instanceDescriptor;
            _instanceDescriptor.Hardware ??= _hardwareInfo;
            _hostBuilder = hostBuilder;
            _initHostAction = initHostAction;
            return this;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            IHost host = null;
            while (!stoppingToken.IsCancellationRequested)
            {
                var keys = await _licenseService.GetKeyAsync(_options.App, new[] { _instanceDescriptor }, stoppingToken);
                // The flags are compared with ==, so any extra flag set alongside Valid keeps the
                // host from starting. The host == null test limits this to a single build.
                if (keys.TryGetValue(_instanceDescriptor, out var key) && key.Flags == LicenseFlags.Valid && host == null)
                {
                    host = _hostBuilder(key.Key).Build();

                    if (_initHostAction != null)
                    {
                        await _initHostAction(host);
                    }

                    await host.StartAsync(stoppingToken);
                    // On shutdown the host is stopped and then disposed, and the cancellation
                    // callback blocks until both finish.
                    stoppingToken.Register(() => host.StopAsync().ContinueWith(_ => host.Dispose()).Wait());
                }

                if (host == null)
                {
                    // key is null when the descriptor is missing from the result, so the message
                    // shows an empty value; the loop retries after ten seconds.
                    _logger.LogInformation($"keyFlags: {key?.Flags}");
                    await _timeProvider.Delay(TimeSpan.FromSeconds(10), stoppingToken, "keyMissingDelay");
                    continue;
                }

                // This checks the same result, so it passes on the pass that started the host. On
                // a later pass, a missing or non-Valid key stops and disposes the host, stops the
                // application and leaves the loop.
                if (!keys.TryGetValue(_instanceDescriptor, out key) || key.Flags != LicenseFlags.Valid)
                {
                    await host.StopAsync(stoppingToken);
                    host.Dispose();
                    _hostApplicationLifetime.StopApplication();
                    break;
                }

                await _timeProvider.Delay(TimeSpan.FromMinutes(1), stoppingToken, "keyRecheckDelay");
            }
        }
    }

    public class LicensedHostControllerOptions
    {
        /// <summary>
        /// Defaults to the entry assembly's file path, or null when there is no entry assembly; it
        /// is passed to the license service as the app name.
        /// </summary>
        public string App { get; set; } = Assembly.GetEntryAssembly()?.Location;
    }
}
