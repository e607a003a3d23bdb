using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BELREVEL.Models;
using BELREVEL.Services;
using BELREVEL.ViewModels;
using Xunit;

// Mono creates the user's data-protection key at its first use and races when two tests do so at once,
// and BelrevelApiClientTests set BELREVEL_API_URL for the whole process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BELREVEL.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own empty directory, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "belrevel-tests-" + Guid.NewGuid().ToString("N"));
    private string SettingsPath => Path.Combine(_directory, "settings.json");

    public SettingsTests() => Directory.CreateDirectory(_directory);

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void SaveThenLoadKeepsValuesInAnEncryptedFile()
    {
        var store = new JsonSettingsStore(SettingsPath);
        store.Save(new AppSettings { MinimizeToTrayOnClose = false, DeviceId = "device-4711", ProtectedAccessToken = "token-0815" });

        var bytes = File.ReadAllBytes(SettingsPath);
        var text = Encoding.ASCII.GetString(bytes);
        Assert.StartsWith("VRCNSET2", text);
        Assert.DoesNotContain("device-4711", text);
        Assert.DoesNotContain("token-0815", text);

        var loaded = store.Load();
        Assert.False(loaded.MinimizeToTrayOnClose);
        Assert.Equal("device-4711", loaded.DeviceId);
        Assert.Equal("token-0815", loaded.ProtectedAccessToken);
        // Loading an encrypted file must not rewrite it, so its bytes stay identical.
        Assert.Equal(bytes, File.ReadAllBytes(SettingsPath));
    }

    [Fact]
    public void OldPlaintextSettingsAreMigratedAndWrittenBackEncrypted()
    {
        File.WriteAllText(SettingsPath, "{\"DeviceId\":\"old-device\",\"MinimizeToTrayOnClose\":false,\"SchemaVersion\":1}");

        var loaded = new JsonSettingsStore(SettingsPath).Load();

        // A schema-1 file's false tray preference is not kept: after migration it reads as true.
        Assert.True(loaded.MinimizeToTrayOnClose);
        Assert.Equal(2, loaded.SchemaVersion);
        Assert.Equal("old-device", loaded.DeviceId);
        var text = Encoding.ASCII.GetString(File.ReadAllBytes(SettingsPath));
        Assert.StartsWith("VRCNSET2", text);
        Assert.DoesNotContain("old-device", text);
        // A fresh store must read the rewritten encrypted file.
        Assert.Equal("old-device", new JsonSettingsStore(SettingsPath).Load().DeviceId);
    }

    [Fact]
    public void UnreadableSettingsThrowAndAreLeftAsTheyWere()
    {
        // A valid header followed by eight bytes that cannot be decrypted.
        var bytes = Encoding.ASCII.GetBytes("VRCNSET2").Concat(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }).ToArray();
        File.WriteAllBytes(SettingsPath, bytes);

        Assert.ThrowsAny<CryptographicException>(() => new JsonSettingsStore(SettingsPath).Load());
        // Load throws before writing anything, so the unreadable file is not overwritten.
        Assert.Equal(bytes, File.ReadAllBytes(SettingsPath));
    }

    [Fact]
    public void TrayPreferenceIsSavedAndAnnounced()
    {
        var store = new JsonSettingsStore(SettingsPath);
        var page = new SettingsPageViewModel(store.Load(), store, new FileLogger());
        var announced = 0;
        page.TrayPreferenceChanged += (_, _) => announced++;

        page.MinimizeToTrayOnClose = false;

        Assert.Equal(1, announced);
        Assert.Equal("设置已保存。", page.SaveStatus);
        Assert.False(store.Load().MinimizeToTrayOnClose);
    }

    [Fact]
    public void TrayPreferenceGoesBackWhenItCannotBeSaved()
    {
        var blocker = Path.Combine(_directory, "blocker");
        File.WriteAllText(blocker, "");
        // The settings path lies under a regular file, so its directory cannot be created and Save
        // fails.
        var store = new JsonSettingsStore(Path.Combine(blocker, "settings.json"));
        var page = new SettingsPageViewModel(new AppSettings(), store, new FileLogger());
        var announced = 0;
        page.TrayPreferenceChanged += (_, _) => announced++;

        page.MinimizeToTrayOnClose = false;

        // A failed save puts the old value back and raises no TrayPreferenceChanged.
        Assert.True(page.MinimizeToTrayOnClose);
        Assert.Equal(0, announced);
        Assert.Equal("无法保存设置，请检查本地文件权限。", page.SaveStatus);
    }
}
