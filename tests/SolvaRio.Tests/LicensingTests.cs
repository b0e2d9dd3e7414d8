/*
 * Exercises the licensing library end to end. Keys are built with KeyWriter, wrapped in an
 * envelope whose signature is all zeros, and fed to KeyParser.Parse and
 * LicenseParser.VerifyProduct2; the tests then check the decoded fields and the LicenseFlags
 * returned. The storage tests write through one file or memory storage instance and read back
 * through a fresh one, sharing only the files in a per-test temp folder. The service test runs a
 * full generic host against the refusing license server stub and reads its log output to learn how
 * the licensed host controller judged the key.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using SolvaRio.Licensing;
using SolvaRio.Licensing.AppServices;
using SolvaRio.Licensing.AppServices.Client;
using SolvaRio.Licensing.Parser;

namespace SolvaRio.Tests;

public class KeyParserTests
{
    [Fact]
    public void Parse_DecodesEverySection()
    {
        // Twenty distinct bytes 1..20, so a swapped or truncated fingerprint would fail the
        // equality check at the end.
        var fingerprint = Enumerable.Range(1, 20).Select(a => (byte)a).ToArray();
        // Key code 300 needs the two-byte form (0x81, 0x2C). Then come the expiration and update
        // dates, the eight-byte token time, and every list kind, the last one marked with the end
        // bit so the parser stops there.
        var body = new KeyWriter()
            .UInt(300)
            .Date(0b0000_0000, new DateTime(2027, 3, 1))
            .Date(0b0100_0000, new DateTime(2026, 6, 1))
            .Byte(0b1000_0100).Raw(BitConverter.GetBytes(1_800_000_000L))
            .List(0b1100_0100, false, 2, w => w.String("example.org").String("solvario.test"))
            .List(0b1100_1000, false, 1, w => w.Raw(fingerprint))
            .List(0b1100_1100, false, 1, w => w
                .UInt(42).String("2.1").Byte(0b10)
                .Date(0b0100_0000, new DateTime(2026, 1, 1))
                .Byte(0b1101_0001).UInt(3).Bytes(0b0000_0101, 0b1000_0010 /* пропуск двух групп */, 0b0000_0001))
            .Byte(0b1101_0000).UInt(1).Byte(0b0100_0000)
            .List(0b1101_0100, false, 2, w => w.UInt(1001).Raw(BitConverter.GetBytes(30)).UInt(5).Raw(BitConverter.GetBytes(-1)))
            .List(0b1101_1000, false, 1, w => w.UInt(9).String("Иван"))
            .List(0b1101_1100, true, 1, w => w.UInt(3).Blob(new byte[] { 1, 2, 250 }))
            .ToArray();

        // The 128-byte signature in the envelope is all zeros, so the body is still decoded but
        // VerificationException is reported, and no other flag is expected.
        var (key, flags) = KeyParser.Parse(KeyWriter.Envelope(body), KeyStore.Default);

        Assert.Equal(LicenseFlags.VerificationException, flags);
        Assert.Equal(300u, key!.KeyCode);
        Assert.Equal(new DateTime(2027, 3, 1), key.ExpirationDate);
        Assert.Equal(new DateTime(2026, 6, 1), key.UpdateDue);
        // Kind is checked separately because DateTime equality compares only ticks and ignores
        // Kind.
        Assert.Equal(DateTimeKind.Utc, key.TokenExpirationUtcTime!.Value.Kind);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_800_000_000).UtcDateTime, key.TokenExpirationUtcTime);
        Assert.Equal(new[] { "example.org", "solvario.test" }, key.Domains);
        Assert.Equal(fingerprint, Assert.Single(key.HardwareFingerprints!));
        var product = Assert.Single(key.Products!);
        // The product flag byte 0b10 sets only the hardware restriction, not the domain one.
        Assert.Equal((42u, "2.1", false, true), (product.ProductCode, product.Version, product.RestrictByDomain, product.RestrictByHardwareFingerprint));
        Assert.Equal(new DateTime(2026, 1, 1), product.UpdateDue);
        // Feature byte 0b0000_0101 yields 0 and 2, 0b1000_0010 skips two groups, and 0b0000_0001
        // then yields 21. That fits seven features per byte: 3×7+0 = 21. In the same way, the
        // key-level byte 0b0100_0000 gives feature 6.
        Assert.Equal(new uint[] { 0, 2, 21 }, product.Features!.OrderBy(a => a));
        Assert.Equal(new uint[] { 6 }, key.Features);
        // Integer property 1001 is read back as GracePeriod, while property 5 keeps -1, so the
        // four-byte values are signed.
        Assert.Equal(30u, key.GracePeriod);
        Assert.Equal(-1, key.IntProperties![5]);
        Assert.Equal("Иван", key.StringProperties![9]);
        Assert.Equal(new byte[] { 1, 2, 250 }, key.BinaryProperties![3]);
    }

    /// <summary>
    /// Key version 2 and a trailing extra byte are each rejected outright with a null key. An
    /// unknown signer id 99 still yields the parsed key, with UnknownRsaKey added to the
    /// verification flag.
    /// </summary>
    [Fact]
    public void Parse_FlagsKeyVersionFormatAndSigner()
    {
        var body = KeyWriter.MinimalBody();

        Assert.Equal((null, LicenseFlags.KeyVersionException), KeyParser.Parse(KeyWriter.Envelope(body, keyVersion: 2), KeyStore.Default));
        Assert.Equal((null, LicenseFlags.KeyFormatException), KeyParser.Parse(KeyWriter.Envelope(body, extra: 1), KeyStore.Default));

        var (key, flags) = KeyParser.Parse(KeyWriter.Envelope(body, signerKeyId: 99), KeyStore.Default);
        Assert.Equal(LicenseFlags.VerificationException | LicenseFlags.UnknownRsaKey, flags);
        Assert.Equal(7u, key!.KeyCode);
    }

    [Fact]
    public void VerifyProduct2_NoKeyMadeHereVerifies()
    {
        var container = new LicenseContainer { Data = KeyWriter.Envelope(KeyWriter.MinimalBody(), signerKeyId: 2) };

        var result = LicenseParser.VerifyProduct2(container, KeyStore.Default, new ProductInstanceDescriptor());

        Assert.False(result.Success);
        Assert.True(result.Flags.HasFlag(LicenseFlags.VerificationException));
        // Two bytes that do not form an envelope give WrongFormat alone, without
        // VerificationException.
        Assert.Equal(LicenseFlags.WrongFormat, LicenseParser.VerifyProduct2(new LicenseContainer { Data = new byte[] { 1, 0xFF } }, KeyStore.Default, new ProductInstanceDescriptor()).Flags);
        // This body holds key code 1, a token expiry at Unix second 4,000,000,000 and the 0x81 end
        // byte. Against an empty descriptor it is expected to fail only on the signature.
        var online = new KeyWriter().UInt(1).Byte(0b1000_0100).Raw(BitConverter.GetBytes(4_000_000_000L)).Byte(0x81).ToArray();
        Assert.Equal(LicenseFlags.VerificationException, LicenseParser.VerifyProduct2(new LicenseContainer { Data = KeyWriter.Envelope(online) }, KeyStore.Default, new ProductInstanceDescriptor()).Flags);
    }

    [Fact]
    public void VerifyProduct2_ChecksProductVersionDatesAndHardware()
    {
        // The key expired in 2021 and holds one all-zero hardware fingerprint. Product 42 has
        // version "2", restricts by hardware and is due for update from 2022.
        var body = new KeyWriter().UInt(1)
            .Date(0b0000_0000, new DateTime(2021, 1, 1))
            .List(0b1100_1000, false, 1, w => w.Raw(new byte[20]))
            .List(0b1100_1100, true, 1, w => w.UInt(42).String("2").Byte(0b10).Date(0b0100_0000, new DateTime(2022, 1, 1)).Byte(0x81))
            .ToArray();
        var container = new LicenseContainer { Data = KeyWriter.Envelope(body) };
        // An all-ones fingerprint never equals the key's all-zero entry, which yields the Hardware
        // flag.
        var otherMachine = new HardwareInfo { Fingerprint = Enumerable.Repeat((byte)1, 20).ToArray() };

        // The issue date 2023-01-01 lies after the product's 2022 update date, which yields
        // UpdateDue.
        LicenseFlags Check(uint code, string version) => LicenseParser.VerifyProduct2(container, KeyStore.Default,
            new ProductInstanceDescriptor { ProductCode = code, ProductVersion = Version.Parse(version), ProductIssueDate = new DateTime(2023, 1, 1), Hardware = otherMachine }).Flags;

        var expected = LicenseFlags.VerificationException | LicenseFlags.Expired | LicenseFlags.UpdateDue | LicenseFlags.Hardware;
        Assert.Equal(expected, Check(42, "2.5"));
        // The expectations show that 2.5 is accepted under key version "2" and 3.0 is not.
        Assert.Equal(expected | LicenseFlags.ProductVersion, Check(42, "3.0"));
        // For an unknown product, UpdateDue and Hardware are not reported; only Expired and
        // ProductMissing join the signature flag.
        Assert.Equal(LicenseFlags.VerificationException | LicenseFlags.Expired | LicenseFlags.ProductMissing, Check(43, "2.0"));
    }
}

