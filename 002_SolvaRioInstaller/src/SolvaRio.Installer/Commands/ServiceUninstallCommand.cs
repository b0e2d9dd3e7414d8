/*
 * Deletes the named service through ServiceControlManager.DeleteAsync at the Configuring stage.
 * The name comes from Init, which must run before ExecuteAsync and returns the command for
 * chaining. ToString gives the text printed in progress output.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolvaRio.Installer.Commands
{
    public class ServiceUninstallCommand : ICommand
    {
        private string? _serviceName;
        private readonly InstallerDiagnostics<ServiceUninstallCommand> _diag;

        public ServiceUninstallCommand(InstallerDiagnostics<ServiceUninstallCommand>? diag = null)
        {
            _diag = diag;
        }

        /// <summary>
        /// Stores the name. Calling it again replaces the earlier one.
        /// </summary>
        public ICommand Init(string serviceName)
        {
            _serviceName = serviceName;
            return this;
        }

        public CommandStage Priority { get; } = CommandStage.Configuring;

        public async Task ExecuteAsync(CancellationToken ct)
        {
            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("serviceName", _serviceName)
                .Start();
            await ServiceControlManager.DeleteAsync(_serviceName!, ct);
        }

        public override string ToString()
        {
            return $"Service Uninstall {_serviceName}";
        }
    }
}
