namespace SolvaRio.Installer.Model;

/// <summary>
/// What to do when the product is running while it is installed or updated
/// </summary>
public enum RunningProductUpdatePolicy
{
	/// <summary> Cancel the operation </summary>
	None = 0,

	/// <summary> Ask the user to close the product </summary>
	PromptClosing = 1,

	/// <summary> Close the product automatically </summary>
	AutoClosing = 2
}
