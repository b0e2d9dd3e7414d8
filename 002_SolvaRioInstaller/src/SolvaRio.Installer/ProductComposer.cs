/*
 * Builds an installer product description through nested fluent builders and then writes it as
 * files to an output folder. Configure runs a caller's callback against a ProductBuilder, which
 * adds modules, directories, files, features and conditions. Local files are enumerated and
 * hashed, and imported modules are cloned from a product fetched through the blob source. Verify
 * checks the collected files, and ExecuteAsync turns them into blob commands, runs those commands
 * in order, then writes product.json and a product reference file. Configure must run first,
 * because Verify and ExecuteAsync both read the Product it sets.
 */
using SolvaRio.Installer.Commands;
using SolvaRio.Installer.Json;
using SolvaRio.Installer.Model;
using Microsoft.Extensions.Options;
using Polly;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolvaRio.Extensions;
using File = SolvaRio.Installer.Model.File;

namespace SolvaRio.Installer
{
    public class ProductComposer
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly CloudBlobSource _cloudBlobSource;
        private readonly ProductComposerOptions _options;
        /// <summary>
        /// Unwrapped once here; its IntermediatePath is the cache folder where imported blobs are
        /// downloaded before they are copied to the output.
        /// </summary>
        private readonly CloudBlobSourceOptions _cloudBlobSourceOptions;

        public ProductComposer(IServiceProvider serviceProvider, CloudBlobSource cloudBlobSource,
            IOptions<CloudBlobSourceOptions> cloudBlobSourceOptions, ProductComposerOptions options)
        {
            _serviceProvider = serviceProvider;
            _cloudBlobSource = cloudBlobSource;
            _options = options;
            _cloudBlobSourceOptions = cloudBlobSourceOptions.Value;
        }

        /// <summary>
        /// Null until Configure runs, so Verify or ExecuteAsync called before Configure fail on a
        /// null Product.
        /// </summary>
        public Product Product { get; private set; }

        /// <summary>
        /// The callback runs synchronously, and FormatVersion is assigned after it returns, so it
        /// always comes from the options and never from the builder. A second call replaces Product
        /// entirely. Returns this so Verify or ExecuteAsync can be chained.
        /// </summary>
        public ProductComposer Configure(string productCode, Guid guid, Action<ProductBuilder> configure)
        {
            if (productCode == null) throw new ArgumentNullException(nameof(productCode));
            if (configure == null) throw new ArgumentNullException(nameof(configure));

            var productBuilder = new ProductBuilder(_cloudBlobSource, productCode, guid);
            configure(productBuilder);

            this.Product = productBuilder.Product;
            this.Product.FormatVersion = _options.FormatVersion;

            return this;
        }

        public void Verify()
        {
            // Groups local source files by content hash and keeps only the groups whose members
            // have more than one distinct length. For example, a.dll and b.dll with equal hash H
            // but lengths 100 and 120 form one group with two lengths, so Verify throws. Identical
            // copies share one length and pass. ImportFile entries are skipped by OfType.
            var nonUniqueHashes = Product.Modules
                .SelectMany(a => a.Directories ?? Enumerable.Empty<Model.Directory>())
                .SelectMany(a => a.Files ?? Enumerable.Empty<Model.File>())
                .OfType<SourceFile>()
                .ToList()
                .GroupBy(a => a.Hash)
                .Where(a => a.DistinctBy(b => b.Length).Count() > 1)
                .ToList();


            if (nonUniqueHashes.Any())
            {
                // Only the first offending group is reported, naming the first and last file in
                // it.
                var nonUnique = nonUniqueHashes.First();
                throw new InvalidOperationException(
                    $"Files [{nonUnique.First().SourcePath}] and [{nonUnique.Last().SourcePath}] have same hash but different size.");
            }

            // Runs only after the hash check has passed.
            ProductVerifier.Execute(Product);
        }

        public async Task ExecuteAsync(CancellationToken ct)
        {
            // The versioned folder must exist before the pack and copy commands write blobs into
            // it and before WriteProductAsync opens product.json there.
            DirectoryExt.RecreateUnattended(
                new DirectoryInfo(Path.Combine(_options.OutputPath, Product.Version)));

            // Besides returning commands, this fills Product.Blobs and each file's Blob.
            // Product.json serializes those values, so this must happen before WriteProductAsync.
            var commands = CreateBlobsAndCommands();

            var commandIndex = 0;
            // Commands run one at a time in list order, and the order matters: copy commands read
            // files that download commands placed in the intermediate folder. The progress line
            // reads like "  3/10 <command>".
            foreach (var command in commands)
            {
                Console.WriteLine($"  {++commandIndex}/{commands.Count} {command}");
                await command.ExecuteAsync(ct);
            }

            await WriteProductAsync(ct);

            // The reference file is written last, outside the version folder, and it embeds the
            // icon when one is configured.
            await WriteProductRefAsync(ct);
        }

