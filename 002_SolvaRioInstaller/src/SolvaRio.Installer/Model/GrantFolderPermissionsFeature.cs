/*
 * Feature that carries a single directory path string.
 */
namespace SolvaRio.Installer.Model;

public class GrantFolderPermissionsFeature : IFeature
{
	public string Directory { get; set; } = null!;
}
