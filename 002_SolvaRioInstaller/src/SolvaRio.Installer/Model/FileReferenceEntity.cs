using System.Linq;
using System.Text.Json.Serialization;

namespace SolvaRio.Installer.Model;

/// <summary>
/// An entity that points at a directory (and a file in it) of its module.
/// The references are written by value (<see cref="DirectoryPath"/>, <see cref="FileRelPath"/>)
/// and joined back to the module's objects by <see cref="ResolveReferences"/>.
/// </summary>
public abstract class FileReferenceEntity
{
	private string? _directoryPath;
	private string? _fileRelPath;

	[JsonIgnore]
	public Directory Directory { get; set; } = null!;

	[JsonIgnore]
	public File File { get; set; } = null!;

	public string? DirectoryPath
	{
		get => Directory?.TargetPath ?? _directoryPath;
		set => _directoryPath = value;
	}

	public string? FileRelPath
	{
		get => File?.RelPath ?? _fileRelPath;
		set => _fileRelPath = value;
	}

	public void ResolveReferences(Product product, Module module)
	{
		var directoryPath = DirectoryPath;
		var fileRelPath = FileRelPath;

		Directory = module.Directories?.FirstOrDefault(a => a.TargetPath == directoryPath) ?? Directory;
		File = fileRelPath == null
			? null!
			: Directory?.Files?.FirstOrDefault(a => PathExt.IsEqualRelPath(a.RelPath, fileRelPath)) ?? File;
	}
}
