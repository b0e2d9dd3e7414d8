/*
 * Checks ProductComposer's output end to end. ComposerHost builds the composer's host with
 * ConfigureComposer, optional in-memory CloudSource settings and no log providers; CliTests uses
 * it too. Each test writes source files with Write, configures a product, calls Verify and
 * ExecuteAsync, then reads back product.json, the blobs and the product reference and compares
 * them with the sources or with what a StaticFileServer served.
 */
using System.IO.Compression;
using System.Text.Json;
using SolvaRio.Extensions;
using SolvaRio.Installer;
using SolvaRio.Installer.Json;
using SolvaRio.Installer.Model;
using File = System.IO.File;
using Directory = System.IO.Directory;

namespace SolvaRio.Tests;

// Компоновщик продукта, собранный как в examples/ComposerExample (ConfigureComposer); всё пишется во временную папку.
// ExecuteAsync пишет ход работы в Console, который перехватывают тесты CLI: поэтому в их коллекции, не параллельно с ними
[Collection("Cli")]
public class ComposerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("composer").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // Хост компоновщика; журналы ConfigureComposer (CommonDocuments, на Linux — папка относительно текущей) в тестах не пишутся
    internal static IHost ComposerHost(string? cloudUri = null, string? intermediatePath = null) => Host.CreateDefaultBuilder()
        .ConfigureComposer()
        .ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?> { ["CloudSource:Uri"] = cloudUri, ["CloudSource:IntermediatePath"] = intermediatePath }.Where(a => a.Value != null)))
        .ConfigureLogging(l => l.ClearProviders())
        .Build();

    /// <summary>
    /// Creates each file and its parent folders below _dir/folder and returns that folder.
    /// </summary>
    private string Write(string folder, params (string RelPath, string Text)[] files)
    {
        var root = Path.Combine(_dir, folder);
        foreach (var (relPath, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, relPath))!);
            File.WriteAllText(Path.Combine(root, relPath), text);
        }
        return root;
    }

    [Fact]
    public async Task Compose_WritesZippedBlobsProductJsonAndRef()
    {
        // a.txt and b.txt share content, and the copy of Dep.Pkg.dll in the source is expected to
        // move to the dependency module, so the distinct contents are run, same, ini and the
        // package's dep: 4 blobs in total.
        var source = Write("src", ("app.sh", "run"), ("data/a.txt", "same"), ("data/b.txt", "same"), ("user.ini", "ini"), ("Dep.Pkg.dll", "copied dep"));
        var package = Write("packages/dep.pkg/1.2.3/lib/net10.0", ("Dep.Pkg.dll", "dep"));
        var assets = Path.Combine(_dir, "project.assets.json");
        // The package folder path goes through JsonSerializer so it becomes a quoted JSON string
        // with any backslashes escaped; the project-type entry adds no file, since the Deps module
        // ends up with one.
        File.WriteAllText(assets, $$"""
            {
              "targets": { "net10.0": {
                "Dep.Pkg/1.2.3": { "type": "package", "runtime": { "lib/net10.0/Dep.Pkg.dll": {} } },
                "Own.Project/1.0.0": { "type": "project" } } },
              "libraries": { "Dep.Pkg/1.2.3": { "type": "package", "path": "dep.pkg/1.2.3" } },
              "packageFolders": { {{JsonSerializer.Serialize(Path.Combine(_dir, "packages"))}}: {} }
            }
            """);
        var output = Path.Combine(_dir, "out");
        var guid = Guid.NewGuid();

        using var host = ComposerHost();
        var composer = host.Services.CreateInstance<ProductComposer>(new ProductComposerOptions { OutputPath = output });
        // Placeholders such as {programFiles} are kept as text; the entry point is stored as
        // {targetPath}/app.sh with the platform separator.
        composer.Configure("Demo", guid, p => p
            .Version("1.2.0")
            .Title("Demo")
            .Property("targetPath", "{programFiles}/Demo")
            .Property("installerTemp", "{temp}/Demo")
            .ContentModule("Main", "{targetPath}", source, files => files
                .File("app.sh", f => f.ProductEntrypoint().DesktopLink("Demo"))
                .File("user.ini", f => f.KeepFile()))
            .DependencyModule("Deps", "dep.pkg", assets, "net10.0", "{targetPath}"));
        composer.Verify();
        await composer.ExecuteAsync(CancellationToken.None);

        // Output is laid out as version/product.json and version/<hash> blob files, plus
        // product.<version>.json beside the version folders.
        await using var stream = File.OpenRead(Path.Combine(output, "1.2.0", "product.json"));
        var product = await JsonProductSerializer.DeserializeAsync(stream, CancellationToken.None);
        Assert.Equal((guid, "1.2.0", InstallerVersion.FormatVersion), (product.Guid, product.Version, product.FormatVersion));
        Assert.Equal(Path.Combine("{targetPath}", "app.sh"), product.ProductEntrypoint);
        Assert.Equal(new[] { "Main", "Deps" }, product.Modules.Select(a => a.Code));
        // файл пакета уходит из основного модуля в модуль зависимости
        Assert.Equal(new[] { "app.sh", "data/a.txt", "data/b.txt", "user.ini" },
            product.Modules[0].Directories.SelectMany(a => a.Files).Select(a => a.RelPath.Replace('\\', '/')).Order());
        Assert.Equal("Dep.Pkg.dll", Assert.Single(product.Modules[1].Directories.Single().Files).RelPath);
        var main = product.Modules[0];
        Assert.Same(main.Directories[0].Files.Single(a => a.RelPath == "app.sh"), Assert.Single(main.Features.OfType<DesktopLinkFeature>()).File);
        Assert.Equal("user.ini", Assert.Single(main.Features.OfType<KeepFileOnUpdateFeature>()).RelPath);

        // одинаковые файлы — один блоб; каждый блоб — zip с единственной записью исходного файла
        Assert.Equal(4, product.Blobs!.Count);
        // Pairs each Main file with the source folder and the Deps file with the package folder,
        // to compare every unzipped entry with its original bytes.
        foreach (var (file, folder) in main.Directories[0].Files.Select(a => (a, source)).Append((product.Modules[1].Directories[0].Files[0], package)))
        {
            var blobPath = new FileInfo(Path.Combine(output, "1.2.0", file.Hash));
            // Assert.Same shows the deserializer links each file to the very Blob instance stored
            // under its hash in Blobs.
            Assert.Same(product.Blobs[file.Hash], file.Blob);
            // Blob holds the length and SHA-1 of the zipped file on disk, while file.Hash names
            // both that file and its single zip entry.
            Assert.Equal((file.Blob!.Length, file.Blob.Hash), (blobPath.Length, blobPath.GetSHA1String()));
            using var zip = ZipFile.OpenRead(blobPath.FullName);
            using var content = new MemoryStream();
            await Assert.Single(zip.Entries, a => a.Name == file.Hash).Open().CopyToAsync(content);
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, file.RelPath)), content.ToArray());
        }

        var productRef = JsonSerializer.Deserialize<ProductRef>(File.ReadAllText(Path.Combine(output, "product.1.2.0.json")))!;
        Assert.Equal(("Demo", "Demo", guid, "1.2.0"), (productRef.Code, productRef.Title, productRef.Guid, productRef.Version));
    }

    [Fact]
    public async Task ImportModule_TakesTheModuleAndItsBlobsFromTheServedProduct()
    {
        // Lib is composed into the server root first, without Verify; App then imports its Core
        // module through the cloud source with an intermediate folder.
        var root = Path.Combine(_dir, "server");
        var source = Write("lib", ("core.dll", "core"), ("docs/core.txt", "doc"));
        using (var libHost = ComposerHost())
        {
            var lib = libHost.Services.CreateInstance<ProductComposer>(new ProductComposerOptions { OutputPath = Path.Combine(root, "Lib") })
                .Configure("Lib", Guid.NewGuid(), p => p.Version("1.0").ContentModule("Core", "{targetPath}", source));
            await lib.ExecuteAsync(CancellationToken.None);
        }

        using var server = new StaticFileServer(root);
        using var host = ComposerHost(server.Uri, Path.Combine(_dir, "intermediate"));
        var output = Path.Combine(_dir, "out");
        var composer = host.Services.CreateInstance<ProductComposer>(new ProductComposerOptions { OutputPath = output })
            .Configure("App", Guid.NewGuid(), p => p.Version("2.0").ImportModule("Lib", "1.0", "Core", title: "Core"));
        composer.Verify();
        await composer.ExecuteAsync(CancellationToken.None);

        var product = JsonProductSerializer.Deserialize(File.ReadAllText(Path.Combine(output, "2.0", "product.json")));
        var module = Assert.Single(product.Modules);
        Assert.Equal(("Core", "Core"), (module.Code, module.Title));
        var files = module.Directories.Single().Files;
        Assert.Equal(2, files.Count);
        foreach (var file in files)
        {
            var served = Path.Combine(root, "Lib", "1.0", file.Hash);
            Assert.Equal(new FileInfo(served).GetSHA1String(), file.Blob!.Hash);
            // Imported blobs are copied byte for byte, not recomposed.
            Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(Path.Combine(output, "2.0", file.Hash)));
        }
        // Both lists are sorted, so only the set of requests matters: Lib's 1.0 product.json, its
        // 1.0 reference and each blob once; no unversioned product.json is requested since the
        // version is given.
        Assert.Equal(new[] { "/Lib/1.0/product.json", "/Lib/product.1.0.json" }.Concat(files.Select(a => "/Lib/1.0/" + a.Hash)).Order(), server.Requests.Order());
    }

    [Fact]
    public void Verify_RefusesOneHashWithTwoSizes()
    {
        // Equal content gives a.txt and b.txt one hash; raising b.txt's Length after the first
        // Verify leaves that hash with two sizes, which the second Verify refuses, naming both
        // files.
        var source = Write("src", ("a.txt", "same"), ("b.txt", "same"));
        using var host = ComposerHost();
        var composer = host.Services.CreateInstance<ProductComposer>(new ProductComposerOptions { OutputPath = Path.Combine(_dir, "out") })
            .Configure("Demo", Guid.NewGuid(), p => p.Version("1.0.0").ContentModule("Main", "{targetPath}", source));
        composer.Verify();

        // файл изменился после того, как его хэш был посчитан
        composer.Product.Modules[0].Directories[0].Files.Single(a => a.RelPath == "b.txt").Length++;

        var error = Assert.Throws<InvalidOperationException>(composer.Verify);
        Assert.Contains("a.txt", error.Message);
        Assert.Contains("b.txt", error.Message);
    }
}
