/*
 * Marker interface for module features; it declares no members.
 */
namespace SolvaRio.Installer.Model;

public interface IFeature
{
}
