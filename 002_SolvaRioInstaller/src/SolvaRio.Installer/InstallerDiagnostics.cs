/*
 * Shares one ActivitySource and its listener for the installer, both created once in the static
 * constructor. InstallerDiagnostics<T> gives DiagnosticsBase a logger typed to T, with T's full
 * name as the category. Get resolves from the service provider a Diagnostics<> closed over the
 * runtime type of the instance.
 */
using System;
using System.Diagnostics;
using SolvaRio.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SolvaRio.Installer;

public static class InstallerDiagnostics
{
    public const string SourceName = "SolvaRio.Installer";
    internal static readonly ActivitySource Source;
    internal static readonly LoggerActivityListener Listener;

    static InstallerDiagnostics()
    {
        Source = new(SourceName);
        Listener = new(Source);
    }

    public static IDiagnostics Get(IServiceProvider serviceProvider, object instance)
    {
        Type type = typeof(Diagnostics<>).MakeGenericType(instance.GetType());
        return (IDiagnostics)serviceProvider.GetService(type)!;
    }
}

public class InstallerDiagnostics<T> : DiagnosticsBase
{
    public InstallerDiagnostics(ILogger<T> logger) :
        base(InstallerDiagnostics.Source, InstallerDiagnostics.Listener, typeof(T).FullName, logger)
    {
    }
}
