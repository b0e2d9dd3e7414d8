/*
 * Turns the activities of one ActivitySource into log lines. The constructor registers a listener
 * that records every activity of that source, Attach stores a logger on an activity, and the start
 * and stop callbacks write to that logger.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace SolvaRio.Diagnostics;

/// <summary>
/// Listens to the activities of one <see cref="ActivitySource"/> and writes their start and stop
/// (with duration and tags) to the logger attached to each activity.
/// </summary>
public sealed class LoggerActivityListener
{
    /// <summary>
    /// Custom property key under which Attach stores the logger that both callbacks read.
    /// </summary>
    private const string LoggerProperty = "SolvaRio.Diagnostics.Logger";

    private readonly ActivitySource _source;
    private readonly ActivityListener _listener;

    public LoggerActivityListener(ActivitySource source)
    {
        _source = source;
        _listener = new ActivityListener
        {
            ShouldListenTo = s => ReferenceEquals(s, _source),
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllDataAndRecorded,
            ActivityStarted = OnStarted,
            ActivityStopped = OnStopped
        };
        ActivitySource.AddActivityListener(_listener);
    }

    public void Attach(Activity activity, ILogger logger)
    {
        activity.SetCustomProperty(LoggerProperty, logger);
    }

    private static void OnStarted(Activity activity)
    {
        // Attach must run before Start or this finds no logger, and the activity is not logged;
        // IsEnabled avoids formatting the tags when Trace is off.
        if (activity.GetCustomProperty(LoggerProperty) is ILogger logger && logger.IsEnabled(LogLevel.Trace))
        {
            logger.LogTrace("{Activity} started {Tags}", activity.DisplayName, FormatTags(activity));
        }
    }

    private static void OnStopped(Activity activity)
    {
        if (activity.GetCustomProperty(LoggerProperty) is ILogger logger && logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("{Activity} completed in {Duration} ms {Tags}",
                activity.DisplayName, (long)activity.Duration.TotalMilliseconds, FormatTags(activity));
        }
    }

    /// <summary>
    /// Tags a=1 and b=2 give "a=1, b=2".
    /// </summary>
    private static string FormatTags(Activity activity) =>
        string.Join(", ", activity.TagObjects.Select(a => a.Key + "=" + a.Value));
}
