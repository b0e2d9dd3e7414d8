namespace SolvaRio.Installer.Model;

/// <summary>
/// An update keeps all the files of the directory that the product no longer has
/// </summary>
public class KeepFilesOnUpdateFeature : FileReferenceEntity, IFeature
{
}
