/*
 * The decoded license key model. A key holds dates, a grace period, allowed domains, hardware
 * fingerprints and products. Each product has a code, a version pattern, restriction switches and
 * an optional due date. Both keys and products have feature sets and properties keyed by number.
 * IKeyStore supplies RSA parameters by key id. The parser-side Key and Product classes are
 * settable implementations of the read-only interfaces.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SolvaRio.Licensing
{
    public interface IKeyStore
    {
        /// <summary>
        /// The nullable result lets a store report that it has no key for an id.
        /// </summary>
        RSAParameters? GetKey(int keyId);
    }

    public interface IProduct
    {
        uint ProductCode { get; }
        /// <summary>
        /// A pattern checked by LicenseParser's VersionMatches, such as "2", "2.1", "*" or empty.
        /// </summary>
        string Version { get; }
        bool RestrictByDomain { get; }
        /// <summary>
        /// When true, LicenseParser requires the descriptor's fingerprint to appear in the key's
        /// HardwareFingerprints.
        /// </summary>
        bool RestrictByHardwareFingerprint { get; }
        /// <summary>
        /// When set, this takes precedence over the key-level UpdateDue in LicenseParser.
        /// </summary>
        DateTime? UpdateDue { get; }
        IReadOnlySet<uint>? Features { get; }
        IReadOnlyDictionary<uint, int>? IntProperties { get; }
        IReadOnlyDictionary<uint, string>? StringProperties { get; }
        IReadOnlyDictionary<uint, byte[]>? BinaryProperties { get; }
    }

    public interface IKey
    {
        uint KeyCode { get; }
        DateTime? ExpirationDate { get; }
        DateTime? UpdateDue { get; }
        /// <summary>
        /// Compared against the current UTC time; a past value sets TokenExpired.
        /// </summary>
        DateTime? TokenExpirationUtcTime { get; }
        /// <summary>
        /// Days added to ExpirationDate before the key counts as expired; null adds none.
        /// </summary>
        uint? GracePeriod { get; }
        IReadOnlyList<string>? Domains { get; }
        /// <summary>
        /// Each entry is compared byte by byte with a descriptor fingerprint. When this is
        /// non-null, a check without a product code is restricted by hardware.
        /// </summary>
        IReadOnlyList<byte[]>? HardwareFingerprints { get; }
        IReadOnlyList<IProduct>? Products { get; }
        IReadOnlySet<uint>? Features { get; }
        IReadOnlyDictionary<uint, int>? IntProperties { get; }
        IReadOnlyDictionary<uint, string>? StringProperties { get; }
        IReadOnlyDictionary<uint, byte[]>? BinaryProperties { get; }
    }
}

namespace SolvaRio.Licensing.Parser
{
    public class Product : IProduct
    {
        public uint ProductCode { get; set; }
        public string Version { get; set; }
        public bool RestrictByDomain { get; set; }
        public bool RestrictByHardwareFingerprint { get; set; }
        public DateTime? UpdateDue { get; set; }
        public IReadOnlySet<uint>? Features { get; set; }
        public IReadOnlyDictionary<uint, int>? IntProperties { get; set; }
        public IReadOnlyDictionary<uint, string>? StringProperties { get; set; }
        public IReadOnlyDictionary<uint, byte[]>? BinaryProperties { get; set; }
    }

    public class Key : IKey
    {
        public uint KeyCode { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public DateTime? UpdateDue { get; set; }
        public DateTime? TokenExpirationUtcTime { get; set; }
        public uint? GracePeriod { get; set; }
        public IReadOnlyList<string>? Domains { get; set; }
        public IReadOnlyList<byte[]>? HardwareFingerprints { get; set; }
        public IReadOnlyList<IProduct>? Products { get; set; }
        public IReadOnlySet<uint>? Features { get; set; }
        public IReadOnlyDictionary<uint, int>? IntProperties { get; set; }
        public IReadOnlyDictionary<uint, string>? StringProperties { get; set; }
        public IReadOnlyDictionary<uint, byte[]>? BinaryProperties { get; set; }
    }
}
