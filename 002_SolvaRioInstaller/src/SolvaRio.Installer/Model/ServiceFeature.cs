/*
 * A file-referencing feature with optional caption, description and recovery flag.
 */
namespace SolvaRio.Installer.Model;

public class ServiceFeature : FileReferenceEntity, IFeature
{
	public string? Caption { get; set; }
	public string? Description { get; set; }
	public bool? DefaultRecovery { get; set; }
}
