namespace SolvaRio.Installer.Model;

/// <summary>
/// Module status: the low bit is "disabled", the next bit makes the state fixed (the user can't change it).
/// Unknown values are reduced to the low bit (<see cref="ModuleStatusExtensions.ToActualStatus"/>).
/// </summary>
public enum ModuleStatus
{
	Enabled = 0,
	Disabled = 1,
	Required = 2,
	Forbidden = 3
}
