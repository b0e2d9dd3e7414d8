/*
 * Components step where the user picks a preset or individual modules. When both presets and
 * modules exist, the Presets getter appends a "Custom" preset listing every module code. Selecting
 * any other preset makes the Modules getter overwrite each module's IsSelected from that preset's
 * code list. Changes to single modules are relayed as a Modules change. The presets column width
 * and whether modules can be ticked depend on whether any presets exist.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.Views.InstallerFlow.Steps;

namespace SolvaRio.Installer.UI.ViewModels.Steps;

public class ComponentsStep : BaseInstallerFlowStep
{
    private ComponentsView _content;

    private List<PresetModel> _presets;
    public PresetModel _selectedPreset;

    public List<ModuleModel> _modules;
    private string _appName;
    private GridLength _presetsColumnVisibility;

    public override IInstallerFlowItemContent Content =>
        _content ??= new ComponentsView(this);

    public override bool CanStepUp()
    {
        return true;
    }

    public override bool CanStepBack()
    {
        return true;
    }

    public override string Caption => "Components";

    public List<PresetModel> Presets
    {
        get
        {
            // Returns the stored list unchanged when it is null or empty, or when modules aren't
            // loaded yet. Otherwise a new list is built on every read.
            if (_presets?.Any() != true || Modules == null)
            {
                return _presets;
            }

            // The Custom entry is created anew on every read, so other members recognise it by its
            // caption.
            return _presets
                .Union(new List<PresetModel>
                {
                    new()
                    {
                        PresetCaption = "Custom",
                        PresetDescription = "Choose only the modules you need",
                        PresetModuleCodesList = Modules.Select(x => x.ModuleCode).ToList()
                    }
                })
                .ToList();
        }
        set
        {
            _presets = value;
            OnPropertyChanged(nameof(Presets));
        }
    }

    public PresetModel SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            _selectedPreset = value;
            OnPropertyChanged(nameof(SelectedPreset));
            OnPropertyChanged(nameof(IsModulesSelectionEnabled));
            OnPropertyChanged(nameof(Modules));
        }
    }

    public List<ModuleModel> Modules
    {
        get
        {
            // With no preset selected, or under Custom, selections stay as the user set them. A
            // preset listing codes A and B marks only those two modules as selected, and this is
            // reapplied on every read.
            if (SelectedPreset == null)
            {
                return _modules;
            }

            if (SelectedPreset?.PresetCaption != "Custom" && _modules != null)
            {
                foreach (var module in _modules)
                {
                    module.IsSelected = SelectedPreset.PresetModuleCodesList.Contains(module.ModuleCode);
                }
            }

            return _modules;
        }
        set
        {
            _modules = value;
            // The value must be non-null, since ForEach runs on it. Each module's change is
            // re-raised as a Modules change so that bindings read the list again.
            _modules.ForEach(x => x.PropertyChanged += (sender, args) =>
            {
                OnPropertyChanged(nameof(Modules));
            });
            // Presets and the column width both depend on Modules, because the Custom preset is
            // only appended once modules exist.
            OnPropertyChanged(nameof(Modules));
            OnPropertyChanged(nameof(Presets));
            OnPropertyChanged(nameof(PresetsColumnVisibility));
        }
    }

    public bool IsModulesSelectionEnabled
    {
        get
        {
            // When presets exist, modules can be ticked only under the Custom preset. With no
            // presets, selection is always open.
            if (Presets?.Any() == true)
            {
                return SelectedPreset?.PresetCaption == "Custom";
            }

            return true;
        }
    }

    public string AppName
    {
        get => _appName;
        set
        {
            _appName = value;
            OnPropertyChanged(nameof(AppName));
        }
    }

    /// <summary>
    /// Presets take a 3-star share of the grid when any exist, and otherwise the column shrinks to
    /// zero width.
    /// </summary>
    public GridLength PresetsColumnVisibility =>
        Presets?.Any() == true
            ? new GridLength(3, GridUnitType.Star)
            : new GridLength(0);
}
