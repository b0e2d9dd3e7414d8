/*
 * Holds the live progress of a process for data binding; each setter stores its value and raises a
 * change notification. The setters for the command counts and for AdditionalInfo also notify
 * CommandDescription, and setting Stage also notifies IsStoppable, so bound views refresh these
 * derived values. In the Download stage, CommandDescription is computed from the counters; in
 * other stages it returns the text that was stored through its setter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaRio.Installer.Commands;
using System.Text.Json;
using SolvaRio.Installer.UI.Models.Messages;
using Microsoft.Extensions.Logging;

namespace SolvaRio.Installer.UI.Models;

public class InstallProcessState : ObservableObject
{
    private InstallingState _installingState;
    private ProcessType _processType;
    /// <summary>
    /// _totalPackages and _installedPackages back TotalStageCommands and StageCommandsCompleted.
    /// CommandDescription reads them directly.
    /// </summary>
    private int _totalPackages;
    private int _installedPackages;
    private long _totalStages;
    private long _stagesCompleted;
    private string _stageDescription;
    private string _commandDescription;
    private string _additionalInfo;
    private CommandStage _commandStage;

    public InstallingState InstallingState
    {
        get => _installingState;
        set
        {
            _installingState = value;
            OnPropertyChanged(nameof(InstallingState));
        }
    }

    public ProcessType ProcessType
    {
        get => _processType;
        set
        {
            _processType = value;
            OnPropertyChanged(nameof(ProcessType));
        }
    }

    public int TotalStageCommands
    {
        get => _totalPackages;
        set
        {
            _totalPackages = value;
            OnPropertyChanged(nameof(TotalStageCommands));
            OnPropertyChanged(nameof(CommandDescription));
        }
    }

    public int StageCommandsCompleted
    {
        get => _installedPackages;
        set
        {
            _installedPackages = value;
            OnPropertyChanged(nameof(StageCommandsCompleted));
            OnPropertyChanged(nameof(CommandDescription));
        }
    }

    public long TotalStages
    {
        get => _totalStages;
        set
        {
            _totalStages = value;
            OnPropertyChanged(nameof(TotalStages));
        }
    }

    public long StagesCompleted
    {
        get => _stagesCompleted;
        set
        {
            _stagesCompleted = value;
            OnPropertyChanged(nameof(StagesCompleted));
        }
    }

    public string StageDescription
    {
        get => _stageDescription;
        set
        {
            _stageDescription = value;
            OnPropertyChanged(nameof(StageDescription));
        }
    }

    public string AdditionalInfo
    {
        get => _additionalInfo;
        set
        {
            _additionalInfo = value;
            OnPropertyChanged(nameof(AdditionalInfo));
            OnPropertyChanged(nameof(CommandDescription));
        }
    }

    public CommandStage Stage
    {
        get => _commandStage;
        set
        {
            _commandStage = value;
            OnPropertyChanged(nameof(Stage));
            OnPropertyChanged(nameof(IsStoppable));
        }
    }

    public string CommandDescription
    {
        get
        {
            // Outside the Download stage, the text stored through the setter is returned
            // unchanged.
            if (_commandStage != CommandStage.Download)
                return _commandDescription;

            // A zero or negative total gives empty text instead of an infinite or meaningless
            // percentage from the float division.
            if (_totalPackages <= 0)
                return string.Empty;

            // P1 formats the ratio as a percentage with one decimal place, followed by
            // AdditionalInfo. For example, 3 of 8 gives 37.5 %, with the symbol placed according
            // to the current culture.
            return
                $"Downloading {(float)_installedPackages / (float)_totalPackages:P1} {AdditionalInfo}";
        }

        set
        {
            // During Download the stored text is kept but not shown, because the getter builds the
            // percentage instead.
            _commandDescription = value;
            OnPropertyChanged(nameof(CommandDescription));
        }
    }

    /// <summary>
    /// True only in the Download stage, and only when ProcessType is Update or Install.
    /// </summary>
    public bool IsStoppable => Stage == CommandStage.Download && ProcessType
        is ProcessType.Update or ProcessType.Install;
}
