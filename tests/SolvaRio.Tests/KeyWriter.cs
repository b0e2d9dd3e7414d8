using SolvaRio.Licensing.Parser;

namespace SolvaRio.Tests;

// Пишет ключ в байтовом формате, который читают KeyParser / KeyReader / BitReader (без подписи).
public class KeyWriter
{
    private readonly MemoryStream _ms = new();

    public byte[] ToArray() => _ms.ToArray();

    public KeyWriter UInt(uint value)
    {
        // Values below 0x80 take one byte. Larger values take two, with the high bit set on the
        // first byte: 300 becomes 0x81 0x2C. Only values below 0x8000 round-trip.
        if (value < 0x80) Byte(value);
        else Bytes(0x80 | (value >> 8), value);
        return this;
    }

    public KeyWriter Byte(uint b) { _ms.WriteByte((byte)b); return this; }

    public KeyWriter Bytes(params uint[] bytes) { foreach (var b in bytes) Byte(b); return this; }

    public KeyWriter Raw(byte[] bytes) { _ms.Write(bytes); return this; }

    public KeyWriter Blob(byte[] bytes)
    {
        var pattern = AssetManager.GetAsset("String", "asset");
        UInt((uint)bytes.Length);
        // The length prefix is plain, while the payload is XORed with the asset pattern repeated
        // over its length.
        return Raw(bytes.Select((b, i) => (byte)(b ^ pattern[i % pattern.Length])).ToArray());
    }

    public KeyWriter String(string value) => Blob(System.Text.Encoding.UTF8.GetBytes(value));

    // Дата — 14 бит дней от 2020-01-01, старшие два бита — тип секции
    public KeyWriter Date(uint sectionBits, DateTime date)
    {
        // 2027-03-01 is 2616 days (0xA38) after the base date, written as 0x0A|sectionBits
        // followed by 0x38.
        var days = (uint)(date - new DateTime(2020, 1, 1)).TotalDays;
        return Bytes(sectionBits | (days >> 8), days);
    }

    // Секция со списком: заголовок, длина (не проверяется читателем), число элементов
    public KeyWriter List(uint header, bool last, int count, Action<KeyWriter> items)
    {
        // Bit 0 marks the last section, as in MinimalBody's 0x81.
        Byte(header | 0b10 | (last ? 1u : 0u)).UInt(0).UInt((uint)count);
        items(this);
        return this;
    }

    public static byte[] Envelope(byte[] body, uint keyVersion = 1, uint signerKeyId = 1, int extra = 0)
    {
        // The signature is 128 zero bytes. `extra` appends bytes beyond the declared lengths,
        // which the parser reports as KeyFormatException.
        var signature = new byte[128];
        var w = new KeyWriter().UInt(keyVersion).UInt(signerKeyId).UInt((uint)body.Length).UInt((uint)signature.Length);
        return w.Raw(body).Raw(signature).Raw(new byte[extra]).ToArray();
    }

    // Самое короткое тело ключа: код ключа и «секций больше нет»
    public static byte[] MinimalBody() => new KeyWriter().UInt(7).Byte(0x81).ToArray();
}
