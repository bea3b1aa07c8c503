/*
 * Runs PatchEngine against a PatchHost on loopback HTTP. The constructor publishes three files at
 * sequence 5 with a fresh RSA key pair. Every test builds new engines over one client folder
 * through Engine, so what one Update leaves in .dalletec-updater is seen by the next. Tests
 * republish through host.Publish to change what is offered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Dalletec.Patching;
using Xunit;

/// <summary>
/// PatchEngine's update job against the patch host stand-in on loopback HTTP, with a key that the
/// test makes.
/// </summary>
public sealed class PatchEngineTests : IDisposable
{
    private readonly string folder, published, client, endpoint, privateKey, publicKey;
    private readonly PatchHost host;

    public PatchEngineTests()
    {
        folder = LauncherRunTests.NewFolder();
        published = Path.Combine(folder, "published");
        client = Path.Combine(folder, "client");
        Directory.CreateDirectory(Path.Combine(published, "system"));
        Directory.CreateDirectory(Path.Combine(published, "textures"));
        // ChunkSize + 12345 bytes splits big.u into two chunks: one of ChunkSize bytes and one of
        // 12345. Seed 7 keeps the bytes the same on every run.
        byte[] big = new byte[PatchEngine.ChunkSize + 12345];
        new Random(7).NextBytes(big);
        File.WriteAllBytes(Path.Combine(published, "system", "big.u"), big);
        File.WriteAllText(Path.Combine(published, "system", "l2.ini"), "[Engine]\nversion=1\n");
        File.WriteAllText(Path.Combine(published, "textures", "sky.utx"), "sky v1");
        using (var rsa = new RSACryptoServiceProvider(2048))
        {
            privateKey = rsa.ToXmlString(true);
            publicKey = rsa.ToXmlString(false);
        }
        // Binding port 0 and stopping at once finds a free port for the host's prefix, which the
        // host then binds.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        endpoint = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/patch/";
        probe.Stop();
        host = new PatchHost(endpoint);
        host.Publish(published, privateKey, 5, "1.0", "first");
    }

    public void Dispose()
    {
        // The host is closed first because it reads chunks from the published folder on each
        // request.
        host.Dispose();
        Directory.Delete(folder, true);
    }

    private PatchEngine Engine(string key)
    {
        // true lets the engine use the plain http endpoint; PlainHttpNeedsLocalTestMode shows the
        // refusal without it.
        return new PatchEngine(client, endpoint, key, true);
    }

    private string Client(string relative)
    {
        return Path.Combine(client, relative.Replace('/', Path.DirectorySeparatorChar));
    }

    [Fact]
    public void UpdateInstallsEveryFileThenOnlyWhatChanged()
    {
        PatchEngine engine = Engine(publicKey);
        var reports = new List<PatchProgress>();
        engine.Progress = reports.Add;

        PatchResult first = engine.Update();

        Assert.Equal(3, first.ChangedFiles);
        Assert.Equal("1.0", first.Version);
        Assert.Equal("first", first.Message);
        foreach (string name in new[] { "system/big.u", "system/l2.ini", "textures/sky.utx" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(published, name)), File.ReadAllBytes(Client(name)));
        Assert.Contains("\"sequence\":5", File.ReadAllText(Client(".dalletec-updater/installed.json")));
        Assert.Equal(100, reports.Last().Percent);

        // With nothing changed on either side, the next run touches no file.
        Assert.Equal(0, engine.Update().ChangedFiles);

        File.WriteAllText(Client("textures/sky.utx"), "changed by hand");
        // Only sky.utx differs from the manifest, so one file is restored. The hand-edited copy is
        // kept under backups, and Single asserts there is exactly one.
        Assert.Equal(1, engine.Update().ChangedFiles);
        Assert.Equal("sky v1", File.ReadAllText(Client("textures/sky.utx")));
        string backup = Directory.GetFiles(Client(".dalletec-updater/backups"), "sky.utx", SearchOption.AllDirectories).Single();
        Assert.Equal("changed by hand", File.ReadAllText(backup));
    }

    [Fact]
    public void ManifestSignedWithAnotherKeyIsRefused()
    {
        string other;
        using (var rsa = new RSACryptoServiceProvider(2048)) other = rsa.ToXmlString(false);
        InvalidDataException error = Assert.Throws<InvalidDataException>(() => Engine(other).Update());
        Assert.StartsWith("ลายเซ็นแพตช์ไม่ถูกต้อง", error.Message);
        // The refusal comes before any file is written, so even l2.ini is absent.
        Assert.False(File.Exists(Client("system/l2.ini")));
    }

    [Fact]
    public void LowerSequenceThanInstalledIsRefused()
    {
        Engine(publicKey).Update();
        // Sequence 4 is below the installed 5, so this correctly signed manifest is refused.
        host.Publish(published, privateKey, 4, "0.9", "older");
        InvalidDataException error = Assert.Throws<InvalidDataException>(() => Engine(publicKey).Update());
        Assert.StartsWith("โฮสต์ส่งแพตช์เก่ากว่าเวอร์ชันที่ติดตั้ง", error.Message);
    }

    [Fact]
    public void BadBlobOrRunningGameLeavesTheClientAsItWas()
    {
        Engine(publicKey).Update();
        File.WriteAllText(Path.Combine(published, "system", "l2.ini"), "[Engine]\nversion=2\n");
        File.WriteAllText(Path.Combine(published, "textures", "sky.utx"), "sky v2");
        host.Publish(published, privateKey, 6, "2.0", "second");

        PatchEngine running = Engine(publicKey);
        // When the game is reported as running, the newer patch stops with an IOException.
        running.IsGameRunning = () => true;
        Assert.StartsWith("มีแพตช์ใหม่", Assert.Throws<IOException>(() => running.Update()).Message);

        // The blob on the host no longer matches the hash that the manifest gives for it.
        File.WriteAllText(Path.Combine(published, "textures", "sky.utx"), "sky v3");
        // "sky v3" is 6 bytes like "sky v2", so the host reads the same offset and size, but the
        // hash no longer matches.
        Assert.Throws<InvalidDataException>(() => Engine(publicKey).Update());

        // The new l2.ini chunk was valid, yet l2.ini stays at version 1. No changed file is put in
        // place when one blob fails; installed.json keeps sequence 5 and staging is left empty.
        Assert.Equal("[Engine]\nversion=1\n", File.ReadAllText(Client("system/l2.ini")));
        Assert.Equal("sky v1", File.ReadAllText(Client("textures/sky.utx")));
        Assert.Contains("\"sequence\":5", File.ReadAllText(Client(".dalletec-updater/installed.json")));
        Assert.Empty(Directory.GetFileSystemEntries(Client(".dalletec-updater/staging")));
    }

    [Fact]
    public void PathsOutsideTheAssetFoldersAndPlayerIniFilesAreRefused()
    {
        PatchEngine engine = Engine(publicKey);
        Assert.Equal(Client("system/l2.ini"), engine.SafePath("system/l2.ini"));
        Assert.Equal("File is outside game asset folders.", Assert.Throws<InvalidDataException>(() => engine.SafePath("docs/readme.htm")).Message);
        // An exe inside system is refused in the same way as a path outside the asset folders.
        Assert.Equal("File is outside game asset folders.", Assert.Throws<InvalidDataException>(() => engine.SafePath("system/launcher.exe")).Message);
        Assert.Equal("Player preferences cannot be patched.", Assert.Throws<InvalidDataException>(() => engine.SafePath("system/user.ini")).Message);
        // A .. component gets its own message, even inside an allowed folder.
        Assert.Equal("Invalid patch path component.", Assert.Throws<InvalidDataException>(() => engine.SafePath("system/../../x.u")).Message);
    }

    [Fact]
    public void PlainHttpNeedsLocalTestMode()
    {
        Assert.Equal("HTTPS is required.", Assert.Throws<InvalidDataException>(() => new PatchEngine(client, endpoint, publicKey, false)).Message);
        // The constructor fails before creating the client folder.
        Assert.False(Directory.Exists(client));
    }
}