        private async Task WriteProductAsync(CancellationToken ct)
        {
            var directoryPath = Path.Combine(_options.OutputPath, Product.Version);

            // FileMode.Create overwrites an existing product.json. Serialization goes through
            // JsonProductSerializer, not the default JsonSerializer options used for the reference
            // file.
            await using var fs = new FileStream(Path.Combine(directoryPath, "product.json"), FileMode.Create);
            await JsonProductSerializer.SerializeAsync(fs, Product, ct);
        }

        private async Task WriteProductRefAsync(CancellationToken ct)
        {
            // Copies only the summary fields. Modules, blobs and properties are not part of the
            // reference.
            var productRef = new Model.ProductRef
            {
                Code = Product.Code,
                Title = Product.Title,
                Description = Product.Description,
                Guid = Product.Guid,
                Version = Product.Version,
                FormatVersion = Product.FormatVersion,
                VersionDate = Product.VersionDate,
                ProductCodeForLicensing = Product.ProductCodeForLicensing
            };

            // The icon is embedded only when a path is configured and a matching local source file
            // exists. If no file matches, the reference is written without an icon and no error is
            // raised.
            if (!string.IsNullOrEmpty(Product.IconRelativePath))
            {
                // Matches against each file's RelPath, which is relative to the directory's source
                // root, not its target path. The first match across all modules and directories
                // wins, and imported files are never considered.
                var iconFile = Product.Modules
                    .SelectMany(a => a.Directories ?? Enumerable.Empty<Model.Directory>())
                    .SelectMany(a => a.Files ?? Enumerable.Empty<Model.File>())
                    .OfType<SourceFile>()
                    .FirstOrDefault(x => x.RelPath.IsEqual(this.Product.IconRelativePath));

                if (iconFile != null)
                {
                    // The whole file is read into memory, and the stream stays open until the end
                    // of the try block, after the image built from it has been saved.
                    using var ms = new MemoryStream(System.IO.File.ReadAllBytes(iconFile.SourcePath));

                    try
                    {
                        Bitmap image;

                        // The comparison is exact and case-sensitive, so "app.ICO" takes the
                        // Image.FromStream branch instead.
                        if (Path.GetExtension(this.Product.IconRelativePath) == ".ico")
                        {
                            using var icon = new Icon(ms);
                            image = icon.ToBitmap();
                        }
                        else
                        {
                            // These two lines avoid GDI+ error caused by using image directly.
                            using var sourceImage = Image.FromStream(ms);
                            // Copying into a new Bitmap gives an image that no longer depends on
                            // sourceImage, so sourceImage can be disposed at the end of this
                            // block.
                            image = new Bitmap(sourceImage);
                        }

                        using var msTarget = new MemoryStream();
                        // Whichever branch produced the image, it is re-encoded as PNG, so the
                        // Base64 string always holds PNG bytes.
                        using (image)
                            image.Save(msTarget, ImageFormat.Png);
                        msTarget.Seek(0, SeekOrigin.Begin);
                        var strB64 = Convert.ToBase64String(msTarget.ToArray());

                        productRef.IconBase64Encoded = strB64;
                    }
                    catch (Exception e)
                    {
                        // The error is logged and rethrown with its stack intact, so no reference
                        // file is written when the icon cannot be decoded.
                        Console.WriteLine(e);
                        throw;
                    }
                }
            }

            // The name is derived from the version: version "1.2.3" gives
            // OutputPath/product.1.2.3.json, next to the folder OutputPath/1.2.3.
            await using var fs = new FileStream(Path.Combine(_options.OutputPath, $"product.{Product.Version}.json"),
                FileMode.Create);
            await JsonSerializer.SerializeAsync(fs, productRef, cancellationToken: ct);
        }

