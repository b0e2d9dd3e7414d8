/*
 * Registers installer flows by product code and hands them out on request. A lookup for an unknown
 * code builds and registers a default flow with the description, components and install-directory
 * steps, so later lookups for that code return the same flow.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolvaRio.Installer.UI.Models;

using SolvaRio.Installer.Model.Configuration;
using SolvaRio.Installer.UI.ViewModels.Steps;
using LocalConfiguration = SolvaRio.Installer.Model.Configuration.LocalConfiguration;

public class InstallerFlowContext
{
    private List<InstallerFlow> _installerFlows = new();

    public InstallerFlow GetInstallerFlowForProduct(string productCode)
    {
        var foundInstallFlow = _installerFlows
            .FirstOrDefault(x => x.ProductCode == productCode);

        return foundInstallFlow ?? AddDefaultInstallerFlow(productCode);
    }

    /// <summary>
    /// Does not check for an existing flow. A second flow with the same code is never returned by
    /// GetInstallerFlowForProduct, which takes the first match.
    /// </summary>
    public InstallerFlow AddInstallerFlow(string productCode)
    {
        var installerFlow = new InstallerFlow(this, productCode);
        _installerFlows.Add(installerFlow);

        return installerFlow;
    }

    public InstallerFlow AddDefaultInstallerFlow(string productCode)
    {
        var installerFlow = new InstallerFlow(this, productCode);
        _installerFlows.Add(installerFlow);

        installerFlow
            .AddStep<AppInfoStep>()
            .AddStep<ComponentsStep>()
            .AddStep<InstallDirectoriesStep>();

        return installerFlow;
    }
}
