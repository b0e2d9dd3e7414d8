/*
 * Bindable settings under section "CloudSource" for the server base URI and a temp-folder
 * intermediate path.
 */
namespace SolvaRio.Installer;

public class CloudBlobSourceOptions
{
    public const string SectionName = "CloudSource";

    public string Uri { get; set; } = "https://asset.cdn.vendor.example/distribute/";

    public string IntermediatePath
    {
        get;
        set;
    } = Path.Combine(Path.GetTempPath(), "SolvaRio.Installer");
}
