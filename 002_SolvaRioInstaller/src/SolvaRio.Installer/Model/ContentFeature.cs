/*
 * Feature with no data of its own; it only implements IFeature.
 */
namespace SolvaRio.Installer.Model;

public class ContentFeature : IFeature
{
	public ContentFeature() { }
}
