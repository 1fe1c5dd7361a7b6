/*
 * xUnit tests that drive VaultStore against a private temporary directory, creating a vault with
 * the password "master" and then mostly opening fresh VaultStore instances so that assertions see
 * only what reached disk. They check persistence, failed-attempt counting and wiping, seal and
 * corruption detection, recovery of an interrupted save, password change and backup export.
 */
using SelnoNex.Core;

namespace BelviVan.Tests;

public class VaultStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty directory, and
    /// Dispose removes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("vault-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The wipe flag and attempt limit pass straight to Create, which the tests show becoming
    /// MaxFailedAttempts.
    /// </summary>
    private VaultStore Created(bool wipe = false, int max = 5)
    {
        var store = new VaultStore(_dir);
        store.Create("master", wipe, max);
        return store;
    }

    [Fact]
    public void HostsSnippetsAndSettingsSurviveReopen()
    {
        var store = Created();
        store.Vault.Hosts.Add(new SshHost { Address = "example.org", Username = "root", Password = "pw" });
        store.Vault.Settings.FontSize = 14;
        store.Save();

        // A separate instance has to unlock from the files, which proves the values were persisted
        // rather than held in memory.
        var reopened = new VaultStore(_dir);
        Assert.Equal(UnlockResult.Ok, reopened.Unlock("master"));
        Assert.Equal("root@example.org", reopened.Vault.Hosts.Single().DisplayName);
        Assert.Equal("pw", reopened.Vault.Hosts[0].Password);
        Assert.Equal(14, reopened.Vault.Settings.FontSize);
        // No snippets were added, so the four come from Create itself.
        Assert.Equal(4, reopened.Vault.Snippets.Count);
    }

    [Fact]
    public void WrongPasswordsAreCountedAndTheRightOneResetsTheCount()
    {
        Created(wipe: true, max: 3);
        var store = new VaultStore(_dir);
        Assert.Equal(UnlockResult.WrongPassword, store.Unlock("wrong"));
        Assert.Equal(UnlockResult.WrongPassword, store.Unlock("wrong"));
        // The header is reloaded after each round so its counts reflect what the Unlock calls
        // wrote.
        store.LoadLockedHeader();
        Assert.Equal(2, store.LockedHeader.FailedAttempts);
        Assert.Equal(3, store.LockedHeader.MaxFailedAttempts);

        Assert.Equal(UnlockResult.Ok, store.Unlock("master"));
        store.LoadLockedHeader();
        Assert.Equal(0, store.LockedHeader.FailedAttempts);
    }

    [Fact]
    public void WipeAtTheLimitDestroysTheVaultButNotWithWipingOff()
    {
        Created(wipe: false, max: 2);
        var kept = new VaultStore(_dir);
        // With wiping off, three misses against a limit of 2 still give WrongPassword each time.
        for (int i = 0; i < 3; i++) Assert.Equal(UnlockResult.WrongPassword, kept.Unlock("wrong"));

        // Create runs again in the same directory, now with wiping on and a limit of 2.
        var store = Created(wipe: true, max: 2);
        store.Lock();
        Assert.Equal(UnlockResult.WrongPassword, store.Unlock("wrong"));
        // The second miss reaches the limit of 2, so the vault and seal files are deleted.
        Assert.Equal(UnlockResult.Wiped, store.Unlock("wrong"));
        Assert.False(File.Exists(store.VaultPath));
        Assert.False(File.Exists(store.SealPath));
    }

    [Fact]
    public void MissingOrForeignSealIsASealMismatch()
    {
        var store = Created();
        File.Delete(store.SealPath);
        // Exists stays true without the seal, yet unlocking fails with SealMismatch even with the
        // right password.
        Assert.True(new VaultStore(_dir).Exists);
        Assert.Equal(UnlockResult.SealMismatch, new VaultStore(_dir).Unlock("master"));

        var other = Directory.CreateTempSubdirectory("vault-other-").FullName;
        new VaultStore(other).Create("master", false, 5);
        // A seal from another vault with the same password still mismatches.
        File.Copy(Path.Combine(other, "vault.seal"), store.SealPath);
        Directory.Delete(other, true);
        Assert.Equal(UnlockResult.SealMismatch, new VaultStore(_dir).Unlock("master"));
    }

    [Fact]
    public void DamagedVaultFileIsCorrupt()
    {
        var store = Created();
        var bytes = File.ReadAllBytes(store.VaultPath);
        // For a 1000-byte file, byte 500 is XORed with 0x5A, and the right password then yields
        // Corrupt.
        bytes[bytes.Length / 2] ^= 0x5A;
        File.WriteAllBytes(store.VaultPath, bytes);
        Assert.Equal(UnlockResult.Corrupt, new VaultStore(_dir).Unlock("master"));
    }

    [Fact]
    public void InterruptedSaveIsRecoveredOnOpen()
    {
        var store = Created();
        var before = File.ReadAllBytes(store.VaultPath);
        store.Vault.Hosts.Add(new SshHost { Address = "new.example", Username = "u" });
        store.Save();
        // Cut off after the old file moved to ".bak" and the new one was written to ".tmp".
        File.Move(store.VaultPath, store.VaultPath + ".tmp");
        // Both the newer ".tmp" and the older ".bak" now exist with no main file.
        File.WriteAllBytes(store.VaultPath + ".bak", before);
        var promoted = new VaultStore(_dir);
        Assert.Equal(UnlockResult.Ok, promoted.Unlock("master"));
        // One host means the newer ".tmp" was promoted, not the older ".bak".
        Assert.Single(promoted.Vault.Hosts);
        Assert.False(File.Exists(store.VaultPath + ".bak"));

        // Cut off before the ".tmp" existed: the ".bak" comes back.
        File.Move(store.VaultPath, store.VaultPath + ".bak");
        Assert.Equal(UnlockResult.Ok, new VaultStore(_dir).Unlock("master"));
    }

    [Fact]
    public void ChangedPasswordOpensAndTheOldOneNoLonger()
    {
        var store = Created();
        // A wrong current password throws and leaves the old one in force.
        Assert.Throws<InvalidOperationException>(() => store.ChangePassword("nope", "fresh"));
        store.ChangePassword("master", "fresh");
        store.Save();
        store.Lock();
        Assert.Equal(UnlockResult.WrongPassword, new VaultStore(_dir).Unlock("master"));
        Assert.Equal(UnlockResult.Ok, new VaultStore(_dir).Unlock("fresh"));
    }

    [Fact]
    public void ExportedPairOpensWithTheSamePassword()
    {
        var store = Created();
        store.Vault.Hosts.Add(new SshHost { Address = "backup.example", Username = "u" });
        store.Save();
        var target = Directory.CreateTempSubdirectory("vault-backup-").FullName;
        string seal = store.ExportBackup(Path.Combine(target, "copy.tlr"));
        // The seal path takes the export's name with a ".seal" extension.
        Assert.Equal(Path.Combine(target, "copy.seal"), seal);

        // Renaming to vault.tlr and vault.seal lets VaultStore open the copies as a normal vault
        // directory.
        File.Move(Path.Combine(target, "copy.tlr"), Path.Combine(target, "vault.tlr"));
        File.Move(seal, Path.Combine(target, "vault.seal"));
        var restored = new VaultStore(target);
        Assert.Equal(UnlockResult.Ok, restored.Unlock("master"));
        Assert.Equal("backup.example", restored.Vault.Hosts.Single().Address);
        Directory.Delete(target, true);
    }
}
