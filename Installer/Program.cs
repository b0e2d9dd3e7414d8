/*
 * Builds the installer's command tree, parses the arguments, builds the host and then runs the
 * chosen command. The handler lambdas capture controller, licenseController and channel, which are
 * still unset when the commands are declared. Add records each command with its lambda. Only after
 * the host and scope exist are the real handlers attached, each wrapped in a CommandHandler with
 * the logger. Parsing happens before the host is built because the channel and verbose options
 * configure the host itself.
 */
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SolvaRio.Installer;

namespace SolvaRio.Installer.Cli;

// Консольный установщик: Installer.exe <команда> ...; каждая команда идёт через CommandHandler к IController / ILicenseController
public class Program
{
    // Код продукта самого установщика: по нему решается, портативный ли это запуск
    private const string InstallerProductCode = "Installer";

    public static async Task<int> Main(string[] args)
    {
        var channelOption = new Option<string?>("--channel", "Distribution channel");
        var verboseOption = new Option<bool>("--verbose", "Verbose log");
        var root = new RootCommand("SolvaRio Installer");
        root.AddGlobalOption(channelOption);
        root.AddGlobalOption(verboseOption);

        // These are assigned after the host is built; the lambdas read the captured variables only
        // when a command runs, and by then they are set.
        IController controller = null!;
        ILicenseController licenseController = null!;
        string? channel = null;
        // Pairs each command with its lambda so that handlers can be attached later, once the
        // logger exists.
        var handlers = new List<(Command Command, Func<InvocationContext, Task> Handle)>();

        // Registers a command under its parent, remembers its lambda and returns the command.
        Command Add(Command parent, Command command, Func<InvocationContext, Task> handle)
        {
            handlers.Add((command, handle));
            parent.AddCommand(command);
            return command;
        }

        // The default factory yields null when the argument is omitted. Commands that need a
        // product pass it with the null-forgiving operator, and view turns null into an empty
        // string.
        var productArgument = new Argument<string?>("product", () => null, "Product code (all products when omitted)");
        var versionOption = new Option<string?>("--version", "Product version");
        var onCompletedOption = new Option<string?>("--onCompleted", "\"<exe> --<name> <value>\" to start when completed");
        var serviceOption = new Option<bool>("--service", "Service mode");
        // AllowMultipleArgumentsPerToken lets one --module take several values, e.g. --module
        // a=true b=false.
        var modulesOption = new Option<string[]>("--module", "Module to enable or disable: <code>=true|false") { AllowMultipleArgumentsPerToken = true };
        var propertiesOption = new Option<string[]>("--property", "Product property: <name>=<value>") { AllowMultipleArgumentsPerToken = true };
        var prepareOption = new Option<bool>("--prepare", "Prepare the update without installing it");
        var noDownloadOption = new Option<bool>("--no-download", "Use the blobs already in the cache");

        T Get<T>(InvocationContext c, Option<T> o) => c.ParseResult.GetValueForOption(o)!;
        string? Product(InvocationContext c) => c.ParseResult.GetValueForArgument(productArgument);
        // Splits each value at the first '=' only: "x=a=b" gives key x and value a=b, and "flag"
        // gives flag with an empty value. Empty or missing input gives null, and a repeated key
        // throws in ToDictionary.
        Dictionary<string, string>? Pairs(string[]? values) => values is { Length: > 0 }
            ? values.Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "")
            : null;

        Add(root, new Command("view", "View a product, or all products") { productArgument, versionOption },
            c => controller.ViewAsync(Product(c) ?? "", Get(c, versionOption), channel, c.GetCancellationToken()));
        // Module values go through bool.Parse, so only true or false (in any case) are accepted;
        // "yes" throws a FormatException.
        Add(root, new Command("install", "Install a product") { productArgument, versionOption, modulesOption, propertiesOption, onCompletedOption },
            c => controller.InstallAsync(Product(c)!, Get(c, versionOption), channel,
                Pairs(Get(c, modulesOption))?.ToDictionary(a => a.Key, a => bool.Parse(a.Value)), Pairs(Get(c, propertiesOption)),
                Get(c, onCompletedOption), null, c.GetCancellationToken()));
        // Unlike install, the product is passed without the null-forgiving operator, so null
        // reaches UpdateAsync when the argument is omitted.
        Add(root, new Command("update", "Update a product, or all installed products") { productArgument, versionOption, serviceOption, onCompletedOption, prepareOption, noDownloadOption },
            c => controller.UpdateAsync(Product(c), Get(c, versionOption), channel, Get(c, serviceOption), Get(c, onCompletedOption),
                Get(c, prepareOption), Get(c, noDownloadOption), c.GetCancellationToken()));
        Add(root, new Command("install-known", "Install or update the known products (Controller:Products)"),
            c => controller.InstallOrUpdateKnownProductsAsync(c.GetCancellationToken()));
        Add(root, new Command("uninstall", "Uninstall a product") { productArgument, serviceOption },
            c => controller.UninstallAsync(Product(c)!, Get(c, serviceOption), c.GetCancellationToken()));
        Add(root, new Command("make-offline", "Make the offline installer") { productArgument, versionOption },
            c => controller.MakeOfflineAsync(Product(c)!, Get(c, versionOption), channel, c.GetCancellationToken()));
        Add(root, new Command("verify", "Verify the offline installer"),
            c => controller.VerifyAsync(c.GetCancellationToken()));
        Add(root, new Command("check-for-updates", "Exit code 1 when a newer version exists") { productArgument },
            c => controller.CheckForUpdatesAsync(Product(c)!, c.GetCancellationToken()));

