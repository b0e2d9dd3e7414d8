namespace SolvaRio.DepsAnalyzer;

/// <summary>
/// A NuGet package of a project's target framework, with the packages it depends on
/// </summary>
public class Package
{
	public string Name { get; set; } = null!;
	public string Version { get; set; } = null!;

	/// <summary> Folder of the files the package brings to the application for the target framework </summary>
	public string ContentPath { get; set; } = null!;

	public List<Package> Dependencies { get; } = new();

	public override string ToString() => Name + "/" + Version;
}
