using System.Threading;
using System.Threading.Tasks;

namespace SolvaRio.Installer.Commands
{
    /// <summary>
    /// One step of an installation. The stage in Priority decides when it runs.
    /// </summary>
    public interface ICommand
    {
        /// <summary>
        /// Stage of the installation the command is executed in
        /// </summary>
        CommandStage Priority { get; }

        Task ExecuteAsync(CancellationToken ct);
    }
}
