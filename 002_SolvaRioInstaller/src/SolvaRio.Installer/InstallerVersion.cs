/*
 * Accepts only the exact strings "1.1" and "1.0"; anything else, including null, throws
 * InstallerException.
 */
using System.Linq;

namespace SolvaRio.Installer;

public static class InstallerVersion
{
    public static void Validate(string version)
    {
        if (version != FormatVersion && CompatibleFormatVersions.All(a => a != version))
            throw new InstallerException("Installer outdated");
    }

    public static string FormatVersion { get; } = "1.1";
    public static string[] CompatibleFormatVersions { get; } = new[] { "1.0" };
}
