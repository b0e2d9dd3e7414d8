/*
 * Defines an exception that carries a message saying a restart is required.
 */
namespace SolvaRio.Installer.WinServices;

public class RestartRequiredException : Exception
{
    public RestartRequiredException(string message) : base(message)
    {
    }
}