        var feed = new Command("feed", "Feeds");
        root.AddCommand(feed);
        var feedName = new Argument<string>("name");
        var feedUri = new Argument<Uri>("uri");
        Add(feed, new Command("view", "View feeds"), c => controller.FeedViewAsync(c.GetCancellationToken()));
        Add(feed, new Command("set", "Add or change a feed") { feedName, feedUri },
            c => controller.FeedSetAsync(c.ParseResult.GetValueForArgument(feedName), c.ParseResult.GetValueForArgument(feedUri), c.GetCancellationToken()));
        Add(feed, new Command("delete", "Delete a feed") { feedName },
            c => controller.FeedDeleteAsync(c.ParseResult.GetValueForArgument(feedName), c.GetCancellationToken()));

        var license = new Command("license", "Licences");
        root.AddCommand(license);
        var serialArgument = new Argument<Guid>("serial-number");
        var serialOption = new Option<Guid?>("--serial", "Serial number (all licences when omitted)");
        var fileOption = new Option<FileInfo?>("--file", "Licence file (LicenseContainer JSON)");
        Add(license, new Command("view", "Stored licences and this machine's hardware id"), c => licenseController.ViewAsync(c.GetCancellationToken()));
        // --file wins when both options are given; with neither, the lambda throws
        // InstallerException before any controller call.
        Add(license, new Command("add", "Add a licence by serial number or from a file") { serialOption, fileOption },
            c => Get(c, fileOption) is { } file
                ? licenseController.AddAsync(file, c.GetCancellationToken())
                : licenseController.AddAsync(Get(c, serialOption) ?? throw new InstallerException("--serial or --file is required"), c.GetCancellationToken()));
        Add(license, new Command("attach", "Attach this machine's hardware id") { serialArgument },
            c => licenseController.AttachAsync(c.ParseResult.GetValueForArgument(serialArgument), c.GetCancellationToken()));
        // Without --serial, every stored licence goes through RenewAllAsync.
        Add(license, new Command("renew", "Renew a licence, or all") { serialOption },
            c => Get(c, serialOption) is { } serial
                ? licenseController.RenewAsync(serial, c.GetCancellationToken())
                : licenseController.RenewAllAsync(c.GetCancellationToken()));
        Add(license, new Command("remove", "Remove a licence") { serialArgument },
            c => licenseController.RemoveAsync(c.ParseResult.GetValueForArgument(serialArgument), c.GetCancellationToken()));

        // The arguments are parsed now so that the global options can configure the host below;
        // UseDefaults adds the standard middleware, such as help and parse-error reporting.
        var parseResult = new CommandLineBuilder(root).UseDefaults().Build().Parse(args);
        // This fills the captured variable that the command lambdas pass on to the controller.
        channel = parseResult.GetValueForOption(channelOption);

        using var host = Host.CreateDefaultBuilder()
            .ConfigureInstaller(logVerbose: parseResult.GetValueForOption(verboseOption))
            .ConfigureAppOptions(channel)
            .Build();
        // Both controllers come from one scope that lives until the command completes, so they
        // share its scoped services.
        using var scope = host.Services.CreateScope();
        controller = scope.ServiceProvider.GetRequiredService<IController>();
        licenseController = scope.ServiceProvider.GetRequiredService<ILicenseController>();
        // Portable mode is set on the scope's ICurrentUser before any command runs, from the
        // controller's check of the installer's own product code.
        scope.ServiceProvider.GetRequiredService<ICurrentUser>().PortableDeployment = controller.CheckPortable(InstallerProductCode);

        var logger = host.Services.GetRequiredService<ILogger<Program>>();
        // Handlers are attached only now, once the logger exists. InvokeAsync reads Handler from
        // the matched command object, so setting it after parsing still takes effect.
        foreach (var (command, handle) in handlers)
            command.Handler = new CommandHandler(logger, handle);

        // Runs the matched command's handler, or help or error output, and returns its exit code.
        return await parseResult.InvokeAsync();
    }
}
