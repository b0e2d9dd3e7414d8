/*
 * Carries a serial-number GUID plus a cancellation token, so the receiver can abort.
 */
using System;
using System.Threading;

namespace SolvaRio.Installer.UI.Models.Messages;

public class AddHardwareIdMessage
{
    public Guid SerialNumber { get; set; }

    public CancellationToken CancellationToken { get; set; }
}
