/*
 * Holds options for the install handler: folder placeholders filled in at construction, per-module
 * status entries, two flags, and a blob source kept out of JSON. UpdateHandlerOptionModule removes
 * every entry whose code equals the given code, then appends the new module at the end of the
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace SolvaRio.Installer;
using Model;

public class HandlerOptions
{
    public Dictionary<string, string> Properties { get; } = new();
    public List<HandlerOptionsModule> Modules { get; set; } = new();

    public HandlerOptions()
    {
        // The temp path is trimmed because GetTempPath ends with a separator, while the
        // GetFolderPath values do not.
        Properties["programFiles"] = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        Properties["temp"] = System.IO.Path.TrimEndingDirectorySeparator(Path.GetTempPath()); 
        Properties["programData"] = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    }

    /// <summary>
    /// Excluded from JSON, so a deserialized instance has this null until it is assigned.
    /// </summary>
    [JsonIgnore]
    public IBlobSource BlobSource { get; set; }
    
    public bool PrepareInstall { get; set; }

    public bool NoDownload { get; set; }

    /// <summary>
    /// Returns false for a null module, which changes nothing. Returns true when the module is
    /// added as new, and false when it replaced existing entries. Matching uses the moduleCode
    /// argument, not evaluatedModule.ModuleCode.
    /// </summary>
    public bool UpdateHandlerOptionModule(string moduleCode, HandlerOptionsModule? evaluatedModule)
    {
        if (evaluatedModule == null)
            return false;

        bool isAdd = true;
        // add or replace module entry
        if (Modules.FirstOrDefault(x => x.ModuleCode == moduleCode) != null)
        {
            Modules.RemoveAll(x => x.ModuleCode == moduleCode);
            isAdd = false;
        }

        Modules.Add(evaluatedModule);

        return isAdd;
    }
}

public class HandlerOptionsModule
{
    public string ModuleCode { get; set; }
    public bool IsEnabled { get; set; }
    public ModuleStatus CalculatedModuleStatus { get; set; }
    public string ModuleStatusExplanation { get; set; }
}
