// Пример компоновщика продукта: папка файлов -> публикуемый вывод в <output>/<code>/
// (zip-блобы и product.json в <version>/, product.<version>.json рядом).
// dotnet run --project examples/ComposerExample -- <code> <version> <sourceFolder> <outputFolder> <targetPath> <entryPoint> [keepFile ...]
using Microsoft.Extensions.Hosting;
using SolvaRio.Extensions;
using SolvaRio.Installer;

// Composes a product from a source folder into <output>/<code>: the six positional arguments name
// the product and its paths, and any further arguments list files to keep. A host configured for
// composing supplies the ProductComposer, which is configured, verified and then executed, in that
// order.
if (args.Length < 6)
{
    Console.Error.WriteLine("usage: <code> <version> <sourceFolder> <outputFolder> <targetPath> <entryPoint> [keepFile ...]");
    return 2;
}

// Source and output become absolute paths against the current directory, while targetPath and
// entryPoint are passed on unchanged.
var (code, version, source, output, targetPath, entryPoint) = (args[0], args[1], Path.GetFullPath(args[2]), Path.GetFullPath(args[3]), args[4], args[5]);

using var host = Host.CreateDefaultBuilder().ConfigureComposer().Build();
var composer = host.Services.CreateInstance<ProductComposer>(new ProductComposerOptions { OutputPath = Path.Combine(output, code) });

composer.Configure(code, Guid.NewGuid(), p => p
    .Version(version)
    .Title(code)
    .Property("targetPath", targetPath)
    .Property("installerTemp", Path.Combine(Path.GetTempPath(), "SolvaRio.Installer", code))
    .ContentModule("Main", "{targetPath}", source, files =>
    {
        files.File(entryPoint, f => f.ProductEntrypoint());
        // Arguments from the seventh on are keep files, so "... main.exe app.cfg" marks app.cfg
        // with KeepFile.
        foreach (var keepFile in args.Skip(6))
            files.File(keepFile, f => f.KeepFile());
    }));

composer.Verify();
await composer.ExecuteAsync(CancellationToken.None);
Console.WriteLine($"Composed {code} {version} into {Path.Combine(output, code)}");
return 0;