        /// <summary>
        /// Produces commands in three phases: one pack per distinct local hash, then a download per
        /// imported hash that is not cached, then a copy per imported hash. Along the way it
        /// assigns Product.Blobs and each file's Blob.
        /// </summary>
        private List<ICommand> CreateBlobsAndCommands()
        {
            var blobOutputPath = Path.Combine(_options.OutputPath, Product.Version);

            // Holds both SourceFile and ImportFile entries. Directories or files lists that are
            // null count as empty.
            var files = Product.Modules
                .SelectMany(a => a.Directories ?? Enumerable.Empty<Model.Directory>())
                .SelectMany(a => a.Files ?? Enumerable.Empty<Model.File>())
                .ToList();

            // Local files are deduplicated by hash, and the first file of each group is packed.
            // For example, hashes H1, H1, H2 give two blobs and two BlobPackCommand instances. The
            // Blob is created empty here and handed to the command's Init together with the output
            // folder.
            var blobsPackCommands = files
                .OfType<SourceFile>()
                .GroupBy(a => a.Hash)
                .Select(a => (a.Key, new Blob(), a.ToList()))
                .Select(a => (a.Key, a.Item2, a.Item3, _serviceProvider.CreateInstance<BlobPackCommand>().Init(a.Item2, a.Item3.First(), blobOutputPath)))
                .ToList();


            // Assigning, rather than merging, replaces any earlier Blobs. Group keys are unique,
            // so ToDictionary cannot hit a duplicate.
            Product.Blobs = blobsPackCommands.ToDictionary(a => a.Key, a => a.Item2);

            // The ??= keeps any Blob a file already has. An imported file whose hash equals a
            // local file's hash gets that local blob here, so no download or copy is created for
            // it.
            files.ForEach(a => { a.Blob ??= Product.Blobs.TryGetValue(a.Hash, out var b) ? b : null; });

            // Only imported files still lacking a blob remain. They are grouped by hash, and Hash
            // and Length are taken from the source product's blob for that key. Indexing throws
            // KeyNotFoundException if the source product has no such blob. Each group also gets a
            // copy command from the intermediate folder to the output folder.
            var importBlobs = files
                .Where(a => a.Blob == null)
                .OfType<ImportFile>()
                .ToList()
                .GroupBy(a => a.Hash)
                .Select(a => (a.Key, new Blob { Hash = a.First().SourceProduct.Blobs[a.Key].Hash, Length = a.First().SourceProduct.Blobs[a.Key].Length }, a.ToList()))
                .Select(a =>
                {
                    // The cached file is named after the hash, for example IntermediatePath/H.
                    var path = Path.Combine(this._cloudBlobSourceOptions.IntermediatePath, a.Item1);
                    var info = new FileInfo(path);

                    // A cached file is reused only when it exists and both its length and its hash
                    // equal the expected blob. For example, a 500-byte cache file whose hash
                    // matches a 500-byte blob yields null, so no download is created. Any mismatch
                    // produces a download command.
                    return (a.Item1, a.Item2, a.Item3, info.Exists && info.Length == a.Item2.Length && info.GetSHA1String() == a.Item2.Hash ? null : _cloudBlobSource.CreateBlobDownloadCommand(a.Item3.First().SourceProduct, a.Item1, a.Item2, path));
                })
                .Select(a => (a.Item1, a.Item2, a.Item3, a.Item4, _serviceProvider.CreateInstance<BlobCopyCommand>().Init(Path.Combine(this._cloudBlobSourceOptions.IntermediatePath, a.Item1), Path.Combine(blobOutputPath, a.Item1))))
                .ToList();

            // No key collides here: these hashes were not in Blobs, otherwise the files would have
            // received a blob at the earlier step.
            importBlobs.ForEach(a => Product.Blobs.Add(a.Item1, a.Item2));

            var res = new List<ICommand>();
            // Packs come first, then downloads, then copies, so every intermediate file exists
            // before it is copied.
            res.AddRange(blobsPackCommands.Select(a => a.Item4).OfType<ICommand>());
            res.AddRange(importBlobs.Where(a => a.Item4 != null).Select(a => a.Item4));
            res.AddRange(importBlobs.Where(a => a.Item5 != null).Select(a => a.Item5));

            return res;
        }

        /// <summary>
        /// Wraps one target Directory. Files adds a whole source tree, and File adds one file from
        /// a tree. Both append to the same list, so repeated calls accumulate entries.
        /// </summary>
        public class DirectoryBuilder
        {
            public ModuleBuilder ModuleBuilder { get; }

            public Model.Directory Directory { get; }

