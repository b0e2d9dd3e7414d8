namespace SolvaRio.Installer.Model;

/// <summary>
/// The module is installed when the file exists and (if given) contains the text
/// </summary>
public class FileContainsCondition : ICondition
{
	public string Path { get; set; } = null!;
	public string? TextInFile { get; set; }
}
