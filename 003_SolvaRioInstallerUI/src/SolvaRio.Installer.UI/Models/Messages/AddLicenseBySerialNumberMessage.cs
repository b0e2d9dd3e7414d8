/*
 * Message payload holding a single GUID serial number, with nothing else attached.
 */
using System;

namespace SolvaRio.Installer.UI.Models.Messages;

public class AddLicenseBySerialNumberMessage
{
    public Guid SerialNumber { get; set; }
}
