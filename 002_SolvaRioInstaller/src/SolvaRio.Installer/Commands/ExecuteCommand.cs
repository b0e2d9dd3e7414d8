/*
 * Runs an external program, with optional arguments, in the configuring stage and fails the step
 * when the program exits with a nonzero code. Executable must be set before ExecuteAsync.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaRio.Installer.Commands
{
    public class ExecuteCommand : ICommand
    {
        private readonly InstallerDiagnostics<ExecuteCommand> _diag;

        public CommandStage Priority { get; } = CommandStage.Configuring;
        public string Executable { get; set; } = default!;
        public string? Arguments { get; set; }

        public ExecuteCommand(InstallerDiagnostics<ExecuteCommand>? diag = null)
        {
            _diag = diag;
        }

        public async Task ExecuteAsync(CancellationToken ct)
        {
            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("executable", Executable)
                .AddTag("arguments", Arguments)
                .Start();
            // Without the shell and with no window, the program runs hidden. The working directory
            // is the executable's own folder, so relative paths it uses resolve there.
            using var process = new Process
            {
                StartInfo =
                {
                    FileName = Executable,
                    WorkingDirectory = Path.GetDirectoryName(Executable),
                    Arguments = Arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                },
                EnableRaisingEvents = true,
            };
            process.Start();
            // ExecuteAsync waits here for the process to end; ExitCode can only be read after
            // exit.
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
            {
                throw new InstallerException("Unexpected exitCode");
            }
        }

        public override string ToString()
        {
            return $"Execute Command {Executable}";
        }
    }
}
