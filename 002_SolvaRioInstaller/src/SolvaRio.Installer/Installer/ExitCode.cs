namespace SolvaRio.Installer;

/// <summary>
/// Exit codes of the console installer. 0 is success; 1 is left to results such as "an update is available".
/// </summary>
public enum ExitCode
{
    GeneralError = 2,
    UnhandledError = 3,
    AlreadyRunnig = 4,
}
