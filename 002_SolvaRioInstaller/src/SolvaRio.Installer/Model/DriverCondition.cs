namespace SolvaRio.Installer.Model;

/// <summary>
/// The module is installed when no driver of the device with at least the minimal version is installed
/// </summary>
public class DriverCondition : ICondition
{
	public string DeviceId { get; set; } = null!;
	public string MinimalVersion { get; set; } = null!;
}