public class LicenseStorageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own folder, which Dispose
    /// removes recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lstorage").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Both storage files live in the test's folder, so a second instance made by Create reads what
    /// the first one wrote.
    /// </summary>
    private LicenseFileStorage Create(bool clearText) => new(NullLogger<LicenseFileStorage>.Instance,
        Options.Create(new LicenseFileStorageOptions { ClearText = clearText, StoragePath = Path.Combine(_dir, "v1.dat"), StoragePathV2 = Path.Combine(_dir, "v2.dat") }),
        KeyStore.Default);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AddUpdateRemove_ReadBackByNewInstance(bool clearText)
    {
        var (a, b) = (Guid.NewGuid(), Guid.NewGuid());
        var options = new LicenseClientOptions { Uri = "http://127.0.0.1:1/" };
        using (var storage = Create(clearText))
        {
            // The first Add of a serial under an app returns the stored entry; repeating the same
            // app and serial returns null.
            Assert.NotNull(storage.Add("app1", a, new LicenseContainer { Data = new byte[] { 1 }, ExpirationDate = "2030-01-01", LicenseModel = "Floating" }, options));
            Assert.Null(storage.Add("app1", a, new LicenseContainer(), options));
            // Adds an entry whose app, container and options are all null.
            storage.Add(null, b, null, null);
            storage.Update("app1", a, new LicenseContainer { Data = new byte[] { 2 }, LicenseModel = "Node" });
        }

        // The first byte of the v2 file tells the two encodings apart: '[' for clear text, 'X'
        // otherwise.
        Assert.Equal(clearText ? (byte)'[' : (byte)'X', File.ReadAllBytes(Path.Combine(_dir, "v2.dat"))[0]);
        // A new instance reads everything below from disk, including the renew options that were
        // given to Add.
        using (var storage = Create(clearText))
        {
            var item = Assert.Single(storage.GetAll("app1"), x => x.SerialNumber == a);
            Assert.Equal(new byte[] { 2 }, item.Container!.Data);
            Assert.Equal("http://127.0.0.1:1/", item.RenewOptions!.Uri);
            Assert.Equal(new[] { b }, storage.GetAll(null).Select(x => x.SerialNumber));
            // GetApps includes the null app, and ordering by x == null puts it last because false
            // sorts before true.
            Assert.Equal(new[] { "app1", null }, storage.GetApps().OrderBy(x => x == null));
            Assert.Equal("Node", storage.GetAll().Single(x => x.SerialNumber == a).LicenseModel);
            // Only b, the entry added without a container, is expected from GetAllOnline.
            Assert.Equal(new[] { b }, storage.GetAllOnline().Select(x => x.SerialNumber));

            storage.Remove("app1", a);
        }

        // Opening the file with the opposite ClearText setting still reads it, and only b remains
        // after the removal.
        using (var storage = Create(!clearText))
        {
            Assert.Equal(new[] { b }, storage.GetAll().Select(x => x.SerialNumber));
        }
    }

    [Fact]
    public async Task RegisterOnUpdate_FiresWhenAnotherWriterChangesTheFile()
    {
        // Only the watcher is started, so the callback must come from noticing that another
        // instance changed the file.
        using var watcher = Create(true);
        var fired = new TaskCompletionSource();
        using var registration = watcher.RegisterOnUpdate(_ => fired.TrySetResult());
        await watcher.StartAsync(default);

        using (var writer = Create(true))
        {
            writer.Add("app", Guid.NewGuid(), null, null);
        }

        // WhenAny returns the callback's task only if it completes before the 5-second delay.
        Assert.Same(fired.Task, await Task.WhenAny(fired.Task, Task.Delay(5000)));
        await watcher.StopAsync(default);
    }

    [Fact]
    public async Task MemoryStorage_KeepsConfiguredSerialsAndFiresUpdates()
    {
        var serial = Guid.NewGuid();
        using var storage = new LicenseMemoryStorage(NullLogger<LicenseMemoryStorage>.Instance,
            Options.Create(new List<LicenseMemoryStorageOptions> { new() { SerialNumber = serial } }), KeyStore.Default);
        var fired = new TaskCompletionSource();
        using var registration = storage.RegisterOnUpdate(_ => fired.TrySetResult());

        // The serial configured in options is already present, so Add returns null. Update then
        // replaces its container and raises the update callback.
        Assert.Null(storage.Add("default", serial, new LicenseContainer(), null));
        storage.Update("default", serial, new LicenseContainer { Data = new byte[] { 3 } });

        Assert.Equal(new byte[] { 3 }, Assert.Single(storage.GetAll("default")).Container!.Data);
        Assert.Same(fired.Task, await Task.WhenAny(fired.Task, Task.Delay(5000)));
        storage.Remove("default", serial);
        Assert.Empty(storage.GetAll());
    }
}

