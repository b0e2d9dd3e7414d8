/*
 * Reads a signed license container into a key and checks that key against a product instance,
 * collecting every problem as a LicenseFlags bit instead of stopping at the first one. Read serves
 * both entry points. Parse uses the default key store and reports only format problems.
 * VerifyProduct2 adds checks for expiry, token, product presence, version, update due date,
 * hardware and domain. Success requires a key and flags that IsSuccess accepts.
 */
using System;
using System.Linq;

namespace SolvaRio.Licensing.Parser;

public class LicenseCheckResult
{
    public LicenseCheckResult(IKey? key, LicenseFlags flags)
    {
        Key = key;
        Flags = flags;
    }

    public IKey? Key { get; }

    public LicenseFlags Flags { get; }

    /// <summary>
    /// A missing key makes Success false whatever the flags say.
    /// </summary>
    public bool Success => Key != null && Flags.IsSuccess();
}

public static class LicenseParser
{
    public static (LicenseCheckResult, LicenseFlags) Parse(LicenseContainer container)
    {
        var result = Read(container, KeyStore.Default);
        return (result, result.Flags);
    }

    public static LicenseCheckResult VerifyProduct2(LicenseContainer container, IKeyStore keyStore, ProductInstanceDescriptor descriptor)
    {
        var read = Read(container, keyStore);
        var key = read.Key;
        // Without a key only the format flags are returned; no date or product checks run.
        if (key == null)
        {
            return read;
        }

        var flags = read.Flags;
        var now = DateTime.Now;

        // Grace days extend expiry before the comparison with today's local date: expiry on day 10
        // with a grace of 5 is expired from day 16. A null expiration compares false, so the key
        // never expires.
        if (key.ExpirationDate?.AddDays(key.GracePeriod ?? 0) < now.Date)
        {
            flags |= LicenseFlags.Expired;
        }

        // A null token expiry compares false, so no flag is set.
        if (key.TokenExpirationUtcTime < DateTime.UtcNow)
        {
            flags |= LicenseFlags.TokenExpired;
        }

        // Without a product code only the hardware check runs, and only when the key lists any
        // fingerprints.
        if (descriptor.ProductCode == null)
        {
            if (key.HardwareFingerprints != null && !HasHardware(key, descriptor))
            {
                flags |= LicenseFlags.Hardware;
            }

            return new LicenseCheckResult(key, flags);
        }

        var product = key.Products?.FirstOrDefault(a => a.ProductCode == descriptor.ProductCode);
        if (product == null)
        {
            // A missing product returns at once with the date flags gathered so far; the later
            // checks need a product.
            return new LicenseCheckResult(key, flags | LicenseFlags.ProductMissing);
        }

        if (!VersionMatches(product.Version, descriptor.ProductVersion))
        {
            flags |= LicenseFlags.ProductVersion;
        }

        // The product's own UpdateDue overrides the key's. The flag is set only when the issue
        // date is later; a null issue date compares false.
        var updateDue = product.UpdateDue ?? key.UpdateDue;
        if (updateDue.HasValue && descriptor.ProductIssueDate > updateDue)
        {
            flags |= LicenseFlags.UpdateDue;
        }

        if (product.RestrictByHardwareFingerprint && !HasHardware(key, descriptor))
        {
            flags |= LicenseFlags.Hardware;
        }

        // Domains compare case-insensitively. A descriptor without a domain, or a key without
        // domains, fails a domain-restricted product.
        if (product.RestrictByDomain && (descriptor.Domain == null || key.Domains?.Contains(descriptor.Domain, StringComparer.OrdinalIgnoreCase) != true))
        {
            flags |= LicenseFlags.Domain;
        }

        return new LicenseCheckResult(key, flags);
    }

    private static LicenseCheckResult Read(LicenseContainer container, IKeyStore keyStore)
    {
        if (container?.Data == null || container.Data.Length == 0)
        {
            return new LicenseCheckResult(null, LicenseFlags.WrongFormat);
        }

        try
        {
            var (key, flags) = KeyParser.Parse(container.Data, keyStore);
            // A parser that returns no key still counts as a format failure, added to whatever
            // flags it reported.
            return new LicenseCheckResult(key, key == null ? flags | LicenseFlags.WrongFormat : flags);
        }
        catch (Exception)
        {
            // Any exception thrown while parsing is reported as WrongFormat with no key.
            return new LicenseCheckResult(null, LicenseFlags.WrongFormat);
        }
    }

    private static bool HasHardware(IKey key, ProductInstanceDescriptor descriptor)
    {
        var fingerprint = descriptor.Hardware?.Fingerprint;
        // Bytes are compared one by one; a descriptor with no fingerprint never matches.
        return fingerprint != null && key.HardwareFingerprints?.Any(a => a.AsSpan().SequenceEqual(fingerprint)) == true;
    }

    // Версия в ключе задаёт только значимые части: "2" разрешает 2.x, "2.1" — 2.1.x, "*" или пусто — любую.
    private static bool VersionMatches(string? keyVersion, Version? productVersion)
    {
        if (string.IsNullOrEmpty(keyVersion) || keyVersion == "*" || productVersion == null)
        {
            return true;
        }

        var parts = keyVersion.Split('.');
        // An unset Build or Revision is -1 in Version and is treated as 0 below, so key "2.1.0"
        // matches product version 2.1.
        var actual = new[] { productVersion.Major, productVersion.Minor, productVersion.Build, productVersion.Revision };
        // Key "2.1" against 2.1.7 compares 2=2 and then 1=1 and accepts. Key "2.2" rejects at the
        // second part. Parts beyond the fourth are ignored.
        for (int i = 0; i < parts.Length && i < actual.Length; i++)
        {
            if (parts[i] == "*")
            {
                return true;
            }

            // A part that is not a number rejects the version.
            if (!int.TryParse(parts[i], out var part) || part != Math.Max(actual[i], 0))
            {
                return false;
            }
        }

        return true;
    }
}
