/*
 * Message that describes a started installer operation: product code, version, channel, per-module
 * switches, properties and operation kind.
 */
using System.Collections.Generic;

namespace SolvaRio.Installer.UI.Models.Messages;

public class InstallationProcessStartedMessage
{
    public string ProductCode { get; set; }

    public string ProductVersion { get; set; }

    public string Channel { get; set; }

    public Dictionary<string, bool> Modules { get; set; }

    public Dictionary<string, string> Properties { get; set; }

    public ProcessType ProcessType { get; set; }
}