            public DirectoryBuilder(ModuleBuilder moduleBuilder, string targetPath)
            {
                ModuleBuilder = moduleBuilder;
                Directory = new Model.Directory
                {
                    TargetPath = targetPath
                };
            }

            /// <summary>
            /// Every file under sourcePath is added, not only the ones configured in the callback.
            /// The callback may already have filled the list through FilesBuilder.File, and in that
            /// case PopulateFileList does nothing.
            /// </summary>
            public DirectoryBuilder Files(string sourcePath, Action<FilesBuilder> configure)
            {
                if (sourcePath == null) throw new ArgumentNullException(nameof(sourcePath));
                if (configure == null) throw new ArgumentNullException(nameof(configure));

                if (!System.IO.Directory.Exists(sourcePath))
                    throw new DirectoryNotFoundException($"Directory \"{sourcePath}\" was not found");

                var filesBuilder = new FilesBuilder(this, sourcePath);
                configure(filesBuilder);

                filesBuilder.PopulateFileList();

                (Directory.Files ?? (Directory.Files = new List<Model.File>())).AddRange(filesBuilder.Files);

                return this;
            }

            /// <summary>
            /// Existence is checked on the combined path, but the error message names only
            /// sourcePath. A null relPath makes Path.Combine throw ArgumentNullException.
            /// </summary>
            public DirectoryBuilder File(string sourcePath, string relPath, Action<FileBuilder> configure)
            {
                if (sourcePath == null) throw new ArgumentNullException(nameof(sourcePath));
                if (configure == null) throw new ArgumentNullException(nameof(configure));

                if (!System.IO.File.Exists(System.IO.Path.Combine(sourcePath, relPath)))
                    throw new FileNotFoundException($"File \"{sourcePath}\" was not found");

                var filesBuilder = new FilesBuilder(this, sourcePath);
                // The whole tree is still enumerated and hashed before the list is narrowed to the
                // one matching path.
                filesBuilder.PopulateSingleFile(relPath);

                // SingleOrDefault yields null when nothing matches. The FileBuilder then throws
                // FileNotFoundException from any action that checks the file.
                var fileBuilder = new FileBuilder(filesBuilder, filesBuilder.Files.SingleOrDefault(a => a.RelPath.IsEqualRelPath(relPath)), relPath);
                configure(fileBuilder);

                (Directory.Files ?? (Directory.Files = new List<Model.File>())).AddRange(filesBuilder.Files);

                return this;
            }

            public DirectoryBuilder KeepFiles()
            {
                // Relies on Features already existing. ContentModule and ProcessingModule create
                // it before their callbacks run.
                ModuleBuilder.Module.Features.Add(new KeepFilesOnUpdateFeature { Directory = Directory });

                return this;
            }
        }

        /// <summary>
        /// Configures features for one file. The builder chain is reached upward through
        /// FilesBuilder, so ProductBuilder and ModuleBuilder here are the ones that own this file.
        /// </summary>
        public class FileBuilder
        {
            private readonly string _relPath;
            private readonly FileInfo _fileInfo;

            public ProductBuilder ProductBuilder => ModuleBuilder.ProductBuilder;

            public ModuleBuilder ModuleBuilder => DirectoryBuilder.ModuleBuilder;

            public DirectoryBuilder DirectoryBuilder => FilesBuilder.DirectoryBuilder;

            public FilesBuilder FilesBuilder { get; }

            public Model.File File { get; }

            public FileBuilder(FilesBuilder filesBuilder, Model.File file, string relPath)
            {
                this.FilesBuilder = filesBuilder;
                File = file;
                _relPath = relPath;

                if (file != null)
                {
                    // The cast holds because FilesBuilder only creates SourceFile entries.
                    _fileInfo = new FileInfo(((SourceFile)File).SourcePath);
                }
            }

            public FileBuilder ProjectVersion()
            {
                // Existence is checked on disk at call time, not only when the builder was
                // created.
                ThrowIfFileNotExists();

                var versionInfo = FileVersionInfo.GetVersionInfo(_fileInfo.FullName);
                // Reads the file's version resource. A file without a FileVersion passes null and
                // Version throws ArgumentNullException, and a product whose version was already
                // set throws InvalidOperationException.
                ProductBuilder.Version(versionInfo.FileVersion);

                return this;
            }

