using System.Diagnostics;
using SelnoNex.Core;

namespace BelviVan.Tests;

/// <summary>KeyCodec and PemUtil on key files made by ssh-keygen and puttygen.</summary>
public class KeyCodecTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("keys-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    internal static string Run(string tool, params string[] args)
    {
        var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, tool + " failed: " + p.StandardError.ReadToEnd());
        return output;
    }

    /// <summary>ssh-keygen's key file, its public line and its passphrase.</summary>
    private (string Pem, string Pub, string Pass) KeyGen(string name, string type, string format, string pass)
    {
        string path = Path.Combine(_dir, name);
        var args = new List<string> { "-q", "-t", type, "-N", pass, "-C", name, "-f", path };
        if (type == "rsa") args.AddRange(new[] { "-b", "2048" });
        if (format != "") args.AddRange(new[] { "-m", format });
        Run("ssh-keygen", args.ToArray());
        return (File.ReadAllText(path), File.ReadAllText(path + ".pub").Trim(), pass);
    }

    private static string Blob(string line) => line.Split(' ')[1];

    [Fact]
    public void ReadsEveryFormatAndAsksForThePassphraseOfEncryptedOnes()
    {
        var ed = KeyGen("ed", "ed25519", "", "");
        string ppkPath = Path.Combine(_dir, "ed.ppk"), passFile = Path.Combine(_dir, "pass");
        File.WriteAllText(passFile, "pw1234\n");
        Run("puttygen", Path.Combine(_dir, "ed"), "-O", "private", "-o", ppkPath, "--new-passphrase", passFile);
        var keys = new[]
        {
            ed,
            KeyGen("ed_enc", "ed25519", "", "pw1234"),
            KeyGen("ec_pem", "ecdsa", "PEM", "pw1234"),
            KeyGen("rsa_pem", "rsa", "PEM", ""),
            KeyGen("rsa_p8", "rsa", "PKCS8", ""),
            KeyGen("ec_p8", "ecdsa", "PKCS8", "pw1234"),
            (File.ReadAllText(ppkPath), ed.Pub, "pw1234"),
        };
        foreach (var (pem, pub, pass) in keys)
        {
            bool encrypted = pass != "";
            Assert.Equal(encrypted, KeyCodec.LooksEncrypted(pem));
            if (encrypted)
            {
                Assert.Equal(KeyProbeStatus.NeedsPassphrase, KeyCodec.Probe(pem, "", "k").Status);
                Assert.Equal(KeyProbeStatus.WrongPassphrase, KeyCodec.Probe(pem, "wrong-one", "k").Status);
            }
            var ok = KeyCodec.Probe(pem, pass, "k");
            Assert.True(ok.Status == KeyProbeStatus.Ok, pem[..40] + ": " + ok.Error);
            Assert.Equal(encrypted, ok.Encrypted);
            Assert.Equal(Blob(pub), Blob(ok.PublicOpenSsh));
            Assert.EndsWith(" k", ok.PublicOpenSsh);
        }
        var bad = KeyCodec.Probe("just some text, not a key", "", "k");
        Assert.Equal(KeyProbeStatus.Invalid, bad.Status);
        Assert.NotEmpty(bad.Error);
    }

    [Fact]
    public void DescribesTypeBitsAndTheSameFingerprintAsSshKeygen()
    {
        foreach (var (type, label) in new[] { ("rsa", "RSA 2048"), ("ed25519", "ED25519 256"), ("ecdsa", "ECDSA 256") })
        {
            var key = KeyGen("d_" + type, type, "", "");
            string fingerprint = Run("ssh-keygen", "-lf", Path.Combine(_dir, "d_" + type + ".pub")).Split(' ')[1];
            Assert.Equal(label + " · " + fingerprint, KeyCodec.DescribePublic(key.Pub));
        }
        Assert.Equal("", KeyCodec.DescribePublic(""));
        Assert.Equal("", KeyCodec.DescribePublic("ssh-rsa not*base64"));
    }

    [Fact]
    public void PassphraseIsSetAndRemovedInFormatsSshKeygenReads()
    {
        foreach (var (name, type, format, pass) in new[] { ("r_ed", "ed25519", "", ""), ("r_ec", "ecdsa", "PEM", "pw1234"), ("r_rsa", "rsa", "PEM", "") })
        {
            var key = KeyGen(name, type, format, pass);
            string locked = KeyCodec.Reencode(key.Pem, pass, "new-pass", name);
            Assert.Contains("BEGIN OPENSSH PRIVATE KEY", locked);
            Assert.True(KeyCodec.LooksEncrypted(locked));
            Assert.Equal(KeyProbeStatus.WrongPassphrase, KeyCodec.Probe(locked, pass == "" ? "x" : pass, name).Status);
            Assert.Equal(Blob(key.Pub), Blob(KeyCodec.Probe(locked, "new-pass", name).PublicOpenSsh));
            string file = Path.Combine(_dir, name + ".out");
            File.WriteAllText(file, locked);
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            Assert.Equal(Blob(key.Pub), Blob(Run("ssh-keygen", "-y", "-P", "new-pass", "-f", file)));

            string open = KeyCodec.Reencode(locked, "new-pass", "", name);
            Assert.Contains(type == "rsa" ? "BEGIN RSA PRIVATE KEY" : "BEGIN OPENSSH PRIVATE KEY", open);
            Assert.False(KeyCodec.LooksEncrypted(open));
            Assert.Equal(Blob(key.Pub), Blob(KeyCodec.Probe(open, "", name).PublicOpenSsh));
        }
    }

    [Fact]
    public void GeneratedRsa4096IsProtectedByItsPassphrase()
    {
        var generated = PemUtil.GenerateRsa4096("gen");
        Assert.StartsWith("RSA 4096 ·", KeyCodec.DescribePublic(generated.PublicOpenSsh));
        Assert.Same(generated.PrivatePem, KeyCodec.ProtectGenerated(generated.PrivatePem, "", "gen"));
        string pem = KeyCodec.ProtectGenerated(generated.PrivatePem, "secret", "gen");
        Assert.Equal(KeyProbeStatus.NeedsPassphrase, KeyCodec.Probe(pem, "", "gen").Status);
        Assert.Equal(generated.PublicOpenSsh, KeyCodec.Probe(pem, "secret", "gen").PublicOpenSsh);
    }
}
