/*
 * Bindable module entry whose IsSelected reads true whenever IsRequired is set, whatever the
 * stored flag holds. Only IsSelected raises change notifications; the other properties are plain.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolvaRio.Installer.UI.Models;

public class ModuleModel : ObservableObject
{
    private bool _isSelected;
    public string ModuleCode { get; set; }
    public string ModuleTitle { get; set; }
    public string ModuleDescription { get; set; }
    public bool IsSelected
    {
        // Setting false on a required module stores false, but the value still reads back as true.
        get => IsRequired
            ? true
            : _isSelected;
        set
        {
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }
    public bool IsRequired { get; set; }
    public string GroupName { get; set; }
}
