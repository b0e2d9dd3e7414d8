/*
 * Reports installer progress to the UI by turning each callback into a message on
 * WeakReferenceMessenger.Default, tagged with the product code so receivers can tell products
 * apart. ProcessType must be set before a run, because it chooses between install, update and
 * uninstall wording and stage names. Start and finish map to in-progress and idle states, and
 * failures map to an error message. Per-stage callbacks produce detailed states with counts of
 * commands and stages.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.Messaging;
using SolvaRio.Installer.Commands;
using SolvaRio.Installer.Model;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.Models.Messages;

namespace SolvaRio.Installer.UI;

public class ProductHandlerUIProgress : IProductHandlerProgress
{
    public ProcessType ProcessType { get; set; }
    public Task OnStartedAsync(Product product, CancellationToken ct)
    {
        WeakReferenceMessenger.Default.Send(new InstallationProgressMessage()
        {
            State = new()
            {
                InstallingState = InstallingState.InProgress,
                ProcessType = ProcessType,
                StageDescription = "Started"
            },
            ProductCode = product.Code
        });
        return Task.CompletedTask;
    }

    public Task OnFinishedAsync(Product product, CancellationToken ct)
    {
        WeakReferenceMessenger.Default.Send(new InstallationProgressMessage()
        {
            State = new()
            {
                InstallingState = InstallingState.Idle,
                ProcessType = ProcessType,
                StageDescription = "Completed"
            },
            ProductCode = product.Code
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the exception's message text is forwarded, and it goes out as a separate error message
    /// type rather than as a progress state.
    /// </summary>
    public Task OnFailedAsync(Product product, InstallerException exception, CancellationToken ct)
    {
        WeakReferenceMessenger.Default.Send(new InstallationProcessErrorMessage()
        {
            MessageText = exception.Message,
            ProductCode = product.Code,
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Module status updates are accepted and ignored.
    /// </summary>
    public Task OnModulesAsync(Product product, IReadOnlyDictionary<Module, ModuleStatus> modules, CancellationToken ct)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies only the targetPath and installerTemp values into the product's own properties,
    /// overwriting earlier values; other keys are not copied.
    /// </summary>
    public Task OnPropertiesAsync(Product product, IReadOnlyDictionary<string, string> properties, CancellationToken ct)
    {
        if (properties.ContainsKey("targetPath"))
        {
            product.Properties["targetPath"] = properties["targetPath"];
        }

        if (properties.ContainsKey("installerTemp"))
        {
            product.Properties["installerTemp"] = properties["installerTemp"];
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Waits 100 ms before sending, and the stage starts with zero of count commands completed.
    /// </summary>
    public async Task OnStageStartedAsync(Product product, CommandStage stage, int count, CancellationToken ct)
    {
        await Task.Delay(100);

        IMessenger messenger = WeakReferenceMessenger.Default;
        // TotalStages counts every CommandStage value except Unknown, and StagesCompleted is the
        // stage's index in that same list. So the third such value gives 2 of N, and a stage not
        // in the list gives -1.
        messenger.Send(new InstallationProgressMessage()
        {
            State = new()
            {
                InstallingState = InstallingState.InProgress,
                ProcessType = this.ProcessType,
                StageDescription = this.ProcessType == ProcessType.Uninstall ? stage.GetUninstallStageName()! : stage.GetDescription()!,
                Stage = stage,
                CommandDescription = this.ProcessType switch
                {
                    ProcessType.Install => "Installing",
                    ProcessType.Update  => "Updating",
                    _                   => "Uninstalling"
                },
                TotalStageCommands = count,
                StageCommandsCompleted = 0,
                TotalStages = Enum.GetValues<CommandStage>().Where(x => x != CommandStage.Unknown)
                                  .Count(),
                StagesCompleted = Enum.GetValues<CommandStage>().Where(x => x != CommandStage.Unknown)
                                      .ToList()
                                      .IndexOf(stage),

            },
            ProductCode = product.Code

        });
    }

    /// <summary>
    /// Builds the same kind of state as at stage start, but with the command's text and the current
    /// command index. The command must not be null, because its ToString is read unconditionally.
    /// </summary>
    public async Task OnStageProgressAsync(Product product, CommandStage priority, int count, int index,
        ICommand? command, long? completed, long? total, CancellationToken ct)
    {
        var state = new InstallProcessState()
        {
            InstallingState = InstallingState.InProgress,
            ProcessType = ProcessType,
            StageDescription = this.ProcessType == ProcessType.Uninstall ? priority.GetUninstallStageName()! : priority.GetDescription()!,
            Stage = priority,
            CommandDescription = command!.ToString()!,
            TotalStageCommands = count,
            StageCommandsCompleted = index,
            TotalStages = Enum.GetValues<CommandStage>().Where(x => x != CommandStage.Unknown)
                              .Count(),
            StagesCompleted = Enum.GetValues<CommandStage>().Where(x => x != CommandStage.Unknown)
                                  .ToList()
                                  .IndexOf(priority)
        };
        // For blob downloads that have retried, the attempt count is added as extra info, for
        // example "(attempt 2 of 5)".
        if (command is BlobDownloadCommand { Attempts: > 0 } bc)
        {
            state.AdditionalInfo = $"(attempt {bc.Attempts} of 5)";
        }

        if (completed == null)
        {
            WeakReferenceMessenger.Default.Send(new InstallationProgressMessage()
            {
                State = state,
                ProductCode = product.Code
            });
        }
        else
        {
            WeakReferenceMessenger.Default.Send(new InstallationProgressMessage()
            {
                State = state,
                ProductCode = product.Code
            });
        }
    }

    /// <summary>
    /// The stage description lists the distinct names of the blocking processes, for example
    /// "Installation was blocked by processes:app,svc.\n Waiting...". Elapsed and remaining time
    /// are not included.
    /// </summary>
    public Task OnProcessWaiting(Product product, IEnumerable<Process> processes, TimeSpan elapsed, TimeSpan left, CancellationToken ct)
    {
        IMessenger messenger = WeakReferenceMessenger.Default;
        messenger.Send(new InstallationProgressMessage()
        {
            State = new()
            {
                InstallingState = InstallingState.InProgress,
                ProcessType = ProcessType,
                StageDescription = ProcessType switch
                    { ProcessType.Install => "Installation", ProcessType.Update => "Updating", _=> "Uninstalling"} 
                                       + " was blocked by processes:" +
                            string.Join(",", processes.Select(x => x.ProcessName).Distinct())
                                   + ".\n Waiting..."
            },
            ProductCode = product.Code
        });
        return Task.CompletedTask;
    }
}
