/*
 * Turns a verified key payload into a Key object. The payload starts with a key code, followed by
 * sections that each begin with a header byte. The reader peeks that byte, picks the one section
 * reader whose mask and expected value match, and lets it consume the section. Bit 0 of most
 * headers marks the last section, and 0x81 acts as a terminator. Products nest the same scheme:
 * ReadProduct runs its own section loop on the shared stream. After parsing, HandleProperties
 * copies one integer property into GracePeriod.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolvaRio.Licensing.Parser;

public class KeyReader
{
    /// <summary>
    /// Every reader shares this stream and its position, so each must consume exactly its own bytes
    /// for the next header peek to land correctly.
    /// </summary>
    private readonly MemoryStream _ms;

    private KeyReader(MemoryStream ms)
    {
        _ms = ms;
    }

    /// <summary>
    /// ReadKey must finish before HandleProperties, which looks at the parsed IntProperties; the
    /// stream is disposed on return.
    /// </summary>
    public static IKey Read(byte[] data)
    {
        using var ms = new MemoryStream(data, writable: false);
        var r = new KeyReader(ms);
        var key = r.ReadKey();
        r.HandleProperties(key);
        return key;
    }

    private Key ReadKey()
    {
        var key = new Key
        {
            KeyCode = BitReader.ReadUInt(_ms)
        };

        // Headers 00xxxxxx and 01xxxxxx are date sections whose low six bits belong to the day
        // count. The other entries fix six or all eight bits, leaving bit 0 as the last-section
        // flag and bit 1 as the count-present flag. No two patterns overlap.
        var readers = new List<(int Mask, int Expected, Func<Key, bool> Read)>
        {
            new ( 0b_1100_0000, 0b_0000_0000, ReadExpirationDateSection ),
            new ( 0b_1100_0000, 0b_0100_0000, ReadUpdateDueSection),
            new ( 0b_1111_1111, 0b_1000_0001, ReadSectionsAbsent ),
            new ( 0b_1111_1100, 0b_1000_0100, ReadTokenExpirationUtcTimeSection ),
            new ( 0b_1111_1100, 0b_1100_0100, ReadDomainsSection ),
            new ( 0b_1111_1100, 0b_1100_1000, ReadHardwareFingerprintsSection ),
            new ( 0b_1111_1100, 0b_1100_1100, ReadProductsSection ),
            new ( 0b_1111_1100, 0b_1101_0000, ReadFeaturesSection ),
            new ( 0b_1111_1100, 0b_1101_0100, ReadIntPropertiesSection ),
            new ( 0b_1111_1100, 0b_1101_1000, ReadStringPropertiesSection ),
            new ( 0b_1111_1100, 0b_1101_1100, ReadBinaryPropertiesSection ),
        };
        Func<Key, bool> read;
        do
        {
            int sectionHeader = _ms.ReadByte();
            // Step back so the chosen reader sees the header byte itself.
            _ms.Position--;
            // Single throws when no pattern matches, for example a 0xA0 header, which ends parsing
            // with an exception.
            read = readers.Single(a => (sectionHeader & a.Mask) == a.Expected).Read;
        }
        while (!read(key));

        return key;
    }

    private void HandleProperties(Key key)
    {
        // Integer property 1001, when present, sets GracePeriod. A missing dictionary or key
        // leaves GracePeriod unchanged, and a negative value wraps when cast to uint.
        if (key.IntProperties?.TryGetValue(1001, out var gracePeriod) ?? false)
        {
            key.GracePeriod = (uint)gracePeriod;
        }
    }

    private IProduct ReadProduct()
    { 
        Product p = new Product
        {
            ProductCode = BitReader.ReadUInt(_ms),
            Version = BitReader.ReadString(_ms)
        };

        // Unlike the section headers, this flag byte is consumed, not peeked.
        int sectionHeader = _ms.ReadByte();
        p.RestrictByDomain = (sectionHeader & 0b_0000_0001) != 0;
        p.RestrictByHardwareFingerprint = (sectionHeader & 0b_0000_0010) != 0;

        // There is no expiration-date entry here, so a 00xxxxxx header inside a product throws.
        var readers = new List<(int Mask, int Expected, Func<Product, bool> Read)>
        {
            new ( 0b_1100_0000, 0b_0100_0000, ReadUpdateDueSection),
            new ( 0b_1111_1111, 0b_1000_0001, ReadSectionsAbsent ),
            new ( 0b_1111_1100, 0b_1101_0000, ReadFeaturesSection ),
            new ( 0b_1111_1100, 0b_1101_0100, ReadIntPropertiesSection ),
            new ( 0b_1111_1100, 0b_1101_1000, ReadStringPropertiesSection ),
            new ( 0b_1111_1100, 0b_1101_1100, ReadBinaryPropertiesSection ),
        };
        // A reader returning true, including the 0x81 terminator, ends this product only; control
        // returns to the products loop.
        Func<Product, bool> read;
        do
        {
            sectionHeader = _ms.ReadByte();
            _ms.Position--;
            read = readers.Single(a => (sectionHeader & a.Mask) == a.Expected).Read;
        }
        while (!read(p));

        return p;
    }

    private bool ReadExpirationDateSection(Key key)
    {
        // Always returns false, so a date section is never last; another section or 0x81 must
        // follow.
        key.ExpirationDate = ReadDateOffsett14();
        return false;
    }

    private bool ReadUpdateDueSection(Key key)
    {
        key.UpdateDue = ReadDateOffsett14();
        return false;
    }

    private bool ReadSectionsAbsent(Key key)
    {
        // Consumes the 0x81 terminator byte and ends the section loop.
        int length = _ms.ReadByte();
        return true;
    }

    private bool ReadTokenExpirationUtcTimeSection(Key key)
    {
        int sectionHeader = _ms.ReadByte();
        var bytes = new byte[8];
        _ms.Read(bytes, 0, bytes.Length);
        // The eight bytes are read in host byte order as Unix seconds.
        long unixTimeSeconds = BitConverter.ToInt64(bytes, 0);
        // FromUnixTimeSeconds yields a zero-offset value, so its DateTime already holds UTC and
        // only the kind needs setting.
        DateTime utcDateTime = DateTimeOffset.FromUnixTimeSeconds(unixTimeSeconds).DateTime;
        key.TokenExpirationUtcTime = DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc);
        return (sectionHeader & 0b_0000_0001) != 0;
    }

    private bool ReadDomainsSection(Key key)
    {
        int sectionHeader = _ms.ReadByte();
        uint length = BitReader.ReadUInt(_ms);
        // Without bit 1 the section holds exactly one domain and no count.
        uint count = 1;
        if ((sectionHeader & 0b_0000_0010) != 0)
        {
            count = BitReader.ReadUInt(_ms);
        }
        var l = new List<string>();
        for (int i = 0; i < count; i++)
        {
            l.Add(BitReader.ReadString(_ms));
        }
        key.Domains = l;
        return (sectionHeader & 0b_0000_0001) != 0;
    }

    private bool ReadHardwareFingerprintsSection(Key key)
    {
        int sectionHeader = _ms.ReadByte();
        uint length = BitReader.ReadUInt(_ms);
        uint count = 1;
        if ((sectionHeader & 0b_0000_0010) != 0)
        {
            count = BitReader.ReadUInt(_ms);
        }
        var l = new List<byte[]>();
        for (int i = 0; i < count; i++)
        {
            // Each fingerprint is a fixed 20 bytes with no length prefix.
            var bytes = new byte[20];
            _ms.Read(bytes, 0, bytes.Length);
            l.Add(bytes);
        }
        key.HardwareFingerprints = l;
        return (sectionHeader & 0b_0000_0001) != 0;
    }

    private bool ReadProductsSection(Key key)
    {
        int sectionHeader = _ms.ReadByte();
        uint length = BitReader.ReadUInt(_ms);
        uint count = 1;
        if ((sectionHeader & 0b_0000_0010) != 0)
        {
            count = BitReader.ReadUInt(_ms);
        }
        var l = new List<IProduct>();
        for (int i = 0; i < count; i++)
        {
            // Each product runs its full nested section loop on the shared stream before the next
            // product starts.
            var product = ReadProduct();
            l.Add(product);
        }
        key.Products = l;
        return (sectionHeader & 0b_0000_0001) != 0;
    }

    private bool ReadFeaturesSection(Key key)
    {
        // The Key wrappers store the parsed value on the key and pass on the last-section flag.
        var (value, hasExtraSection) = ReadFeaturesSection();
        key.Features = value;
        return hasExtraSection;
    }

    private bool ReadIntPropertiesSection(Key key)
    {
        var (value, hasExtraSection) = ReadIntPropertiesSection();
        key.IntProperties = value;
        return hasExtraSection;
    }

    private bool ReadStringPropertiesSection(Key key)
    {
        var (value, hasExtraSection) = ReadStringPropertiesSection();
        key.StringProperties = value;
        return hasExtraSection;
    }

    private bool ReadBinaryPropertiesSection(Key key)
    {
        var (value, hasExtraSection) = ReadBinaryPropertiesSection();
        key.BinaryProperties = value;
        return hasExtraSection;
    }

    private bool ReadUpdateDueSection(Product product)
    {
        // Product wrappers reuse the same section body readers as keys; only the target object
        // differs.
        product.UpdateDue = ReadDateOffsett14();
        return false;
    }

    private bool ReadFeaturesSection(Product product)
    {
        var (value, hasExtraSection) = ReadFeaturesSection();
        product.Features = value;
        return hasExtraSection;
    }

    private bool ReadIntPropertiesSection(Product product)
    {
        var (value, hasExtraSection) = ReadIntPropertiesSection();
        product.IntProperties = value;
        return hasExtraSection;
    }

    private bool ReadStringPropertiesSection(Product product)
    {
        var (value, hasExtraSection) = ReadStringPropertiesSection();
        product.StringProperties = value;
        return hasExtraSection;
    }

    private bool ReadBinaryPropertiesSection(Product product)
    {
        var (value, hasExtraSection) = ReadBinaryPropertiesSection();
        product.BinaryProperties = value;
        return hasExtraSection;
    }

    private (IReadOnlyDictionary<uint, int>, bool) ReadIntPropertiesSection()
    {
        int sectionHeader = _ms.ReadByte();
        uint length = BitReader.ReadUInt(_ms);
        // Unlike domain, fingerprint and product sections, these sections always carry a count.
        uint count = BitReader.ReadUInt(_ms);
        var d = new Dictionary<uint, int>();
        for (int i = 0; i < count; i++)
        {
            uint key = BitReader.ReadUInt(_ms);
            var int32 = new byte[4];
            _ms.Read(int32, 0, int32.Length);
            // Values are four bytes in host byte order.
            int value = BitConverter.ToInt32(int32, 0);
            // Dictionary.Add throws on a duplicate property key.
            d.Add(key, value);
        }
        return (d, (sectionHeader & 0b_0000_0001) != 0);
    }

    private (IReadOnlyDictionary<uint, string>, bool) ReadStringPropertiesSection()
    {
        int sectionHeader = _ms.ReadByte();
        uint length = BitReader.ReadUInt(_ms);
        uint count = BitReader.ReadUInt(_ms);
        var d = new Dictionary<uint, string>();
        for (int i = 0; i < count; i++)
        {
            uint key = BitReader.ReadUInt(_ms);
            string value = BitReader.ReadString(_ms);
            d.Add(key, value);
        }
        return (d, (sectionHeader & 0b_0000_0001) != 0);
    }

    private (IReadOnlyDictionary<uint, byte[]>, bool) ReadBinaryPropertiesSection()
    {
        int sectionHeader = _ms.ReadByte();
        uint length = BitReader.ReadUInt(_ms);
        uint count = BitReader.ReadUInt(_ms);
        var d = new Dictionary<uint, byte[]>();
        for (int i = 0; i < count; i++)
        {
            uint key = BitReader.ReadUInt(_ms);
            byte[] value = BitReader.ReadBytes(_ms);
            d.Add(key, value);
        }
        return (d, (sectionHeader & 0b_0000_0001) != 0);
    }

    /// <summary>
    /// The payload is length bytes long. A byte with the top bit clear is a bitmap of seven
    /// features for the current group, numbered group*7 + bit. A byte with the top bit set is a
    /// varint that skips groups. Example: 0x05 0x82 0x01 sets features 0 and 2, skips from group 1
    /// to group 3, then sets feature 21.
    /// </summary>
    private (IReadOnlySet<uint>, bool) ReadFeaturesSection()
    {
        int sectionHeader = _ms.ReadByte();
        uint length = BitReader.ReadUInt(_ms);
        var l = new HashSet<uint>();
        uint count = 0;
        long end = _ms.Position + length;
        while(_ms.Position < end)
        { 
            int set = _ms.ReadByte();
            if ((set & 0b_1000_0000) != 0)
            {
                // Step back so the varint decoder sees the whole byte, with its set top bit taken
                // as the 1-bit prefix.
                _ms.Position -= 1;
                uint offsetStep = BitReader.ReadUIntWithPrefix(_ms, (byte)1).Value;
                count += offsetStep;
            }
            else
            {
                for (byte i = 0; i < 7; i++)
                {
                    if ((set & (1 << i)) != 0)
                    {
                        l.Add(count * 7 + i);
                    }
                }
                // Each bitmap byte advances one group of seven.
                count += 1;
            }
        }
        return (l, (sectionHeader & 0b_0000_0001) != 0);
    }

    private bool ReadSectionsAbsent(Product key)
    {
        // Same terminator handling as for keys.
        int length = _ms.ReadByte();
        return true;
    }

    /// <summary>
    /// The low six bits of the first byte, whose top bits are the section tag, and the whole second
    /// byte form a 14-bit day count of up to 16383. That count is added to the fixed base date; for
    /// example, 0x41 0x00 gives 256 days.
    /// </summary>
    private DateTime ReadDateOffsett14()
    {
        byte[] bytes = new byte[4];
        bytes[1] = (byte)(_ms.ReadByte() & 0x3F);
        bytes[0] = (byte)_ms.ReadByte();
        uint days = BitConverter.ToUInt32(bytes, 0);
        var dateTime = new DateTime(2020, 1, 1);
        return dateTime.AddDays(days);
    }
}
