using System;
using System.Collections.Generic;

namespace SolvaRio.Licensing.Parser;

// Ресурсы, зашитые в код: шаблон XOR для строк ключа и файла хранилища лицензий.
public static class AssetManager
{
    private static readonly Dictionary<(string Name, string Kind), byte[]> _assets = new()
    {
        [("String", "asset")] = new byte[] { 0x5A, 0x3C, 0xA7, 0x19, 0xE2, 0x6B, 0x90, 0x4D, 0x17, 0xC8, 0x2E, 0xB5, 0x73, 0x0F, 0xD9, 0x64 },
    };

    /// <summary>
    /// Lookup is by the exact (name, kind) pair. An unknown pair throws instead of returning null.
    /// The stored array itself is returned, not a copy.
    /// </summary>
    public static byte[] GetAsset(string name, string kind)
    {
        return _assets.TryGetValue((name, kind), out var asset)
            ? asset
            : throw new KeyNotFoundException($"Asset {kind}:{name} not found");
    }
}
