/*
 * Checks and decodes a signed license key blob. The leading version number picks the layout, and
 * the layout-1 header gives the sizes of the key payload and its signature. The signature is
 * verified against a public key from the supplied IKeyStore, and the payload is handed to
 * KeyReader. The format, version and signature checks here report problems through LicenseFlags
 * instead of throwing.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

namespace SolvaRio.Licensing.Parser;

public static class KeyParser
{
    public static (IKey? Key, LicenseFlags LicenseFlags) Parse(byte[] data, IKeyStore keyStore)
    {
        using var ms = new MemoryStream(data, writable: false);

        uint keyVersion = BitReader.ReadUInt(ms);

        // The position is reset so Parse1 reads the version again as part of its own header.
        ms.Position = 0;
        // Any version other than 1 yields a null key.
        return keyVersion switch
        {
            1 => Parse1(ms, keyStore),
            _ => EmptyResult(LicenseFlags.KeyVersionException)
        };
    }

    private static (IKey? Key, LicenseFlags LicenseFlags) Parse1(MemoryStream ms, IKeyStore keyStore)
    {
        uint version = BitReader.ReadUInt(ms);
        uint signerKeyId = BitReader.ReadUInt(ms);
        uint keyDataLength = BitReader.ReadUInt(ms);
        uint signLength = BitReader.ReadUInt(ms);

        // The header must be followed by exactly the payload and the signature, with no missing or
        // trailing bytes. For example, a 4-byte header, 10-byte payload and 16-byte signature need
        // a 30-byte blob.
        if (ms.Position + keyDataLength + signLength != ms.Length)
        {
            return EmptyResult(LicenseFlags.KeyFormatException);
        }

        var keyBytes = new byte[keyDataLength];
        ms.Read(keyBytes, 0, keyBytes.Length);
        var signBytes = new byte[signLength];
        ms.Read(signBytes, 0, signBytes.Length);

        var flags = LicenseFlags.Valid;

        var rsa = new RSACryptoServiceProvider();
        var publicKey = keyStore.GetKey((int)signerKeyId);
        if (publicKey == null)
        {
            flags = LicenseFlags.VerificationException | LicenseFlags.UnknownRsaKey;
        }
        else
        {
            rsa.ImportParameters(publicKey.Value);
            // Checks the signature over the payload bytes only, hashed with SHA-256.
            if (!rsa.VerifyData(keyBytes, SHA256.Create(), signBytes))
            {
                flags = LicenseFlags.VerificationException;
            }
        }

        // The payload is decoded and returned whatever the verification outcome, so callers must
        // check the flags before relying on the key.
        var key = KeyReader.Read(keyBytes);
        return (key, flags);
    }

    /// <summary>
    /// The key is null; only the flags carry the outcome.
    /// </summary>
    private static (IKey? Key, LicenseFlags LicenseFlags) EmptyResult(LicenseFlags flags)
    {
        return (default, flags);
    }
}
