using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SolvaRio.Diagnostics;

/// <summary>
/// Diagnostics of the component <typeparamref name="T"/>
/// </summary>
public class Diagnostics<T> : DiagnosticsBase
{
    /// <summary>
    /// The component name is the full type name of T, and it prefixes every activity name.
    /// </summary>
    public Diagnostics(ActivitySource source, LoggerActivityListener listener, ILogger<T> logger)
        : base(source, listener, typeof(T).FullName!, logger)
    {
    }
}