            public FileBuilder ProductEntrypoint(bool isPublic = true, string arguments = null)
            {
                ThrowIfFileNotExists();

                // The entry point is the directory's target path joined with the relative path.
                // For example, "bin" and "tool.exe" give bin\tool.exe on Windows.
                ProductBuilder.ProductEntrypoint(System.IO.Path.Combine(DirectoryBuilder.Directory.TargetPath, _relPath), isPublic,
                    arguments);

                return this;
            }

            public FileBuilder DesktopLink(string caption, Action<DesktopLinkFeature> configure = null)
            {
                ThrowIfFileNotExists();

                var desktopLinkFeature = new DesktopLinkFeature
                {
                    Directory = DirectoryBuilder.Directory,
                    File = File,
                    Caption = caption,
                    Description = caption
                };

                // The callback runs after the defaults are filled in, so it can override Caption,
                // Description, Directory or File.
                configure?.Invoke(desktopLinkFeature);

                (ModuleBuilder.Module.Features ?? (ModuleBuilder.Module.Features = new List<IFeature>())).Add(desktopLinkFeature);

                return this;
            }

            public FileBuilder StartMenuLink(string caption, Action<StartMenuLinkFeature> configure = null)
            {
                ThrowIfFileNotExists();

                var startMenuLinkFeature = new StartMenuLinkFeature
                {
                    Directory = DirectoryBuilder.Directory,
                    File = File,
                    Caption = caption,
                    Description = caption
                };

                configure?.Invoke(startMenuLinkFeature);

                (ModuleBuilder.Module.Features ?? (ModuleBuilder.Module.Features = new List<IFeature>())).Add(startMenuLinkFeature);

                return this;
            }

            public FileBuilder Service(string caption, Action<ServiceFeature> configure = null)
            {
                ThrowIfFileNotExists();

                var serviceFeature = new ServiceFeature
                {
                    Directory = DirectoryBuilder.Directory,
                    File = File,
                    Caption = caption,
                    Description = caption
                };

                configure?.Invoke(serviceFeature);

                (ModuleBuilder.Module.Features ?? (ModuleBuilder.Module.Features = new List<IFeature>())).Add(serviceFeature);

                return this;
            }

            public FileBuilder RunOnInstall(string arguments)
            {
                ThrowIfFileNotExists();

                // Unlike the link and service methods, this one takes no configure callback.
                var runOnInstallFeature = new RunOnInstallFeature
                {
                    Directory = DirectoryBuilder.Directory,
                    File = File,
                    Arguments = arguments,
                };

                (ModuleBuilder.Module.Features ?? (ModuleBuilder.Module.Features = new List<IFeature>())).Add(runOnInstallFeature);

                return this;
            }

            public FileBuilder ModuleCondition(string path)
            {
                ThrowIfFileNotExists();

                // The file condition records this file together with the given path.
                var fileCondition = new FileCondition
                {
                    Directory = DirectoryBuilder.Directory,
                    File = File,
                    TargetPath = path
                };

                (ModuleBuilder.Module.Conditions ?? (ModuleBuilder.Module.Conditions = new List<ICondition>())).Add(fileCondition);

                return this;
            }

            public FileBuilder KeepFile()
            {
                // Does not check that the file exists, and identifies the file by its relative
                // path only. It requires Features to be non-null on the module.
                ModuleBuilder.Module.Features.Add(new KeepFileOnUpdateFeature
                {
                    Directory = DirectoryBuilder.Directory,
                    RelPath = _relPath
                });

                return this;
            }

            private void ThrowIfFileNotExists()
            {
                // _fileInfo is null when the file was not found among the enumerated files, so the
                // relative path is reported instead of a full path.
                if (_fileInfo == null || !_fileInfo.Exists)
                {
                    throw new FileNotFoundException(_fileInfo?.FullName ?? _relPath);
                }
            }
        }

        /// <summary>
        /// Lazily enumerates a source tree into SourceFile entries, at most once per instance.
        /// </summary>
        public class FilesBuilder
        {
            private string _sourcePath;

            public DirectoryBuilder DirectoryBuilder { get; }

            public List<Model.File> Files { get; private set; }

            public FilesBuilder(DirectoryBuilder directoryBuilder, string sourcePath)
            {
                DirectoryBuilder = directoryBuilder;
                _sourcePath = sourcePath;
            }

            internal void PopulateSingleFile(string relPath)
            {
                PopulateFileList();
                // Replaces the list with the matching entries. Because Files is now non-null,
                // later PopulateFileList calls keep this narrowed list.
                Files = Files.Where(a => a.RelPath.IsEqualRelPath(relPath)).ToList();
            }

