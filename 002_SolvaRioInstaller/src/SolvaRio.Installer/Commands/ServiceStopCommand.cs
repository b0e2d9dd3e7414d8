/*
 * Stops a named service in the Start stage, rather than the Configuring stage used by the other
 * service commands here. Init supplies the name and returns the same instance, and ExecuteAsync
 * relies on it having been called.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolvaRio.Installer.Commands
{
    /// <summary>
    /// Stops the service before its files are replaced or deleted (nothing to do when it is not installed)
    /// </summary>
    public class ServiceStopCommand : ICommand
    {
        private string? _serviceName;
        private readonly InstallerDiagnostics<ServiceStopCommand> _diag;

        public ServiceStopCommand(InstallerDiagnostics<ServiceStopCommand>? diag = null)
        {
            _diag = diag;
        }

        public ICommand Init(string serviceName)
        {
            _serviceName = serviceName;
            return this;
        }

        public CommandStage Priority { get; } = CommandStage.Start;

        public async Task ExecuteAsync(CancellationToken ct)
        {
            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("serviceName", _serviceName)
                .Start();
            // The token is handed to ServiceControlManager.StopAsync, which does the actual stop.
            // The null-forgiving operator assumes Init ran.
            await ServiceControlManager.StopAsync(_serviceName!, ct);
        }

        public override string ToString()
        {
            return $"Service Stop {_serviceName}";
        }
    }
}
