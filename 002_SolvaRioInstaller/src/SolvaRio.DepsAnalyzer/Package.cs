namespace SolvaRio.DepsAnalyzer;

/// <summary>
/// A NuGet package of a project's target framework
/// </summary>
public class Package
{
	/// <summary> Folder of the files the package brings to the application for the target framework </summary>
	public string ContentPath { get; set; } = null!;
}
