/*
 * Plain data holder with a caption, a description and a list of module code strings.
 */
using System.Collections.Generic;

namespace SolvaRio.Installer.UI.Models;

public class PresetModel
{
    public string PresetCaption { get; set; }
    public string PresetDescription { get; set; }
    public List<string> PresetModuleCodesList { get; set; }
}
