using System.Diagnostics;

namespace SolvaRio.Diagnostics;

/// <summary>
/// Implemented by DiagnosticsBase. The activity comes back unstarted so that callers can add tags
/// first.
/// </summary>
public interface IDiagnostics
{
    /// <summary>
    /// Creates a not yet started activity; null when nobody listens to the activity source
    /// </summary>
    Activity? CreateActivity(string name, string displayName);
}
