/*
 * Marker interface for module conditions; it declares no members.
 */
namespace SolvaRio.Installer.Model;

public interface ICondition
{
}
