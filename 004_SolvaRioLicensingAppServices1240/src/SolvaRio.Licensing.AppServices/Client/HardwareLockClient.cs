/*
 * Request pairing a license serial number with hardware info to attach, and the response carrying
 * the attach status.
 */
namespace SolvaRio.Licensing.AppServices.Client;

public class AttachHardwareFingerprintRequest
{
    public Guid SerialNumber { get; set; }

    public HardwareInfo Hardware { get; set; } = null!;
}

public class AttachHardwareFingerprintResponse
{
    public HardwareAttachStatus Status { get; set; }
}
