/*
 * Registers the service through ServiceControlManager.Install, using the configured name,
 * description, executable and recovery flag, at the Configuring stage. All properties must be set
 * before ExecuteAsync runs. The work is done synchronously and an already completed task is
 * returned.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolvaRio.Installer.Commands
{
    /// <summary>
    /// Installs the Windows service (automatic start), or points the installed one at the new executable
    /// </summary>
    public class ServiceInstallCommand : ICommand
    {
        private readonly InstallerDiagnostics<ServiceInstallCommand> _diag;

        public ServiceInstallCommand(InstallerDiagnostics<ServiceInstallCommand>? diag = null)
        {
            _diag = diag;
        }

        public string ServiceName { get; set; } = default!;
        public string? Description { get; set; }
        public string ExePath { get; set; } = default!;

        /// <summary>
        /// Restart the service when it fails
        /// </summary>
        public bool? DefaultRecovery { get; set; }

        public CommandStage Priority { get; } = CommandStage.Configuring;

        public Task ExecuteAsync(CancellationToken ct)
        {
            // The activity exists only when diagnostics were injected. Without them the
            // null-conditional chain yields null and the using statement disposes nothing.
            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("serviceName", ServiceName)
                .AddTag("exePath", ExePath)
                .Start();
            // An unset DefaultRecovery is passed as false, so no restart on failure is requested.
            ServiceControlManager.Install(ServiceName, Description, ExePath, DefaultRecovery ?? false);
            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return $"Service Install {ServiceName}";
        }
    }
}
