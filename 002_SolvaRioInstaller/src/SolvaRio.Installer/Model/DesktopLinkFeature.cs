/*
 * Text settings of a link to a module file; the target directory and file come from
 * FileReferenceEntity.
 */
namespace SolvaRio.Installer.Model;

public class DesktopLinkFeature : FileReferenceEntity, IFeature
{
	public string? Caption { get; set; }
	public string? BackupCaption { get; set; }
	public string? LinkSubDirectory { get; set; }
	public string? Description { get; set; }
	public string? WorkingDirectory { get; set; }
	public string? Arguments { get; set; }
	public bool ForceCreate { get; set; }
}