            internal void PopulateFileList()
            {
                // A non-null list means enumeration already happened, so the tree is never
                // rescanned or rehashed.
                if (Files != null)
                    return;

                Files = new List<Model.File>();
                var dirInfo = new DirectoryInfo(_sourcePath);
                // Recurses into every subfolder. The order follows EnumerateFiles and is not
                // sorted.
                foreach (var fileInfo in dirInfo.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    var file = new SourceFile
                    {
                        SourcePath = fileInfo.FullName,
                        RelPath = Path.GetRelativePath(_sourcePath, fileInfo.FullName),
                        Length = fileInfo.Length,
                        Hash = fileInfo.GetSHA1String()
                    };

                    Files.Add(file);
                }
            }

            /// <summary>
            /// Only configures one entry. Adding entries to the directory happens later in
            /// DirectoryBuilder.Files.
            /// </summary>
            public FilesBuilder File(string relPath, Action<FileBuilder> configure)
            {
                if (relPath == null) throw new ArgumentNullException(nameof(relPath));
                if (configure == null) throw new ArgumentNullException(nameof(configure));

                PopulateFileList();

                var fileBuilder = new FileBuilder(this, Files.SingleOrDefault(a => a.RelPath.IsEqualRelPath(relPath)), relPath);
                configure(fileBuilder);

                return this;
            }
        }

        /// <summary>
        /// Has no local path. Its bytes come from SourceProduct's blob for its hash, which
        /// CreateBlobsAndCommands resolves.
        /// </summary>
        public class ImportFile : Model.File
        {
            public Product SourceProduct { get; set; }
        }

        public class ModuleBuilder
        {
            internal ProductBuilder ProductBuilder { get; }

            internal Model.Module Module { get; }

            public ModuleBuilder(ProductBuilder productBuilder, string moduleCode)
            {
                ProductBuilder = productBuilder;
                Module = new Model.Module
                {
                    Code = moduleCode
                };
            }

            public ModuleBuilder Directory(string targetPath, Action<DirectoryBuilder> configure)
            {
                if (targetPath == null) throw new ArgumentNullException(nameof(targetPath));
                if (configure == null) throw new ArgumentNullException(nameof(configure));

                var directoryBuilder = new DirectoryBuilder(this, targetPath);
                (Module.Directories ?? (Module.Directories = new List<Model.Directory>())).Add(directoryBuilder.Directory);

                configure(directoryBuilder);

                return this;
            }

            public ModuleBuilder Disable()
            {
                Module.Status = ModuleStatus.Disabled;
                return this;
            }

            public ModuleBuilder Required()
            {
                Module.Status = ModuleStatus.Required;
                return this;
            }

            public ModuleBuilder Title(string title)
            {
                if (title == null) throw new ArgumentNullException(nameof(title));
                // Title and Description can each be set only once per module.
                if (Module.Title != null)
                    throw new InvalidOperationException("Title already configured");
                Module.Title = title;
                return this;
            }

            public ModuleBuilder Description(string description)
            {
                if (description == null) throw new ArgumentNullException(nameof(description));
                if (Module.Description != null)
                    throw new InvalidOperationException("Description already configured");
                Module.Description = description;
                return this;
            }

            public ModuleBuilder DriverCondition(string deviceId, string minimalVersion)
            {
                // The parsed value is discarded. Parsing only rejects malformed strings: "1.2.0"
                // passes, while "abc" throws FormatException, and null throws
                // ArgumentNullException. The original string is what gets stored.
                var minVersion = new Version(minimalVersion); //validate

                var driverCondition = new DriverCondition()
                {
                    DeviceId = deviceId,
                    MinimalVersion = minimalVersion,
                };


                (Module.Conditions ?? (Module.Conditions = new List<ICondition>())).Add(driverCondition);

                return this;
            }

            public ModuleBuilder FileContainsCondition(string path, string textInFile = null)
            {
                var fileCondition = new FileContainsCondition()
                {
                    Path = path,
                    TextInFile = textInFile,
                };


                (Module.Conditions ?? (Module.Conditions = new List<ICondition>())).Add(fileCondition);

                return this;
            }

            public ModuleBuilder UninstallMsi(string productName, string upgradeCode)
            {
                var feature = new UninstallMsiFeature()
                {
                    ProductName = productName,
                    UpgradeCode = upgradeCode
                };

                (Module.Features ?? (Module.Features = new List<IFeature>())).Add(feature);

                return this;
            }

