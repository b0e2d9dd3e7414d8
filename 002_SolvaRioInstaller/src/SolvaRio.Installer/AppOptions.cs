/*
 * Holds the "Application" configuration section: an optional channel and an optional time span.
 */
namespace SolvaRio.Installer;

public class AppOptions
{
    public const string SectionName = "Application";
    public string? Channel { get; set; }
    public TimeSpan? CacheStore { get; set; }
}
