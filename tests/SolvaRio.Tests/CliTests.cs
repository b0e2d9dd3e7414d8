/*
 * Runs the console installer's commands in-process against a real distribution.
 * DistributionFixture composes four products with ProductComposer into one temporary root and
 * serves it over HTTP; xUnit builds it once for the Cli collection and passes it to each CliTests
 * instance. The CliTests constructor points the installer at that server and at a fresh per-test
 * folder through the static LocalConfiguration.Path and process environment variables, state
 * shared by the whole process. Run calls Program.Main with the console redirected and returns the
 * exit code together with the captured text.
 */
using SolvaRio.Extensions;
using SolvaRio.Installer;
using Product = SolvaRio.Installer.Model.Product;
using SolvaRio.Installer.Model.Configuration;
using Program = SolvaRio.Installer.Cli.Program;

namespace SolvaRio.Tests;

// Продукты Demo 1.0.0 и 2.0.0, собранные компоновщиком и розданные сервером дистрибутивов на 127.0.0.1
public sealed class DistributionFixture : IDisposable
{
    /// <summary>
    /// Composes both Demo versions first, so 2.0.0 ends up as the latest reference, and Installer
    /// last, after the self-updater; the server starts only after every product is on disk.
    /// </summary>
    public DistributionFixture()
    {
        // The run.sh text identifies the installed version, and old.txt and new.txt each exist in
        // one version only, so an update must add one file and remove the other.
        Compose("Demo", "1.0.0", Guid.NewGuid(), new() { ["run.sh"] = "echo v1", ["old.txt"] = "old", ["docs/readme.txt"] = "readme" });
        Compose("Demo", "2.0.0", Guid.NewGuid(), new() { ["run.sh"] = "echo v2", ["new.txt"] = "new", ["docs/readme.txt"] = "readme" });
        Compose("InstallerSelfUpdater", "1.0.0", Product.InstallerSelfUpdaterGuid, new() { ["run.sh"] = "updater" });
        Compose("Installer", "1.0.0", Product.InstallerGuid, new() { ["run.sh"] = "installer" }, p => p.RequiredProduct("Demo", "2.0.0"));
        Server = new StaticFileServer(Root);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("distribution").FullName;

    public StaticFileServer Server { get; }

    /// <summary>
    /// Writes the files into Root/src/code/version and composes them into Root/code. The configure
    /// callback gets the builder after the version, both properties and the Main module are set, so
    /// a required product is added after the module.
    /// </summary>
    private void Compose(string code, string version, Guid guid, Dictionary<string, string> files, Action<ProductComposer.ProductBuilder>? configure = null)
    {
        var source = Path.Combine(Root, "src", code, version);
        foreach (var (relPath, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, relPath))!);
            File.WriteAllText(Path.Combine(source, relPath), text);
        }

