/*
 * A feature with no settings, created by name in the feature converter.
 */
namespace SolvaRio.Installer.Model;

public class ProcessingFeature : IFeature
{
	public ProcessingFeature() { }
}
