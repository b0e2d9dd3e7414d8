/*
 * Exception types for installer failures. Only PromptProductClosingException derives from
 * InstallerException, so catching InstallerException misses the already-running and not-downloaded
 * exceptions, which derive from Exception directly.
 */
using System;

namespace SolvaRio.Installer;

public class InstallerException : Exception
{
    public InstallerException(string message)
        : base(message)
    {
    }
}

public class InstallerAlreadyRunningException : Exception
{
    public InstallerAlreadyRunningException()
        : base("Installer is already running")
    { }

    public InstallerAlreadyRunningException(Exception innerException)
        : base("Installer is already running", innerException)
    {
    }
}

public class PromptProductClosingException : InstallerException
{
    public PromptProductClosingException(string message)
    : base(message)
    {
    }
}

public class InstallerExceptionNotDownloaded : Exception
{
    public InstallerExceptionNotDownloaded()
    : base("Can't start updating: not all necessary files have been downloading.")
    {
    }
}
