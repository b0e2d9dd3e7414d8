namespace SolvaRio.Installer.UI.Models;

/// <summary>
/// Шаг, который не показывается при изменении установленного продукта
/// </summary>
public interface IInstallerFlowDisabledOnModifyStep
{
}
