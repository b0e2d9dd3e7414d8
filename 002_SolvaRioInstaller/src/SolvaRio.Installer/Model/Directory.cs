/*
 * A target directory of a module, with the files placed in it.
 */
using System.Collections.Generic;

namespace SolvaRio.Installer.Model;

public class Directory
{
	public string TargetPath { get; set; } = null!;
	public List<File> Files { get; set; } = null!;
}
