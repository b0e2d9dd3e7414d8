/*
 * A feature holding a product name and an upgrade code, both non-nullable strings.
 */
namespace SolvaRio.Installer.Model;

public class UninstallDesktopDeploymentFeature : IFeature
{
	public string ProductName { get; set; } = null!;
	public string UpgradeCode { get; set; } = null!;
}
