/*
 * Produces the command lists that remove an installed product, one list per module feature, for
 * the ProductHandler base to run. For content, each module directory on disk is scanned
 * recursively. Files declared by other modules are left alone. Every other file is deleted unless
 * a keep-on-update rule protects it, and then the directory itself is queued for deletion if
 * empty. Link features yield delete commands with interpolated captions, services are stopped then
 * uninstalled, and app registration is removed by product title. Processing, run-on-install, MSI,
 * deployment and permission features and the cache produce empty lists.
 */
using SolvaRio.Installer.Commands;
using SolvaRio.Installer.Model;
using SolvaRio.Extensions;
using File = SolvaRio.Installer.Model.File;
using Directory = SolvaRio.Installer.Model.Directory;
using Microsoft.Extensions.Logging;

namespace SolvaRio.Installer
{
    public class ProductUninstaller : ProductHandler
    {
        public ProductUninstaller(IServiceProvider serviceProvider, ILogger logger,
            ICurrentUser currentUser, Product product, HandlerOptions options,
            LocalConfiguration localConfiguration, InstallerDiagnostics<ProductUninstaller> diag = null)
            : base(serviceProvider, logger, currentUser, product, options, localConfiguration, diag)
        {
        }

        protected override Task<List<ICommand>> GetCommandsAsync(Module module, List<Module> modules,
            ContentFeature feature, CancellationToken ct)
        {
            var retList = new List<ICommand>();

            // Paths of files declared by every other module are collected so that shared files are
            // not deleted when this module is removed.
            var otherModules = modules.Where(x => x != module).ToList();
            var otherFiles = new List<string>();
            foreach (var otherModule in otherModules)
            {
                foreach (var otherDirectory in otherModule.Directories)
                {
                    // These strings are later matched against FileInfo.FullName with
                    // List.Contains, an exact case-sensitive comparison, so GetFilePath must yield
                    // the same full path format.
                    otherFiles.AddRange(otherDirectory.Files.Select(x => GetFilePath(otherModule, otherDirectory, x)));
                }
            }


            foreach (var dir in module.Directories)
            {
                // The directory object is built for every declared directory, even one that no
                // longer exists on disk.
                var di = new DirectoryInfo(GetDirectoryPath(module, dir));
                var files = dir.Files.ToList();
                if (di.Exists)
                {
                    // A KeepFilesOnUpdateFeature for this directory protects all undeclared files
                    // in it, while KeepFileOnUpdateFeature entries protect single relative paths.
                    var isOnUpdateKep = module.Features.OfType<KeepFilesOnUpdateFeature>().Any(a => a.Directory == dir);
                    var keepIndividual = module.Features.OfType<KeepFileOnUpdateFeature>().Where(a => a.Directory == dir)
                        .Select(a => a.RelPath).ToList();
                    // Enumerates what is actually on disk, including undeclared files, and pairs
                    // each file with its path relative to the directory root.
                    foreach (var f in di.EnumerateFiles("*", SearchOption.AllDirectories)
                                 .Where(x => !otherFiles.Contains(x.FullName))
                                 .Select(a => (FileInfo: a, Rel: Path.GetRelativePath(di.FullName, a.FullName))))
                    {
                        // A file is deleted if the module declares it (matched with
                        // IsEqualRelPath), or if no keep rule covers it. For example, declared
                        // "a.dll" is always deleted, while an extra "log.txt" survives only when
                        // the whole directory is kept or "log.txt" is listed. The individual keep
                        // list uses exact string comparison.
                        if (files.FindIndex(a => a.RelPath.IsEqualRelPath(f.Rel)) != -1 ||
                            (!isOnUpdateKep && !keepIndividual.Contains(f.Rel)))
                        {
                            retList.Add(ServiceProvider.CreateInstance<FileDeleteCommand>().Init(di.FullName, f.FileInfo.FullName));
                        }
                    }
                }

                // Added after all file deletes for this directory, so it runs once the directory
                // may have been emptied. It is added even when the directory does not exist.
                retList.Add(ServiceProvider.CreateInstance<EmptyDirectoryDeleteCommand>().Init(di.FullName));
            }

            return Task.FromResult(retList);
        }

        protected override Task<List<ICommand>> GetCommandsAsync(Module module, ProcessingFeature feature, CancellationToken ct)
        {
            return Task.FromResult(new List<ICommand>());
        }

        protected override Task<List<ICommand>> GetCommandsAsync(Module module, DesktopLinkFeature feature, CancellationToken ct)
        {
            var retList = new List<ICommand>();
            var command = ServiceProvider.CreateInstance<DesktopLinkDeleteCommand>();
            // Caption, backup caption and subdirectory are all resolved through InterpolateString
            // against this module before the delete command receives them.
            command.Caption = InterpolateString(module, feature.Caption);
            command.BackupCaption = InterpolateString(module, feature.BackupCaption);
            command.LinkSubDirectory = InterpolateString(module, feature.LinkSubDirectory);

            retList.Add(command);

            return Task.FromResult(retList);
        }

        protected override Task<List<ICommand>> GetCommandsAsync(Module module, StartMenuLinkFeature feature, CancellationToken ct)
        {
            var retList = new List<ICommand>();
            var command = ServiceProvider.CreateInstance<StartMenuLinkDeleteCommand>();
            command.Caption = InterpolateString(module, feature.Caption);
            command.BackupCaption = InterpolateString(module, feature.BackupCaption);
            command.LinkSubDirectory = InterpolateString(module, feature.LinkSubDirectory);

            retList.Add(command);
            return Task.FromResult(retList);
        }

        protected override Task<List<ICommand>> GetCommandsAsync(Module module, ServiceFeature feature, CancellationToken ct)
        {
            // Stop is listed before uninstall so the service is halted before it is removed; both
            // identify it by the feature caption.
            return Task.FromResult(new List<ICommand>
            {
                ServiceProvider.CreateInstance<ServiceStopCommand>().Init(feature.Caption),
                ServiceProvider.CreateInstance<ServiceUninstallCommand>().Init(feature.Caption)
            });
        }

        protected override Task<List<ICommand>> GetCommandsAsync(Module module, RunOnInstallFeature feature, CancellationToken ct)
        {
            return Task.FromResult(new List<ICommand>());
        }

        protected override Task<List<ICommand>> GetCommandsAsync(Module module, UninstallMsiFeature feature, CancellationToken ct)
        {
            return Task.FromResult(new List<ICommand>());
        }

        protected override Task<List<ICommand>> GetCommandsAsync(Module module, UninstallDesktopDeploymentFeature feature, CancellationToken ct)
        {
            return Task.FromResult(new List<ICommand>());
        }

        protected override Task<List<ICommand>> GetCommandsAsync(Module module, GrantFolderPermissionsFeature feature, CancellationToken ct)
        {
            return Task.FromResult(new List<ICommand>());
        }

        protected override Task<List<ICommand>> GetCommandsAsync(Module module, RegisterAppInstallationFeature feature, CancellationToken ct)
        {
            var retList = new List<ICommand>();
            var command = ServiceProvider.CreateInstance<UnregisterAppInstallationCommand>();
            // Unregistration is keyed on the product title, not on the module or feature.
            command.ProductName = Product.Title;
            retList.Add(command);
            return Task.FromResult(retList);
        }

        /// <summary>
        /// Uninstalling queues no cache deletion commands.
        /// </summary>
        protected override Task<List<ICommand>> GetCacheDeleteCommandAsync(CancellationToken ct)
        {
            return Task.FromResult(new List<ICommand>());
        }
    }
}
