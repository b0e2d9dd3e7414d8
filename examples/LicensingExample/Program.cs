// Пример библиотеки лицензирования: хост, внутренний хост которого запускается только с действительным ключом.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SolvaRio.Licensing;
using SolvaRio.Licensing.AppServices;
using SolvaRio.Licensing.Hardware;

// A first argument that parses as a Guid becomes the serial number; with no argument or an
// unparsable one, the built-in fallback is used.
var serialNumber = args.Length > 0 && Guid.TryParse(args[0], out var sn) ? sn : Guid.Parse("6f1c2a4e-0d5b-4c7e-9a3f-2b8d1e6c4a70");
var descriptor = new ProductInstanceDescriptor { ProductCode = 1, ProductVersion = new Version(1, 0) };

// The inner host, whose only service is LicensedWork, is built by the factory passed to
// AddLicensedHostController for the product described above.
var host = Host.CreateDefaultBuilder(args)
    .UseContentRoot(AppContext.BaseDirectory)
    .ConfigureLicensingHardware()
    .ConfigureLicensing(c => c
        .AddFileStorage()
        .AddLicensedHostController(descriptor, key => new HostBuilder()
            .ConfigureServices(s => s.AddHostedService<LicensedWork>())))
    .Build();

// Лицензия известна только по серийному номеру: ключ выдаст сервер лицензий при продлении
var storage = host.Services.GetRequiredService<ILicenseStorage>();
// App is read from freshly constructed default options, so the license is stored under their
// default App.
var app = new LicensedHostControllerOptions().App;
storage.Add(app, serialNumber, null, null);

await host.RunAsync();

class LicensedWork(ILogger<LicensedWork> logger) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Licensed host started");
        return Task.CompletedTask;
    }
}
