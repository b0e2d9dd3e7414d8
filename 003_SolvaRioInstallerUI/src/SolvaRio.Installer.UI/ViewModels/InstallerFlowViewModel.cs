/*
 * Drives a multi-step installer wizard for one product and hands the chosen settings to the
 * install process when the wizard finishes. StartAsync must run first: it loads the product's
 * flow, fills the components and directories steps, and subscribes to their PropertyChanged
 * events. Those handlers keep the install and cache directories, the selected module list and the
 * required-space figures current. StepUp and StepBack move CurrentStep through Steps. The last
 * StepUp or SaveSettings hides the window and sends an InstallationProcessStartedMessage through
 * WeakReferenceMessenger.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SolvaRio.Installer.Model;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.Models.Messages;
using SolvaRio.Installer.UI.ViewModels.Steps;
using System.ComponentModel;
using System.Windows;
using Directory = SolvaRio.Installer.Model.Directory;

namespace SolvaRio.Installer.UI.ViewModels;
public partial class InstallerFlowViewModel : ObservableObject
{
    private IController _installerController;
    private InstallerFlowContext _context;
    private InstallerFlow _installerFlow;

    private string _cacheDirectory;
    private string _channel;
    /// <summary>
    /// Set to an empty list by StartAsync and replaced only when the components step raises
    /// PropertyChanged, so the outgoing message carries no modules until then.
    /// </summary>
    private List<ModuleModel> _modulesList;

    private InstallerFlowMode _installerFlowMode;
    private string _installDirectory;
    /// <summary>
    /// Byte totals for the selected module files and their blobs, shown together through
    /// RequiredSpace.
    /// </summary>
    private long _appRequiredSpace;
    private long _cacheRequiredSpace;
    private IInstallerFlowStep _currentStep;

    private string _errorMessage;

    public Window OwnerWindow { get; set; }

    public InstallerFlowViewModel(InstallerFlowContext context,
                                  IController installerController)
    {
        _installerController = installerController;
        _context = context;
    }

    public async Task StartAsync(string productCode, string channel, InstallerFlowMode mode, CancellationToken ct = default)
    {
        InstallerFlowMode = mode;

        // Every later step lookup goes through _installerFlow, so it must be assigned before Steps
        // is read.
        _installerFlow = _context.GetInstallerFlowForProduct(productCode);

        // The CurrentStep setter calls RefreshData on the first step before the step data below is
        // filled.
        CurrentStep = Steps.First();

        // clear modifiable steps data
        var directoriesStep = (Steps.First(x => x is InstallDirectoriesStep) as InstallDirectoriesStep);
        directoriesStep.AppInstallDirectory = null;
        directoriesStep.CacheInstallDirectory = null;

        _channel = channel;

        _modulesList = new();

        // Runs before the handlers are subscribed, so the initial fill does not trigger the change
        // handlers.
        await FillStepsInfoAsync();

        // subscribe changes in step info
        SubscribeStepsInfoChanges();

        // pre-select modules
        var components = Steps.First(x => x is Steps.ComponentsStep) as Steps.ComponentsStep;
        // With an installed product, each module's selection comes from the local install,
        // replacing the defaults set in FillStepsInfoAsync.
        if (_installerFlow.LocalProduct != null)
        {
            components.Modules.ForEach(x =>
            {
                x.IsSelected = _installerFlow.LocalProduct.Modules[x.ModuleCode];
            });
        }

        foreach (var step in this.Steps)
        {
            step.OwnerWindow = OwnerWindow;
            // A step is hidden in Modify mode only if it implements
            // IInstallerFlowDisabledOnModifyStep; in Install mode every step shows.
            step.ShowOnModify = InstallerFlowMode == InstallerFlowMode.Install || (step is IInstallerFlowDisabledOnModifyStep) == false;
        }
    }

    private async Task FillStepsInfoAsync()
    {
        // The product's modules and blobs are read only after this call completes.
        await _installerController.ViewAsync(_installerFlow.ProductCode, null, _channel, CancellationToken.None);

        var componentStep = Steps.First(x => x is Steps.ComponentsStep) as Steps.ComponentsStep;
        componentStep.AppName = AppName;
        componentStep.Modules = _installerFlow.Product.Modules.Select(x => new ModuleModel
        {
            ModuleCode = x.Code,
            ModuleTitle = x.Title ?? x.Code,
            ModuleDescription = x.Description,
            IsRequired = x.Status.IsRequired(),
            IsSelected = !x.Status.IsDisabled() && x.Status.IsRequired(),
            GroupName = x.Status.IsRequired() ? "Required" : "Extensions"
        }).ToList();
        // Initial estimate over all modules' files, not only the selected ones;
        // ComponentsChangedEventHandler narrows it once the selection changes.
        _appRequiredSpace = _installerFlow.Product.Modules
                                                  .SelectMany(x => x.Directories)
                                                  .SelectMany(x => x.Files)
                                                  .Sum(x => x.Length);
        _cacheRequiredSpace = _installerFlow.Product.Blobs.Sum(x => x.Value.Length);

        var installDirectoriesStep = (Steps.First(x => x is Steps.InstallDirectoriesStep) as Steps.InstallDirectoriesStep);
        InstallDirectory = installDirectoriesStep.AppInstallDirectory;
        _cacheDirectory = installDirectoriesStep.CacheInstallDirectory;
        installDirectoriesStep.SetRequiredSpace(_appRequiredSpace, _cacheRequiredSpace);

        // An empty property name tells WPF bindings that every property of this object may have
        // changed.
        OnPropertyChanged(string.Empty);
    }

    private void SubscribeStepsInfoChanges()
    {
        var directoriesStep = (Steps.First(x => x is Steps.InstallDirectoriesStep) as Steps.InstallDirectoriesStep);
        directoriesStep.PropertyChanged += InstallDirectoriesChangedEventHandler;

        var components = Steps.First(x => x is Steps.ComponentsStep) as Steps.ComponentsStep;
        components.PropertyChanged += ComponentsChangedEventHandler;
    }

    private void UnsubscribeStepsInfoChanges()
    {
        // Guards CloseWindow when no flow has been loaded yet.
        if (this.Steps is null)
        {
            return;
        }

        var directoriesStep = (Steps.First(x => x is Steps.InstallDirectoriesStep) as Steps.InstallDirectoriesStep);
        directoriesStep.PropertyChanged -= InstallDirectoriesChangedEventHandler;

        var components = Steps.First(x => x is Steps.ComponentsStep) as Steps.ComponentsStep;
        components.PropertyChanged -= ComponentsChangedEventHandler;
    }

    /// <summary>
    /// Reads both directories back from the step on any property change, whichever property raised
    /// the event.
    /// </summary>
    private void InstallDirectoriesChangedEventHandler(object? sender, PropertyChangedEventArgs args)
    {
        var directoriesStep = Steps.First(x => x is Steps.InstallDirectoriesStep) as Steps.InstallDirectoriesStep;
        InstallDirectory = directoriesStep.AppInstallDirectory;
        _cacheDirectory = directoriesStep.CacheInstallDirectory;
    }

    private void ComponentsChangedEventHandler(object? sender, PropertyChangedEventArgs args)
    {
        var components = Steps.First(x => x is Steps.ComponentsStep) as Steps.ComponentsStep;
        _modulesList = components.Modules;

        // Keeps only files whose module code is selected. For example, with module A holding files
        // of 100 and 200 bytes and module B one of 50, selecting only A gives an app size of 300.
        var selectedFiles = _installerFlow.Product
                                      .Modules
                                      .Where(x => _modulesList.Where(a => a.IsSelected)
                                                              .Select(m => m.ModuleCode)
                                                              .Contains(x.Code))
                                            .SelectMany(x => x.Directories)
                                            .SelectMany(x => x.Files)
                                            .ToList();

        _appRequiredSpace = selectedFiles.Sum(x => x.Length);
        // Counts a blob once when any selected file references it, even if several files share
        // that blob.
        _cacheRequiredSpace = _installerFlow.Product.Blobs
                                                    .Where(x => selectedFiles.Select(m => m.Blob).Contains(x.Value))
                                                    .Sum(x => x.Value.Length);

        OnPropertyChanged(nameof(RequiredSpace));

        var directoriesStep = Steps.First(x => x is Steps.InstallDirectoriesStep) as Steps.InstallDirectoriesStep;
        // Sends the recalculated totals back so the directories step can show them.
        directoriesStep.SetRequiredSpace(_appRequiredSpace, _cacheRequiredSpace);
    }

    #region Bindings

    public InstallerFlowMode InstallerFlowMode
    {
        get => _installerFlowMode;
        private set
        {
            _installerFlowMode = value;
            OnPropertyChanged(nameof(InstallerFlowMode));
            // IsTabNavigationEnabled derives from the mode, so its change is raised here too.
            OnPropertyChanged(nameof(IsTabNavigationEnabled));
        }
    }

    /// <summary>
    /// Falls back to the product code when the product or its title is missing.
    /// </summary>
    public string AppName => _installerFlow?.Product?.Title ?? _installerFlow?.ProductCode;

    public bool IsTabNavigationEnabled => InstallerFlowMode == InstallerFlowMode.Modify;

    public string InstallDirectory
    {
        get => _installDirectory;
        set
        {
            _installDirectory = value;
            OnPropertyChanged(nameof(InstallDirectory));
        }
    }

    public string RequiredSpace => DirectoryExt.FormatSize(_appRequiredSpace + _cacheRequiredSpace);

    /// <summary>
    /// Builds a new list on every read, so position checks such as First, Last and IndexOf compare
    /// the current step by reference against a fresh list.
    /// </summary>
    public List<IInstallerFlowStep>? Steps => _installerFlow?.Steps.ToList();

    public IInstallerFlowStep CurrentStep
    {
        get => _currentStep;
        private set
        {
            _currentStep = value;
            // RefreshData runs before the notifications so bindings read the step's updated data.
            _currentStep.RefreshData();
            OnPropertyChanged(nameof(CurrentStep));
            OnPropertyChanged(nameof(CanStepBack));
            OnPropertyChanged(nameof(CanStepUp));
            OnPropertyChanged(nameof(SuccessButtonText));
        }
    }

    public string SuccessButtonText
    {
        // Shows "Install" only on the last step, matching the branch in StepUp that starts the
        // process.
        get => Steps?.Last() != this.CurrentStep ? "Next" : "Install";
    }

    [RelayCommand]
    public async void StepUp()
    {
        if (CanStepUp)
        {
            // if not the last step
            if (Steps!.Last() != this.CurrentStep)
            {
                int index = Steps.IndexOf(CurrentStep);
                // In Modify mode, hidden steps are skipped by calling StepUp again. If the skipped
                // step is the last one, that call takes the else branch and starts the process.
                CurrentStep = Steps[index + 1];

                if (CurrentStep.ShowOnModify == false && InstallerFlowMode == InstallerFlowMode.Modify)
                {
                    StepUp();
                }
            }
            else
            {
                // Hides the window and unsubscribes the step handlers before the message goes out.
                CloseWindow();

                // The targetPath and installerTemp entries carry the directories chosen in the
                // directories step. ToDictionary throws if two modules share a code.
                WeakReferenceMessenger.Default.Send(new InstallationProcessStartedMessage { 
                    ProductCode = _installerFlow.Product.Code,
                    ProductVersion = _installerFlow.Product.Version,
                    Properties = new Dictionary<string, string> {
                        { "targetPath", InstallDirectory },
                        { "installerTemp", _cacheDirectory },
                    },
                    Modules = _modulesList.ToDictionary(key => key.ModuleCode, value => value.IsSelected),
                    Channel = _channel,
                    ProcessType = ProcessType.Install
                });
            }
        }
    }

    [RelayCommand]
    public void StepBack()
    {
        if (CanStepBack)
        {
            int index = Steps.IndexOf(CurrentStep);
            // Moves to the preceding step without the ShowOnModify skipping that StepUp applies.
            CurrentStep = Steps[index - 1];
        }
    }

    public bool CanStepUp => CurrentStep != null && this.CurrentStep.CanStepUp() && !IsProcessBlockedByError;
    /// <summary>
    /// False on the first step, so StepBack never indexes below zero.
    /// </summary>
    public bool CanStepBack => CurrentStep != null && Steps.First() != this.CurrentStep && this.CurrentStep.CanStepBack() && !IsProcessBlockedByError;

    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            _errorMessage = value;
            OnPropertyChanged(nameof(ErrorMessage));
            OnPropertyChanged(nameof(IsProcessBlockedByError));
        }
    }
    /// <summary>
    /// Any non-blank error message disables both navigation commands until it is cleared.
    /// </summary>
    public bool IsProcessBlockedByError => string.IsNullOrWhiteSpace(ErrorMessage) == false;

    #endregion

    #region Command methods

    [RelayCommand]
    public void Close()
    {
        CloseWindow();
    }

    public void CloseWindow()
    {
        UnsubscribeStepsInfoChanges();
        // Hide leaves the window and this view model alive, so StartAsync can run again later.
        OwnerWindow.Hide();
    }

    [RelayCommand]
    public void SaveSettings()
    {
        CloseWindow();

        // Sends the same message as the final StepUp, including ProcessType.Install, without going
        // through the remaining steps.
        WeakReferenceMessenger.Default.Send(new InstallationProcessStartedMessage
        {
            ProductCode = _installerFlow.Product.Code,
            ProductVersion = _installerFlow.Product.Version,
            Properties = new Dictionary<string, string> {
                        { "targetPath", InstallDirectory },
                        { "installerTemp", _cacheDirectory },
                    },
            Modules = _modulesList.ToDictionary(key => key.ModuleCode, value => value.IsSelected),
            Channel = _channel,
            ProcessType = ProcessType.Install
        });
    }

    #endregion
}
