/*
 * Message payload holding a single serial-number GUID that identifies the item to act on.
 */
using System;

namespace SolvaRio.Installer.UI.Models.Messages;

public class RemoveLicenseMessage
{
    public Guid SerialNumber { get; set; }
}
