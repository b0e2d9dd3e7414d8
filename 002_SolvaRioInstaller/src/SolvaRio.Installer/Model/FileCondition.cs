namespace SolvaRio.Installer.Model;

/// <summary>
/// The module is installed when the file at <see cref="TargetPath"/> differs from the packed <see cref="FileReferenceEntity.File"/>
/// </summary>
public class FileCondition : FileReferenceEntity, ICondition
{
	public string TargetPath { get; set; } = null!;
}
