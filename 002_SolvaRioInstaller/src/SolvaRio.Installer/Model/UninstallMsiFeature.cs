/*
 * Same shape as the desktop deployment variant: a product name plus an upgrade code.
 */
namespace SolvaRio.Installer.Model;

public class UninstallMsiFeature : IFeature
{
	public string ProductName { get; set; } = null!;
	public string UpgradeCode { get; set; } = null!;
}
