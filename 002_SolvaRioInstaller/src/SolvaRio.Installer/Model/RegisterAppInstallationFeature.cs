/*
 * A settings-free feature, matched by its class name in the feature converter.
 */
namespace SolvaRio.Installer.Model;

public class RegisterAppInstallationFeature : IFeature
{
	public RegisterAppInstallationFeature() { }
}
