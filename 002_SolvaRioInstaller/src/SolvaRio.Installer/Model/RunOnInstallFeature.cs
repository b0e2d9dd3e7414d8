/*
 * A file-referencing feature with optional arguments; its references resolve after deserializing.
 */
namespace SolvaRio.Installer.Model;

public class RunOnInstallFeature : FileReferenceEntity, IFeature
{
	public string? Arguments { get; set; }
}
