/*
 * Reuses the ProductInstaller command generation for updates, but returns empty command lists for
 * desktop and start menu link features. As a result, an update creates or changes no shortcuts and
 * leaves any existing ones as they are. All other features go through the inherited installer
 * behaviour unchanged.
 */
using SolvaRio.Installer.Commands;
using SolvaRio.Installer.Model;
using Microsoft.Extensions.Logging;

namespace SolvaRio.Installer
{
    public class ProductUpdater : ProductInstaller
    {
        public ProductUpdater(IServiceProvider serviceProvider, ILogger<ProductInstaller> logger,
            ICurrentUser currentUser, Product product, HandlerOptions options,LocalConfiguration localConfiguration, InstallerDiagnostics<ProductInstaller> diag = null)
            : base(serviceProvider, logger, currentUser, product, options, localConfiguration, diag)
        {
        }

        protected override Task<List<ICommand>> GetCommandsAsync(Module module, DesktopLinkFeature feature, CancellationToken ct)
        {
            return Task.FromResult(new List<ICommand>());
        }

        protected override Task<List<ICommand>> GetCommandsAsync(Module module, StartMenuLinkFeature feature, CancellationToken ct)
        {
            return Task.FromResult(new List<ICommand>());
        }
    }    
}