            public ModuleBuilder UninstallDesktopDeployment(string productName, string upgradeCode)
            {
                var feature = new UninstallDesktopDeploymentFeature()
                {
                    ProductName = productName,
                    UpgradeCode = upgradeCode
                };

                (Module.Features ?? (Module.Features = new List<IFeature>())).Add(feature);

                return this;
            }

            public ModuleBuilder GrantFolderPermissions(string directory)
            {
                var feature = new GrantFolderPermissionsFeature
                {
                    Directory = directory
                };

                (Module.Features ?? (Module.Features = new List<IFeature>())).Add(feature);

                return this;
            }

            public ModuleBuilder RegisterAppInstallation()
            {
                var feature = new RegisterAppInstallationFeature();

                (Module.Features ?? (Module.Features = new List<IFeature>())).Add(feature);

                return this;
            }
        }

        public class ProductBuilder
        {
            private readonly IBlobSource _blobSource;

            internal Product Product { get; private set; }

            public ProductBuilder(IBlobSource blobSource, string productCode, Guid guid)
            {
                if (productCode == null) throw new ArgumentNullException(nameof(productCode));

                // VersionDate defaults to the UTC time the builder is created, and VersionDate can
                // override it.
                Product = new Product()
                {
                    Code = productCode,
                    Guid = guid,
                    VersionDate = DateTime.UtcNow
                };

                _blobSource = blobSource;
            }

            public ProductBuilder Version(string version)
            {
                if (version == null) throw new ArgumentNullException(nameof(version));
                if (Product.Version != null)
                    throw new InvalidOperationException("Version already configured");
                Product.Version = version;
                return this;
            }

            public ProductBuilder VersionDate(DateTime versionDate)
            {
                Product.VersionDate = versionDate;
                return this;
            }

            public ProductBuilder Title(string title)
            {
                if (title == null) throw new ArgumentNullException(nameof(title));
                if (Product.Title != null)
                    throw new InvalidOperationException("Title already configured");
                Product.Title = title;
                return this;
            }

            public ProductBuilder ProductCodeForLicensing(uint? productCodeForLicensing)
            {
                // Only a non-null value blocks a later call, so passing null leaves the code unset
                // and callable again.
                if (Product.ProductCodeForLicensing != null)
                    throw new InvalidOperationException("License code already configured");
                Product.ProductCodeForLicensing = productCodeForLicensing;
                return this;
            }

            public ProductBuilder Description(string description)
            {
                if (description == null) throw new ArgumentNullException(nameof(description));
                if (Product.Description != null)
                    throw new InvalidOperationException("Description already configured");
                Product.Description = description;
                return this;
            }

            public ProductBuilder ProductEntrypoint(string productEntrypoint, bool isPublic = true, string arguments = null)
            {
                if (productEntrypoint == null) throw new ArgumentNullException(nameof(productEntrypoint));
                if (Product.ProductEntrypoint != null)
                    throw new InvalidOperationException("Product entry point already configured");
                Product.ProductEntrypoint = productEntrypoint;
                Product.ProductEntrypointArguments = arguments;
                Product.IsPublicProductEntrypoint = isPublic;

                return this;
            }

            public ProductBuilder ProductIcon(string iconRelPath)
            {
                if (iconRelPath == null) throw new ArgumentNullException(nameof(iconRelPath));
                if (Product.IconRelativePath != null)
                    throw new InvalidOperationException("Icon already configured");
                Product.IconRelativePath = iconRelPath;

                return this;
            }

            public ProductBuilder PromptClosingBeforeUpdate()
            {
                Product.ProductUpdatePolicy = RunningProductUpdatePolicy.PromptClosing;

                return this;
            }

            public ProductBuilder AutoClosingBeforeUpdate()
            {
                Product.ProductUpdatePolicy = RunningProductUpdatePolicy.AutoClosing;

                return this;
            }

            public ProductBuilder Property(string key, string value)
            {
                if (key == null) throw new ArgumentNullException(nameof(key));
                if (value == null) throw new ArgumentNullException(nameof(value));

                // Keys are unique, so a repeated key throws instead of overwriting.
                if ((Product.Properties ?? (Product.Properties = new Dictionary<string, string>())).ContainsKey(key))
                {
                    throw new InvalidOperationException($"Property \"{key}\" already configured");
                }

                Product.Properties[key] = value;

                return this;
            }

