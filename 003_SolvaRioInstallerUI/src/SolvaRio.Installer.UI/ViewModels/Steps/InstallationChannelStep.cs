/*
 * Step for picking an installation channel: the fixed "primary" entry, or "Custom", which reveals
 * an input for a typed channel name. Navigation in both directions is blocked only while Custom is
 * selected and the typed name is empty.
 */
using System.Collections.Generic;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.Views.InstallerFlow.Steps;

namespace SolvaRio.Installer.UI.ViewModels.Steps;

public class InstallationChannelStep : BaseInstallerFlowStep
{
    private InstallationChannelView _content;
    private string _selectedChannel;

    public List<string> _channelsList;
    private string _customChannel;

    /// <summary>
    /// The constructor puts "Custom" last. The navigation checks and the input visibility compare
    /// against that exact text.
    /// </summary>
    public InstallationChannelStep()
    {
        ChannelsList = new List<string>
        {
            "primary"
        };
        ChannelsList.Add("Custom");
    }

    public override string Caption => "Installation channel";

    public override IInstallerFlowItemContent Content =>
        _content ??= new InstallationChannelView(this);

    /// <summary>
    /// For example, "primary" passes, "Custom" with a null or empty name fails, and "Custom" with a
    /// name passes. A null selection also passes.
    /// </summary>
    public override bool CanStepUp()
    {
        return SelectedChannel != "Custom" || !string.IsNullOrEmpty(CustomChannel);
    }

    public override bool CanStepBack()
    {
        return SelectedChannel != "Custom" || !string.IsNullOrEmpty(CustomChannel);
    }

    public string SelectedChannel
    {
        get => _selectedChannel;
        set
        {
            _selectedChannel = value;
            OnPropertyChanged("SelectedChannel");
            // The input's visibility is derived from the selection, so it is notified alongside
            // it.
            OnPropertyChanged("IsCustomChannelInputVisible");
        }
    }

    public List<string> ChannelsList
    {
        get => _channelsList;
        set
        {
            _channelsList = value;
            OnPropertyChanged("ChannelsList");
        }
    }

    public bool IsCustomChannelInputVisible => SelectedChannel == "Custom";

    public string CustomChannel
    {
        get => _customChannel;
        set
        {
            _customChannel = value;
            OnPropertyChanged("CustomChannel");
        }
    }
}
