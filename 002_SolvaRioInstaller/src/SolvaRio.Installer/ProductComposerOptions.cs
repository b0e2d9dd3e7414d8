/*
 * Product composition settings: output path, and a format version defaulting to the installer's.
 */
namespace SolvaRio.Installer;

public class ProductComposerOptions
{
	public string OutputPath { get; set; }
	public string FormatVersion { get; set; } = InstallerVersion.FormatVersion;
}
