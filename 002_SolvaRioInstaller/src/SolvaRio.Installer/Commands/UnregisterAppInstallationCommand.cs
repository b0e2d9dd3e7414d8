/*
 * Deletes the product's subkey under the Uninstall key in the 64-bit machine view; the path is
 * UninstallKeyPath joined with ProductName. The deletion is synchronous and a completed task is
 * returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SolvaRio.Installer.Commands
{
    /// <summary>
    /// Removes the product's entry that <see cref="RegisterAppInstallationCommand"/> wrote
    /// </summary>
    public class UnregisterAppInstallationCommand : ICommand
    {
        private readonly InstallerDiagnostics<UnregisterAppInstallationCommand> _diag;

        public UnregisterAppInstallationCommand(InstallerDiagnostics<UnregisterAppInstallationCommand>? diag = null)
        {
            _diag = diag;
        }

        public string ProductName { get; set; } = default!;

        public CommandStage Priority { get; } = CommandStage.Configuring;

        public Task ExecuteAsync(CancellationToken ct)
        {
            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("productName", ProductName)
                .Start();

            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // throwOnMissingSubKey is false, so a missing entry is not an error and a repeated run
            // still succeeds. The whole tree under the key is removed.
            baseKey.DeleteSubKeyTree(RegisterAppInstallationCommand.UninstallKeyPath + "\\" + ProductName, false);

            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return $"Unregister App Installation {ProductName}";
        }
    }
}
