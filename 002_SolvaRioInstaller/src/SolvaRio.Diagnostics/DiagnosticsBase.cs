using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SolvaRio.Diagnostics;

/// <summary>
/// Creates the activities of one component (<see cref="Name"/>) from an <see cref="ActivitySource"/>;
/// the <see cref="LoggerActivityListener"/> of the source writes them to the component's logger.
/// </summary>
public class DiagnosticsBase : IDiagnostics
{
    private readonly ActivitySource _source;
    private readonly LoggerActivityListener _listener;
    private readonly ILogger _logger;

    public DiagnosticsBase(ActivitySource source, LoggerActivityListener listener, string name, ILogger logger)
    {
        _source = source;
        _listener = listener;
        _logger = logger;
        Name = name;
    }

    public string Name { get; }

    public Activity? CreateActivity(string name, string displayName)
    {
        // Activity names are "<component>.<name>": a Name of "A.B" and a name of "Run" give
        // "A.B.Run".
        var activity = _source.CreateActivity(Name + "." + name, ActivityKind.Internal);
        // The source returns null when no listener samples it, so callers must accept a null
        // activity.
        if (activity == null)
        {
            return null;
        }

        activity.DisplayName = displayName;
        // The listener looks up this logger through a custom property when the activity starts and
        // when it stops.
        _listener.Attach(activity, _logger);
        return activity;
    }
}