public class LicenseServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lservice").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task LicensedHostController_DoesNotStartInnerHostWithoutValidKey()
    {
        // The stub refuses every renewal, so the server can never replace the stored key.
        using var server = LicenseServerStub.Start();
        var logged = new TaskCompletionSource<string>();
        var refused = new List<string>();
        // The logger keeps only the first message that starts with keyFlags and collects every
        // renewal error. The injected zero fingerprint fixes this machine's hardware.
        using var host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["LicenseClientOptions:Uri"] = server.Uri,
                ["LicenseStorage:StoragePath"] = Path.Combine(_dir, "1.dat"),
                ["LicenseStorage:StoragePathV2"] = Path.Combine(_dir, "2.dat"),
            }))
            .ConfigureLogging(l => l.ClearProviders().AddProvider(new CallbackLoggerProvider(m => { if (m.StartsWith("keyFlags")) logged.TrySetResult(m); else if (m.StartsWith("Error renew")) refused.Add(m); })))
            .ConfigureServices(s => s.AddSingleton(new HardwareInfo { Fingerprint = new byte[20] }))
            .ConfigureLicensing(c => c.AddFileStorage().AddLicensedHostController(new ProductInstanceDescriptor { ProductCode = 1 },
                key => new HostBuilder()))
            .Build();
        // The entry is stored under the controller's default app name before the host starts, so
        // the controller finds it at startup.
        var (storage, app, serial) = (host.Services.GetRequiredService<ILicenseStorage>(), new LicensedHostControllerOptions().App, Guid.NewGuid());
        var data = KeyWriter.Envelope(KeyWriter.MinimalBody());
        storage.Add(app, serial, new LicenseContainer { SerialNumber = serial, Data = data }, null);

        await host.StartAsync();
        // The 20-second limit bounds the wait if the controller never logs its verdict.
        var message = await logged.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await host.StopAsync();

        // ключ не проходит проверку, сервер отказывает в продлении, сохранённый ключ остаётся
        Assert.Equal("keyFlags: WrongFormat", message);
        // The refusal log line must name this entry's serial.
        Assert.Contains(refused, m => m.Contains(serial.ToString()));
        Assert.Equal(data, storage.GetAll(app).Single().Container!.Data);
    }
}
