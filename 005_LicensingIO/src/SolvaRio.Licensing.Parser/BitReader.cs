/*
 * Decodes the variable-length unsigned integers and length-prefixed byte strings used by the
 * license key format, reading from a caller's MemoryStream and advancing its position.
 * ReadUIntWithPrefix is the core decoder and ReadUInt is its zero-prefix form. ReadString and
 * ReadBytes read their length with it, then unmask the payload with a repeating byte pattern.
 */
using System;
using System.IO;
using System.Runtime.Intrinsics.Arm;
using System.Text;

namespace SolvaRio.Licensing.Parser;

public static class BitReader
{
    /// <summary>
    /// Same encoding with no reserved prefix bits, so the whole first byte carries the length
    /// marker and the value.
    /// </summary>
    public static uint ReadUInt(MemoryStream ms)
    {
        return ReadUIntWithPrefix(ms, 0).Value;
    }

    /// <summary>
    /// The first byte holds prefixLength reserved high bits, then a run of 1 bits ended by a 0 that
    /// gives how many extra bytes follow. The remaining bits plus those bytes form a big-endian
    /// value. Example with prefixLength 0: bytes 0x81 0x2C match the 10 marker, keep 0x01 from the
    /// first byte and give 0x012C = 300.
    /// </summary>
    public static (uint Value, byte Prefix) ReadUIntWithPrefix(MemoryStream ms, byte prefixLength)
    {
        uint b = (uint)ms.ReadByte();
        // The returned prefix keeps its bits in place at the top of the byte rather than shifted
        // down.
        uint prefixMask = ~((uint)0xFF >> prefixLength);
        byte prefix = (byte)(b & prefixMask);
        // Shifting past the prefix lines the marker bits up at bit 7, so the same marker tests
        // serve every prefix length.
        uint b0 = b << prefixLength;
        if ((b0 & 0b_1000_0000) == 0)
        {
            uint mask0 = (uint)0xFF >> (prefixLength + 1);
            return (
                Value: (b & mask0),
                Prefix: prefix
                );
        }
        else if ((b0 & 0b_1100_0000) == 0b_1000_0000)
        {
            uint mask1 = (uint)0xFF >> (prefixLength + 2);
            // On a little-endian host bytes[0] is the least significant byte for BitConverter, so
            // the last byte read ends up lowest.
            byte[] bytes = new byte[4];
            bytes[1] = (byte)(b & mask1);
            bytes[0] = (byte)ms.ReadByte();
            return (
                Value: BitConverter.ToUInt32(bytes, 0),
                Prefix: prefix
                );
        }
        else if ((b0 & 0b_1110_0000) == 0b_1100_0000)
        {
            uint mask2 = (uint)0xFF >> (prefixLength + 3);
            byte[] bytes = new byte[4];
            bytes[2] = (byte)(b & mask2);
            bytes[1] = (byte)ms.ReadByte();
            bytes[0] = (byte)ms.ReadByte();
            return (
                Value: BitConverter.ToUInt32(bytes, 0),
                Prefix: prefix
                );
        }
        else if ((b0 & 0b_1111_0000) == 0b_1110_0000)
        {
            uint mask3 = (uint)0xFF >> (prefixLength + 4);
            byte[] bytes = new byte[4];
            bytes[3] = (byte)(b & mask3);
            bytes[2] = (byte)ms.ReadByte();
            bytes[1] = (byte)ms.ReadByte();
            bytes[0] = (byte)ms.ReadByte();
            return (
                Value: BitConverter.ToUInt32(bytes, 0),
                Prefix: prefix
                );
        }
        else if ((b0 & 0b11111000) == 0b_1111_0000)
        {
            // Marker 11110 ignores the rest of the first byte and takes all 32 bits from the next
            // four bytes.
            byte[] bytes = new byte[4];
            bytes[3] = (byte)ms.ReadByte();
            bytes[2] = (byte)ms.ReadByte();
            bytes[1] = (byte)ms.ReadByte();
            bytes[0] = (byte)ms.ReadByte();
            return (
                Value: BitConverter.ToUInt32(bytes, 0),
                Prefix: prefix
                );
        }
        else
        {
            // Five or more leading marker bits are not a valid length.
            throw new InvalidOperationException();
        }
    }

    public static string ReadString(MemoryStream ms)
    {
        uint len = ReadUInt(ms);
        var bytes = new byte[len];
        ms.Read(bytes, 0, bytes.Length);
        var obfuscationPattern = AssetManager.GetAsset(typeof(string).Name, "asset");
        for (int i = 0; i < bytes.Length; i++)
        {
            // XOR with the pattern, cycled by i modulo its length; the same operation applied
            // again restores the stored bytes.
            bytes[i] ^= obfuscationPattern[i % obfuscationPattern.Length];
        }
        return Encoding.UTF8.GetString(bytes);
    }

    public static byte[] ReadBytes(MemoryStream ms)
    {
        uint len = ReadUInt(ms);
        var bytes = new byte[len];
        ms.Read(bytes, 0, bytes.Length);
        // Uses the same pattern as ReadString, so binary values and strings are unmasked the same
        // way.
        var obfuscationPattern = AssetManager.GetAsset(typeof(string).Name, "asset");
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] ^= obfuscationPattern[i % obfuscationPattern.Length];
        }
        return bytes;
    }
}
