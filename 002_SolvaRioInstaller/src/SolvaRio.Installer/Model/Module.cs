/*
 * A product module: code, texts, status, properties, its directories and features, and both a
 * single Condition and an optional Conditions list.
 */
using System.Collections.Generic;

namespace SolvaRio.Installer.Model;

public class Module
{
	public string Code { get; set; } = null!;
	public string? Title { get; set; }
	public string? Description { get; set; }
	public ModuleStatus Status { get; set; }
	public Dictionary<string, string>? Properties { get; set; }
	public List<Directory> Directories { get; set; } = null!;
	public List<IFeature> Features { get; set; } = null!;
	public ICondition? Condition { get; set; }
	public List<ICondition>? Conditions { get; set; }
}