        using var host = ComposerTests.ComposerHost();
        var composer = host.Services.CreateInstance<ProductComposer>(new ProductComposerOptions { OutputPath = Path.Combine(Root, code) });
        // run.sh is the entry point; user.ini is marked to keep though no source contains it, so
        // the update test can create it in the target and check that it survives.
        composer.Configure(code, guid, p => (configure ?? (_ => { }))(p.Version(version)
            .Property("targetPath", Path.Combine(Root, "targets", code))
            .Property("installerTemp", Path.Combine(Root, "cache"))
            .ContentModule("Main", "{targetPath}", source, f => f.File("run.sh", a => a.ProductEntrypoint()).File("user.ini", a => a.KeepFile()))));
        composer.Verify();
        composer.ExecuteAsync(default).GetAwaiter().GetResult();
        // Copying the versioned reference over product.json makes it the unversioned reference;
        // with overwrite on, the last composed version wins, hence Available: 2.0.0 in view.
        File.Copy(Path.Combine(Root, code, $"product.{version}.json"), Path.Combine(Root, code, "product.json"), true);
    }

    public void Dispose()
    {
        Server.Dispose();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// Classes in the Cli collection share one fixture and their tests run one at a time, which the
/// redirected Console and process-wide settings require.
/// </summary>
[CollectionDefinition("Cli")]
public class CliCollection : ICollectionFixture<DistributionFixture> { }

// Команды консольного установщика, как их запускают пользователи, в этом процессе
[Collection("Cli")]
public class CliTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test has its own configuration, offline,
    /// license and target paths.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cli").FullName;
    private readonly string _target;

    public CliTests(DistributionFixture distribution)
    {
        _target = Path.Combine(_dir, "target");
        LocalConfiguration.Path = Path.Combine(_dir, "localsettings.json");
        // A double underscore separates .NET configuration levels in environment variable names,
        // so this sets CloudSource:Uri, and Controller__Products__0 sets element 0 of
        // Controller:Products; the next test's constructor overwrites them.
        Environment.SetEnvironmentVariable("CloudSource__Uri", distribution.Server.Uri);
        Environment.SetEnvironmentVariable("OfflineSource__BlobPath", Path.Combine(_dir, "offline"));
        Environment.SetEnvironmentVariable("LicenseStorage__StoragePath", Path.Combine(_dir, "l1.dat"));
        Environment.SetEnvironmentVariable("LicenseStorage__StoragePathV2", Path.Combine(_dir, "l2.dat"));
        Environment.SetEnvironmentVariable("Controller__Products__0", "Demo");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Puts stdout and stderr into one writer and restores both in finally, even if Main throws.
    /// </summary>
    private static async Task<(int Code, string Output)> Run(params string[] args)
    {
        var output = new StringWriter();
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            return (await Program.Main(args), output.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    private Task<(int Code, string Output)> InstallV1() => Run("install", "Demo", "--version", "1.0.0", "--property", $"targetPath={_target}");

    [Fact]
    public async Task View_ShowsAvailableVersionModulesAndProperties()
    {
        var (code, output) = await Run("view", "Demo");
        var unknown = await Run("view", "Nope");

        Assert.Equal((int)ExitCode.GeneralError, unknown.Code);
        Assert.Contains("could not be found", unknown.Output);
        Assert.Equal(0, code);
        Assert.Contains("Available: 2.0.0", output);
        Assert.Contains("Local Installed: ---", output);
        Assert.Contains("+Main", output);
        Assert.Contains("installerTemp=", output);
    }

    [Fact]
    public async Task InstallThenViewAll_RecordsTheProductInTheLocalConfiguration()
    {
        var (code, _) = await InstallV1();
        // The expected Demo row reads 2.0.0, ---, 1.0.0 and primary between | separators.
        var (_, table) = await Run("view");

        Assert.Equal(0, code);
        Assert.Equal("echo v1", File.ReadAllText(Path.Combine(_target, "run.sh")));
        Assert.Contains("\"Version\": \"1.0.0\"", File.ReadAllText(LocalConfiguration.Path));
        Assert.Matches(@"Demo\s+\|\s+2\.0\.0\s+\|\s+---\s+\|\s+1\.0\.0\s+\|\s+primary", table);
    }

    [Fact]
    public async Task Install_RefusesUnknownProductAndOlderVersion()
    {
        var unknown = await Run("install", "Nope");
        // Without --version this installs 2.0.0, so the following 1.0.0 install is a downgrade and
        // is refused, leaving run.sh at the 2.0.0 text.
        await Run("install", "Demo", "--property", $"targetPath={_target}");
        var older = await InstallV1();

        Assert.Equal((int)ExitCode.GeneralError, unknown.Code);
        Assert.Contains("could not be found", unknown.Output);
        Assert.Equal((int)ExitCode.GeneralError, older.Code);
        Assert.Contains("must be greater than", older.Output);
        Assert.Equal("echo v2", File.ReadAllText(Path.Combine(_target, "run.sh")));
    }

    [Fact]
    public async Task Install_RequiredProductThenSelfUpdaterFirstForTheInstaller()
    {
        var (code, _) = await Run("install", "Installer", "--property", $"targetPath={_target}");

        Assert.Equal(0, code);
        Assert.Equal("installer", File.ReadAllText(Path.Combine(_target, "run.sh")));
        var installed = File.ReadAllText(LocalConfiguration.Path);
        // (?s) lets . cross line breaks, so this checks that Demo, InstallerSelfUpdater and
        // Installer are recorded in that order.
        Assert.Matches("(?s)\"Code\": \"Demo\".*\"Code\": \"InstallerSelfUpdater\".*\"Code\": \"Installer\"", installed);
    }

    [Fact]
    public async Task CheckForUpdatesAndUpdate_FollowTheNewVersion()
    {
        var none = await Run("check-for-updates", "Demo");
        await InstallV1();
        File.WriteAllText(Path.Combine(_target, "user.ini"), "mine");
        var marker = Path.Combine(_dir, "started");
        var script = Path.Combine(_dir, "on-completed.sh");
        // Writing to a .part file and renaming it means the polling loop sees the marker only when
        // it is complete; the script needs /bin/sh and Unix file modes.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$@\" > {marker}.part && mv {marker}.part {marker}\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var before = await Run("check-for-updates", "Demo");
        var update = await Run("update", "Demo", "--onCompleted", $"{script} --channel beta");
        var after = await Run("check-for-updates");
        var again = await Run("update", "Demo");

        Assert.Equal((int)ExitCode.GeneralError, none.Code);
        Assert.Contains("could not be found", none.Output);
        // Exit code 1 here means a newer version is available; after the update, check-for-updates
        // returns 0.
        Assert.Equal(1, before.Code);
        Assert.Equal(0, update.Code);
        Assert.Equal("echo v2", File.ReadAllText(Path.Combine(_target, "run.sh")));
        Assert.True(File.Exists(Path.Combine(_target, "new.txt")));
        Assert.False(File.Exists(Path.Combine(_target, "old.txt")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(_target, "user.ini")));
        Assert.Equal((0, "No updates available"), (after.Code, after.Output.Trim()));
        Assert.Equal(0, again.Code);
        Assert.Contains("Installed version: 2.0.0", again.Output);
        // The completion script may finish after Run returns, so the marker is polled up to 50
        // times 100 ms, about 5 seconds.
        for (var i = 0; i < 50 && !File.Exists(marker); i++) await Task.Delay(100);
        Assert.Equal("--channel beta", File.ReadAllText(marker).Trim());
    }

    [Fact]
    public async Task InstallKnown_InstallsOrUpdatesEachControllerProduct()
    {
        await InstallV1();
        // Adds a second controller product for this test only; the finally clears it because
        // environment variables outlive the test.
        Environment.SetEnvironmentVariable("Controller__Products__1", "InstallerSelfUpdater");
        int code;
        try { (code, _) = await Run("install-known"); }
        finally { Environment.SetEnvironmentVariable("Controller__Products__1", null); }

        Assert.Equal(0, code);
        Assert.Equal("echo v2", File.ReadAllText(Path.Combine(_target, "run.sh")));
        Assert.Contains("\"Code\": \"InstallerSelfUpdater\"", File.ReadAllText(LocalConfiguration.Path));
    }

    [Fact]
    public async Task Uninstall_RemovesFilesDirectoriesAndRecord()
    {
        await InstallV1();

        var (code, _) = await Run("uninstall", "Demo");
        var missing = await Run("uninstall", "Demo");

        Assert.Equal(0, code);
        Assert.False(Directory.Exists(_target));
        Assert.DoesNotContain("\"Demo\"", File.ReadAllText(LocalConfiguration.Path));
        Assert.Equal((int)ExitCode.GeneralError, missing.Code);
    }

    [Fact]
    public async Task MakeOfflineThenVerify_CorruptBlobIsAnError()
    {
        var (made, _) = await Run("make-offline", "Demo");
        var verified = await Run("verify");
        // The first file without .json is a blob; appending bytes changes its size and hash, so
        // verify reports Error.
        var blob = Directory.GetFiles(Path.Combine(_dir, "offline")).First(a => !a.EndsWith(".json"));
        File.AppendAllText(blob, "corrupt");
        var corrupt = await Run("verify");

        Assert.Equal(0, made);
        Assert.True(File.Exists(Path.Combine(_dir, "offline", "product.Demo.2.0.0.json")));
        Assert.Equal(0, verified.Code);
        Assert.Contains(" - Ok", verified.Output);
        Assert.Equal((int)ExitCode.GeneralError, corrupt.Code);
        Assert.Contains(" - Error", corrupt.Output);
    }

    [Fact]
    public async Task Feeds_SetViewDelete()
    {
        await Run("feed", "set", "Local", "http://127.0.0.1:1/feed/");
        var stored = File.ReadAllText(LocalConfiguration.Path);
        var (_, view) = await Run("feed", "view");
        // Deleting as local removes the feed added as Local, so the name match ignores case;
        // Primary stays.
        await Run("feed", "delete", "local");
        var (_, afterDelete) = await Run("feed", "view");

        Assert.Contains("http://127.0.0.1:1/feed/", stored);
        Assert.Matches(@"Local\s+\| http://127\.0\.0\.1:1/feed/", view);
        Assert.DoesNotContain("Local", afterDelete);
        Assert.Contains("Primary", afterDelete);
    }

    [Fact]
    public async Task License_AddBySerialRefusedByServer_NothingStored()
    {
        using var server = LicenseServerStub.Start();
        Environment.SetEnvironmentVariable("LicenseClientOptions__Uri", server.Uri);
        var serial = Guid.NewGuid().ToString();

        // The fresh serial is refused, so add and attach return GeneralError and view shows an
        // empty license list.
        var added = await Run("license", "add", "--serial", serial);
        var attached = await Run("license", "attach", serial);
        var (_, view) = await Run("license", "view");

        Assert.Equal((int)ExitCode.GeneralError, added.Code);
        Assert.Contains($"serial number {serial} is not licensed", added.Output);
        Assert.Equal((int)ExitCode.GeneralError, attached.Code);
        Assert.Contains("Hardware ID: ", view);
        Assert.Contains("--empty list--", view);
    }

    [Fact]
    public async Task License_AddFromFileDuplicateRefusedRenewRefusedRemove()
    {
        using var server = LicenseServerStub.Start();
        Environment.SetEnvironmentVariable("LicenseClientOptions__Uri", server.Uri);
        var serial = Guid.NewGuid();
        var file = Path.Combine(_dir, "license.json");
        // In the $$ raw string single braces stay literal and {{serial}} is filled in.
        File.WriteAllText(file, $$"""{"SerialNumber":"{{serial}}","Data":"AQEBAAE=","ExpirationDate":"2030-01-01","LicenseModel":"Node","LicenseeName":"Demo Ltd"}""");

        var added = await Run("license", "add", "--file", file);
        var duplicate = await Run("license", "add", "--file", file);
        // The duplicate add is refused with already exists, and renew returns GeneralError for
        // this file-based license.
        var renewed = await Run("license", "renew");
        var (_, view) = await Run("license", "view");
        var removed = await Run("license", "remove", serial.ToString());
        var (_, afterRemove) = await Run("license", "view");

        Assert.Equal(0, added.Code);
        Assert.Equal((int)ExitCode.GeneralError, duplicate.Code);
        Assert.Contains("already exists", duplicate.Output);
        Assert.Equal((int)ExitCode.GeneralError, renewed.Code);
        Assert.Matches($@"{serial}\s+\| Demo Ltd\s+\| Node\s+\| 2030-01-01", view);
        Assert.Equal(0, removed.Code);
        Assert.DoesNotContain(serial.ToString(), afterRemove);
    }
}
