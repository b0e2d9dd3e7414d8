/*
 * Real-time ITimeProvider whose delay is Task.Delay; the aspect argument is unused.
 */
namespace SolvaRio.Licensing.AppServices;

public class TimeProvider : ITimeProvider
{
    public Task Delay( TimeSpan delay, CancellationToken ct, String aspect )
        => Task.Delay( delay, ct );
}
