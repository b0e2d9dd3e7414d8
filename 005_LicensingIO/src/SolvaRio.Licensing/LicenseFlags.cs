/*
 * Bit flags that report why a license check failed, one bit per reason so several can be combined;
 * zero means no reason at all, and IsSuccess tests exactly that value.
 */
using System;

namespace SolvaRio.Licensing;

[Flags]
public enum LicenseFlags
{
    Valid = 0,
    KeyVersionException = 1 << 0,
    KeyFormatException = 1 << 1,
    VerificationException = 1 << 2,
    UnknownRsaKey = 1 << 3,
    WrongFormat = 1 << 4,
    Expired = 1 << 5,
    TokenExpired = 1 << 6,
    ProductMissing = 1 << 7,
    ProductVersion = 1 << 8,
    UpdateDue = 1 << 9,
    Hardware = 1 << 10,
    Domain = 1 << 11,
    Online = 1 << 12,
    Trial = 1 << 13,
}

public static class LicenseFlagsExtensions
{
    public static bool IsSuccess(this LicenseFlags flags) => flags == LicenseFlags.Valid;
}
