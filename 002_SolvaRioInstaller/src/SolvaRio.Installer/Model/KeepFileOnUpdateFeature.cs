namespace SolvaRio.Installer.Model;

/// <summary>
/// A file of the directory (given by <see cref="RelPath"/>) that an update keeps when the product no longer has it
/// </summary>
public class KeepFileOnUpdateFeature : FileReferenceEntity, IFeature
{
	public string RelPath { get; set; } = null!;
}
