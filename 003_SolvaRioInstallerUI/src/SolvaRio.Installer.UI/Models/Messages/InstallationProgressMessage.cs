/*
 * Pairs a product code with the InstallProcessState object describing its progress.
 */
using SolvaRio.Installer.UI.Models;

namespace SolvaRio.Installer.UI.Models.Messages;

public class InstallationProgressMessage
{
    public string ProductCode { get; set; }
    
    public InstallProcessState State { get; set; }
}
