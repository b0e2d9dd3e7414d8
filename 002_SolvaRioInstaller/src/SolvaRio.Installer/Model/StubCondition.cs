/*
 * Stands in for unknown condition names; it always counts as met, and Message holds the error.
 */
namespace SolvaRio.Installer.Model;

public class StubCondition : ICondition
{
	public string? Message { get; set; }
}