            public ProductBuilder ContentModule(string moduleCode, Action<ModuleBuilder> configure)
            {
                if (moduleCode == null) throw new ArgumentNullException(nameof(moduleCode));
                if (configure == null) throw new ArgumentNullException(nameof(configure));

                var moduleBuilder = new ModuleBuilder(this, moduleCode);
                (moduleBuilder.Module.Features ?? (moduleBuilder.Module.Features = new List<IFeature>())).Add(new ContentFeature());
                (Product.Modules ?? (Product.Modules = new List<Model.Module>())).Add(moduleBuilder.Module);

                configure(moduleBuilder);

                return this;
            }

            public ProductBuilder ProcessingModule(string moduleCode, Action<DirectoryBuilder> configure, Action<ModuleBuilder> configureModule = null)
            {
                if (moduleCode == null) throw new ArgumentNullException(nameof(moduleCode));
                if (configure == null) throw new ArgumentNullException(nameof(configure));

                var moduleBuilder = new ModuleBuilder(this, moduleCode);
                (moduleBuilder.Module.Features ?? (moduleBuilder.Module.Features = new List<IFeature>())).Add(new ProcessingFeature());
                (Product.Modules ?? (Product.Modules = new List<Model.Module>())).Add(moduleBuilder.Module);

                // Module settings are applied before the single directory is built.
                configureModule?.Invoke(moduleBuilder);

                // The target path is derived from the module code. For example, "prep" gives
                // {installerTemp}\prep.
                var path = @"{installerTemp}\" + moduleCode;
                moduleBuilder.Directory(path, configure);

                return this;
            }

            public ProductBuilder ImportModule(string productCode, string productVersion, string moduleCode, string title = null, string description = null, ModuleStatus? moduleStatus = null,
                List<ICondition> conditions = null)
            {
                // Blocks synchronously on the blob source, so the reference and the product are
                // loaded before the module is copied.
                var productRef = _blobSource.GetProductRefAsync(productCode, productVersion).GetAwaiter().GetResult();
                var importProduct = _blobSource.GetProductAsync(productRef).GetAwaiter().GetResult();

                // The serialize and deserialize round trip makes a separate copy, so the edits
                // below do not touch importProduct. Single throws if no module, or more than one
                // module, has this code.
                var module = JsonSerializer.Deserialize<Model.Module>(
                    JsonSerializer.Serialize(importProduct.Modules
                        .Single(a => a.Code == moduleCode), JsonProductSerializer.Options), JsonProductSerializer.Options);

                // Each override applies only when it is non-null; otherwise the imported value is
                // kept.
                module.Title = title ?? module.Title;
                module.Description = description ?? module.Description;
                module.Status = moduleStatus ?? module.Status;
                module.Conditions = conditions ?? module.Conditions;

                foreach (var dir in module.Directories ?? Enumerable.Empty<Model.Directory>())
                {
                    if (dir.Files != null)
                    {
                        var files = new List<Model.File>();
                        foreach (var file in dir.Files)
                        {
                            // Files become ImportFile entries that carry hash, length and source
                            // product. Their blobs are resolved later in CreateBlobsAndCommands.
                            files.Add(new ImportFile
                            {
                                RelPath = file.RelPath,
                                Length = file.Length,
                                Hash = file.Hash,
                                SourceProduct = importProduct
                            });
                        }

                        dir.Files = files;
                    }
                }

                (Product.Modules ?? (Product.Modules = new List<Model.Module>())).Add(module);

                // Runs after the module has been added to this product's module list.
                JsonProductSerializer.ResolveReferences(this.Product, module);

                return this;
            }

            public ProductBuilder RequiredProduct(string productCode, string productVersion)
            {
                if (productCode == null) throw new ArgumentNullException(nameof(productCode));
                if (productVersion == null) throw new ArgumentNullException(nameof(productVersion));

                // A required product can be set only once.
                if (Product.RequiredProduct != null)
                    throw new InvalidOperationException("Version already configured");

                Product.RequiredProduct = new RequiredProduct
                {
                    ProductCode = productCode,
                    ProductVersion = productVersion
                };
                return this;
            }
        }
        /// <summary>
        /// A file taken from the local disk. SourcePath is read for hashing, packing and icon
        /// embedding, and it is not part of the public surface.
        /// </summary>
        public class SourceFile : Model.File
        {
            internal string SourcePath { get; set; }
        }
    }
}
