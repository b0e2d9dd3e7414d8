/*
 * Exercises installer core pieces directly, without the CLI. NewModule and ProductWithBlob build
 * model objects; ProductWithBlob also writes a blob file whose real SHA-1 and length go into
 * Product.Blobs, so the blob sources can find and check it. The offline source is built over a
 * folder, while the cloud source comes from ComposerHost and talks to a StaticFileServer or a raw
 * TcpListener. Each instance gets its own temp folder, removed in Dispose.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SolvaRio.Installer;
using SolvaRio.Installer.Commands;
using SolvaRio.Installer.Json;
using SolvaRio.Installer.Model;
using SolvaRio.Installer.Model.Configuration;
using File = System.IO.File;
using Directory = System.IO.Directory;
using ModelFile = SolvaRio.Installer.Model.File;
using ModelDirectory = SolvaRio.Installer.Model.Directory;

namespace SolvaRio.Tests;

// Правила ядра установщика, на которых стоят задания: статусы модулей, подстановка свойств, формат, JSON, источники блобов
public class CoreRulesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("core").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Lists start empty but not null so tests can add directories and features.
    /// </summary>
    private static Module NewModule(string code, ModuleStatus status, params ICondition[] conditions) =>
        new() { Code = code, Status = status, Conditions = conditions.ToList(), Directories = new(), Features = new() };

    // Продукт 1.0 с одним файлом a.txt, чей блоб (ключ — хэш файла) лежит в blobFolder
    private static Product ProductWithBlob(string blobFolder, string installerTemp)
    {
        // The blob bytes are plain text, not a zip; these tests locate, hash and download the blob
        // but never unpack it. Its key A1 is also the file's Hash, which names the blob file.
        Directory.CreateDirectory(blobFolder);
        var blobPath = Path.Combine(blobFolder, "A1");
        File.WriteAllBytes(blobPath, "zipped a.txt"u8.ToArray());
        var file = new ModelFile { RelPath = "a.txt", Length = 5, Hash = "A1" };
        var directory = new ModelDirectory { TargetPath = "{targetPath}", Files = new() { file } };
        var module = NewModule("Main", ModuleStatus.Enabled);
        module.Directories.Add(directory);
        module.Features.Add(new DesktopLinkFeature { Directory = directory, File = file, Caption = "A" });
        return new Product
        {
            FormatVersion = InstallerVersion.FormatVersion, Code = "Demo", Version = "1.0", Title = "Demo",
            Properties = new() { ["targetPath"] = "{programFiles}/Demo", ["installerTemp"] = installerTemp },
            Modules = new() { module },
            Blobs = new() { ["A1"] = new Blob { Hash = new FileInfo(blobPath).GetSHA1String(), Length = new FileInfo(blobPath).Length } }
        };
    }

    /// <summary>
    /// Forbidden overrides even Required, the only row where a Required status changes.
    /// </summary>
    [Theory]
    [InlineData(ModuleStatus.Enabled, ModuleStatus.Disabled, ModuleStatus.Disabled)] // свободный статус принимает новый
    [InlineData(ModuleStatus.Required, ModuleStatus.Disabled, ModuleStatus.Required)] // обязательный не отключается
    [InlineData(ModuleStatus.Required, ModuleStatus.Forbidden, ModuleStatus.Forbidden)]
    [InlineData(ModuleStatus.Enabled, (ModuleStatus)7, ModuleStatus.Disabled)] // неизвестное значение сводится к младшему биту
    public void ModuleStatus_Combine(ModuleStatus status, ModuleStatus newStatus, ModuleStatus expected) =>
        Assert.Equal(expected, status.Combine(newStatus));

    [Fact]
    public void EvaluateHandlerOptionModule_ConditionsThenLocalProductThenUser()
    {
        var present = Path.Combine(_dir, "present.txt");
        // The file holds MARKER in upper case while the condition looks for marker, so the text
        // match ignores case.
        File.WriteAllText(present, "Version=2 MARKER");
        var sameFile = NewModule("SameFile", ModuleStatus.Enabled);
        // Condition, singular, holds a FileCondition whose hash equals that of the file already
        // present.
        sameFile.Condition = new FileCondition { TargetPath = "{targetPath}/present.txt", File = new ModelFile { RelPath = "present.txt", Hash = new FileInfo(present).GetSHA1String() } };
        var product = new Product
        {
            Code = "Demo",
            Properties = new() { ["targetPath"] = _dir },
            Modules = new()
            {
                NewModule("ByText", ModuleStatus.Disabled, new FileContainsCondition { Path = present, TextInFile = "marker" }),
                NewModule("AllMustHold", ModuleStatus.Enabled, new StubCondition(), new FileContainsCondition { Path = Path.Combine(_dir, "absent.txt") }),
                sameFile,
                NewModule("Driver", ModuleStatus.Disabled, new DriverCondition { DeviceId = "NO\\SUCH_DEVICE", MinimalVersion = "1.0" }),
                NewModule("Local", ModuleStatus.Enabled),
                NewModule("Required", ModuleStatus.Required),
                NewModule("User", ModuleStatus.Disabled),
            }
        };
        // The stored record from a previous install switches Local and User off; the user options
        // then turn Required off and User on.
        var local = new LocalConfiguration.Product { Modules = new() { ["Local"] = false, ["User"] = false } };
        var user = new HandlerOptions { Modules = { new() { ModuleCode = "Required", IsEnabled = false }, new() { ModuleCode = "User", IsEnabled = true } } };
        (bool, ModuleStatus, string) Evaluate(string code, ProcessType type = ProcessType.Install)
        {
            var result = code.EvaluateHandlerOptionModule(product, local, user, null, type)!;
            return (result.IsEnabled, result.CalculatedModuleStatus, result.ModuleStatusExplanation);
        }

        Assert.Equal((true, ModuleStatus.Enabled, "The module has been enabled by conditions. You can disable it if it's not needed."), Evaluate("ByText"));
        // AllMustHold combines a stub condition with one on a missing file and ends up disabled.
        Assert.Equal((false, ModuleStatus.Disabled, "The module has been disabled by conditions. You can enable it if needed."), Evaluate("AllMustHold"));
        // тот же файл уже на месте: установка его не трогает, удаление — удаляет
        Assert.Equal(ModuleStatus.Disabled, Evaluate("SameFile").Item2);
        Assert.Equal(ModuleStatus.Enabled, Evaluate("SameFile", ProcessType.Uninstall).Item2);
        // драйвер не найден (или WMI недоступен) — модуль ставится
        Assert.Equal(ModuleStatus.Enabled, Evaluate("Driver").Item2);
        // Local stays off from the stored record; Required keeps its status despite the user; User
        // is on because user options outrank the stored record.
        Assert.Equal((false, ModuleStatus.Disabled, "The module has been disabled by previous installation options. You can enable it if needed."), Evaluate("Local"));
        Assert.Equal((true, ModuleStatus.Required, "The module is required"), Evaluate("Required"));
        Assert.Equal((true, ModuleStatus.Enabled, "The module has been enabled by user selection"), Evaluate("User"));
        // An unknown module code yields null, while null user options throw ArgumentNullException.
        Assert.Null("Missing".EvaluateHandlerOptionModule(product, local, user, null, ProcessType.Install));
        Assert.Throws<ArgumentNullException>(() => "User".EvaluateHandlerOptionModule(product, local, null!, null, ProcessType.Install));
    }

    [Fact]
    public void InterpolateString_OptionsOverModuleOverProduct_Nested()
    {
        var product = new Product { Properties = new() { ["targetPath"] = "{root}/App", ["root"] = "/product", ["name"] = "P" } };
        var module = new Module { Properties = new() { ["name"] = "M" } };
        var options = new HandlerOptions();
        options.Properties["root"] = "/options";

        // Lookup order is options, then module, then product, and values are interpolated again:
        // {targetPath} becomes {root}/App and {root} comes from options, giving /options/App.
        // {name} is M from the module, or P when the module is null; an unknown placeholder stays
        // as written, and each occurrence is replaced.
        Assert.Equal("/options/App/M/{unknown}", ProductHandler.InterpolateString(module, product, options, "{targetPath}/{name}/{unknown}"));
        Assert.Equal("P", ProductHandler.InterpolateString(null, product, options, "{name}"));
        Assert.Equal("/options/P.P", ProductHandler.InterpolateString(null, product, options, "{root}/{name}.{name}"));
        // A null template returns null.
        Assert.Null(ProductHandler.InterpolateString(module, product, options, null));
    }

    [Fact]
    public void InstallerVersion_AcceptsTheComposedAndCompatibleFormatsOnly()
    {
        // Validate returns on an accepted format and throws InstallerException otherwise.
        InstallerVersion.Validate("1.0");
        Assert.Throws<InstallerException>(() => InstallerVersion.Validate("2.0"));
    }

    [Fact]
    public void JsonProductSerializer_RoundTripsEveryFeatureAndCondition()
    {
        var file = new ModelFile { RelPath = "bin/app.exe", Length = 3, Hash = "H" };
        var dir = new ModelDirectory { TargetPath = "{targetPath}", Files = new() { file } };
        var features = new List<IFeature>
        {
            new ContentFeature(), new ProcessingFeature(),
            new DesktopLinkFeature { Directory = dir, File = file, Caption = "App", LinkSubDirectory = "Vendor", ForceCreate = true },
            new StartMenuLinkFeature { Directory = dir, File = file, Caption = "App", Arguments = "--start" },
            new ServiceFeature { Directory = dir, File = file, Caption = "Svc", DefaultRecovery = true },
            new RunOnInstallFeature { Directory = dir, File = file, Arguments = "--init" },
            new KeepFileOnUpdateFeature { Directory = dir, RelPath = "user.ini" },
            new KeepFilesOnUpdateFeature { Directory = dir },
            new UninstallMsiFeature { ProductName = "Old", UpgradeCode = "{1}" },
            new UninstallDesktopDeploymentFeature { ProductName = "Older", UpgradeCode = "{2}" },
            new GrantFolderPermissionsFeature { Directory = "{targetPath}/data" },
            new RegisterAppInstallationFeature(),
        };
        var conditions = new List<ICondition>
        {
            new FileCondition { Directory = dir, File = file, TargetPath = "{targetPath}/bin/app.exe" },
            new DriverCondition { DeviceId = "PCI\\VEN_1", MinimalVersion = "1.2" },
            new FileContainsCondition { Path = "/etc/app.conf", TextInFile = "on" },
        };
        var product = new Product
        {
            Code = "Demo", Version = "1.0",
            Blobs = new() { ["H"] = new Blob { Hash = "Z", Length = 2 } },
            Modules = new() { new Module { Code = "Main", Directories = new() { dir }, Features = features, Conditions = conditions, Condition = new FileCondition { Directory = dir, File = file, TargetPath = "x" } } }
        };

        var json = JsonProductSerializer.Serialize(product);
        var module = JsonProductSerializer.Deserialize(json).Modules.Single();

        // Serialising the deserialised JSON again must give identical text, so a read and write
        // leave the format unchanged.
        Assert.Equal(json, JsonProductSerializer.Serialize(JsonProductSerializer.Deserialize(json)));
        Assert.Equal(features.Select(a => a.GetType()), module.Features.Select(a => a.GetType()));
        Assert.Equal(conditions.Select(a => a.GetType()), module.Conditions!.Select(a => a.GetType()));
        // ссылки на папку и файл модуля и блоб восстанавливаются
        var readFile = module.Directories[0].Files[0];
        // The file's Blob is found through the Blobs key H and carries that entry's hash and
        // length.
        Assert.Equal(("Z", 2L), (readFile.Blob!.Hash, readFile.Blob.Length));
        // Features and conditions that reference files point at the very Directory object read for
        // the module, and File at the same file instance; KeepFileOnUpdateFeature keeps only a
        // RelPath, so its File stays null.
        Assert.All(module.Features.OfType<FileReferenceEntity>().Concat(module.Conditions!.OfType<FileReferenceEntity>()).Append((FileReferenceEntity)module.Condition!),
            a => Assert.Same(module.Directories[0], a.Directory));
        Assert.Same(readFile, ((FileCondition)module.Condition!).File);
        Assert.Same(readFile, module.Features.OfType<RunOnInstallFeature>().Single().File);
        Assert.Null(module.Features.OfType<KeepFileOnUpdateFeature>().Single().File);

        // неизвестное условие новой версии — заглушка, неизвестная функция — ошибка
        var stub = JsonProductSerializer.Deserialize(json.Replace("\"Type\":\"DriverCondition\"", "\"Type\":\"FutureCondition\"")).Modules[0].Conditions![1];
        Assert.Contains("FutureCondition", Assert.IsType<StubCondition>(stub).Message);
        Assert.Throws<JsonException>(() => JsonProductSerializer.Deserialize(json.Replace("\"Type\":\"ContentFeature\"", "\"Type\":\"FutureFeature\"")));
    }

    [Fact]
    public async Task OfflineBlobSource_RefsProductAndBlobValidation()
    {
        var blobs = Path.Combine(_dir, "blobs");
        // The offline source reads and writes everything in BlobPath; an empty folder has no
        // reference.
        var source = new OfflineBlobSource(Options.Create(new OfflineBlobSourceOptions { BlobPath = blobs }));
        Assert.Null(await source.GetProductRefAsync("Demo", null, null, default));

        var product = ProductWithBlob(blobs, _dir);
        await source.SetProductAsync(product, default);
        // Product is passed as a ProductRef, so the same object supplies the reference.
        await source.SetProductRefsAsync(new List<ProductRef> { product }, default);

        // Channel Primary or no channel finds 1.0, an unknown version gives null, and channel beta
        // throws InstallerException.
        var productRef = await source.GetProductRefAsync("Demo", null, "Primary", default);
        Assert.Equal("1.0", productRef.Version);
        Assert.NotNull(await source.GetProductRefAsync("Demo", "1.0", null, default));
        Assert.Null(await source.GetProductRefAsync("Demo", "2.0", null, default));
        await Assert.ThrowsAsync<InstallerException>(() => source.GetProductRefAsync("Demo", null, "beta", default));

        var read = await source.GetProductAsync(productRef, default);
        var file = read.Modules[0].Directories[0].Files[0];
        // Reading back links the file to the Blobs entry and the desktop link to the same file
        // object.
        Assert.Same(read.Blobs!["A1"], file.Blob);
        Assert.Same(file, read.Modules[0].Features.OfType<DesktopLinkFeature>().Single().File);

        // присутствующий блоб — путь в команду, отсутствующий — не трогается, скачивать нечего
        var present = new BlobUnpackCommand();
        present.Init(file, Path.Combine(_dir, "target", "a.txt"));
        var absent = new BlobUnpackCommand();
        absent.Init(new ModelFile { RelPath = "b.txt", Hash = "B2" }, Path.Combine(_dir, "target", "b.txt"));
        Assert.Empty(await source.CreateBlobDownloadCommandsAsync(read, new ICommand[] { present, absent }, default));
        Assert.Equal((Path.Combine(blobs, "A1"), null), (present.BlobPath, absent.BlobPath));

        // ValidateBlob is false for key B2, whose blob file is absent from the folder.
        Assert.False(source.ValidateBlob(read, "B2", file.Blob!));
    }

    [Fact]
    public async Task CloudBlobSource_RequestsRefsProductAndBlobsByTheirPaths()
    {
        // The served tree mirrors composer output: Demo/1.0 holds product.json and blob A1, and
        // Demo holds the unversioned, version and beta references. installerTemp points at
        // _dir/cache, where downloaded blobs go.
        var root = Path.Combine(_dir, "server");
        var product = ProductWithBlob(Path.Combine(root, "Demo", "1.0"), Path.Combine(_dir, "cache"));
        File.WriteAllText(Path.Combine(root, "Demo", "1.0", "product.json"), JsonProductSerializer.Serialize(product));
        foreach (var name in new[] { "product.json", "product.1.0.json", "product.beta.json" })
            File.WriteAllText(Path.Combine(root, "Demo", name), JsonSerializer.Serialize<ProductRef>(product));

        using var server = new StaticFileServer(root);
        using var host = ComposerTests.ComposerHost(server.Uri);
        var cloud = host.Services.GetRequiredService<CloudBlobSource>();

        // A version looks up product.<version>.json, a channel product.<channel>.json, and Primary
        // the unversioned product.json; an unknown product gives null after a request, and a
        // version together with a channel throws before any request, as the request list below
        // shows.
        Assert.Equal("1.0", (await cloud.GetProductRefAsync("Demo", "1.0", null, default)).Version);
        await cloud.GetProductRefAsync("Demo", null, "beta", default);
        var latest = await cloud.GetProductRefAsync("Demo", null, "Primary", default);
        Assert.Null(await cloud.GetProductRefAsync("Nope", null, null, default));
        await Assert.ThrowsAsync<InstallerException>(() => cloud.GetProductRefAsync("Demo", "1.0", "beta", default));

        var read = await cloud.GetProductAsync(latest, default);
        var unpack = new BlobUnpackCommand();
        unpack.Init(read.Modules[0].Directories[0].Files[0], Path.Combine(_dir, "target", "a.txt"));
        // Blob A1 is not yet in the cache, so one download command is made and the unpack command
        // gets the cache path.
        var download = Assert.Single(await cloud.CreateBlobDownloadCommandsAsync(read, new ICommand[] { unpack }, default));
        Assert.Equal(Path.Combine(_dir, "cache", "A1"), unpack.BlobPath);
        // A cancelled token throws without reaching the server; only the second call fetches A1,
        // once.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => download.ExecuteAsync(new CancellationToken(true)));
        await download.ExecuteAsync(default);
        // скачанный целый блоб в кэше второй раз не скачивается
        Assert.Empty(await cloud.CreateBlobDownloadCommandsAsync(read, new ICommand[] { unpack }, default));

        Assert.Equal(new[] { "/Demo/product.1.0.json", "/Demo/product.beta.json", "/Demo/product.json", "/Nope/product.json", "/Demo/1.0/product.json", "/Demo/1.0/A1" }, server.Requests);

        // блоб, передача которого замирает после заголовков: через 30 с ошибка транспорта, которую повторяет политика скачивания
        using var stalled = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port; the download task starts before the listener
        // accepts, and is awaited only after the headers promising 2 bytes are written.
        stalled.Start();
        var failed = Assert.ThrowsAsync<InvalidOperationException>(() => host.Services.GetRequiredService<CloudHttpClient>().DownloadAsync(
            new Uri($"http://{stalled.LocalEndpoint}/Demo/1.0/A1"), new FileInfo(Path.Combine(_dir, "stalled")), new Progress<(long, long?)>(), NullLogger<BlobDownloadCommand>.Instance, default));
        using var connection = await stalled.AcceptTcpClientAsync();
        await connection.GetStream().WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\n"u8.ToArray());
        // No body follows, so the read times out and the error surfaces as this
        // InvalidOperationException.
        Assert.Equal("Cannot read from transport (timeout)", (await failed).Message);
    }
}
