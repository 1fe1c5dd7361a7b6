using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Renci.SshNet;
using Renci.SshNet.Security;

namespace SelnoNex.Core
{
    /// <summary>What <see cref="KeyCodec.Probe"/> learned about a private key text.</summary>
    internal sealed class KeyProbe
    {
        public KeyProbeStatus Status { get; init; }
        public string Error { get; init; } = "";
        public string PublicOpenSsh { get; init; } = "";
        public bool Encrypted { get; init; }
    }

    /// <summary>
    /// Reads private keys through SSH.NET (OpenSSH, PEM also encrypted, PKCS#8, PuTTY .ppk; RSA,
    /// ECDSA, Ed25519) and writes them back as OpenSSH, or as PKCS#1 PEM for an RSA key without a
    /// passphrase.
    /// </summary>
    internal static class KeyCodec
    {
        private const string OpenSshMagic = "openssh-key-v1\0";

        public static bool LooksEncrypted(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // PEM "Proc-Type: 4,ENCRYPTED" and PKCS#8 "BEGIN ENCRYPTED PRIVATE KEY".
            if (text.Contains("ENCRYPTED")) return true;
            var ppk = Regex.Match(text, @"^Encryption:\s*(\S+)", RegexOptions.Multiline);
            if (ppk.Success) return ppk.Groups[1].Value != "none";
            var openssh = Regex.Match(text, "-----BEGIN OPENSSH PRIVATE KEY-----(.*?)-----END", RegexOptions.Singleline);
            if (!openssh.Success) return false;
            try
            {
                var data = Convert.FromBase64String(Regex.Replace(openssh.Groups[1].Value, @"\s", ""));
                int pos = OpenSshMagic.Length;
                return Encoding.ASCII.GetString(ReadString(data, ref pos)) != "none";
            }
            catch (Exception) { return false; }
        }

        public static PrivateKeyFile Open(string text, string passphrase)
        {
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(text ?? ""));
            return string.IsNullOrEmpty(passphrase) ? new PrivateKeyFile(stream) : new PrivateKeyFile(stream, passphrase);
        }

        /// <summary>
        /// An encrypted text that fails to open needs a passphrase when none was given and has the
        /// wrong one otherwise; any other failure means the text is no key.
        /// </summary>
        public static KeyProbe Probe(string text, string passphrase, string name)
        {
            bool encrypted = LooksEncrypted(text);
            try
            {
                using (var key = Open(text, passphrase))
                    return new KeyProbe { Status = KeyProbeStatus.Ok, Encrypted = encrypted, PublicOpenSsh = PublicLine(key.Key, name) };
            }
            catch (Exception ex)
            {
                if (!encrypted) return new KeyProbe { Status = KeyProbeStatus.Invalid, Error = ex.Message };
                return new KeyProbe
                {
                    Status = string.IsNullOrEmpty(passphrase) ? KeyProbeStatus.NeedsPassphrase : KeyProbeStatus.WrongPassphrase,
                    Encrypted = true,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// "RSA 4096 · SHA256:…" for a public line "type base64 comment"; empty when it can't be
        /// read.
        /// </summary>
        public static string DescribePublic(string publicLine)
        {
            var parts = (publicLine ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) return "";
            byte[] blob;
            try { blob = Convert.FromBase64String(parts[1]); }
            catch (FormatException) { return ""; }
            string type = parts[0], label;
            if (type == "ssh-rsa")
            {
                int pos = 0;
                ReadString(blob, ref pos);
                ReadString(blob, ref pos);
                label = "RSA " + new BigInteger(ReadString(blob, ref pos), isUnsigned: true, isBigEndian: true).GetBitLength();
            }
            else if (type == "ssh-ed25519") label = "ED25519 256";
            else if (type.StartsWith("ecdsa-sha2-nistp", StringComparison.Ordinal)) label = "ECDSA " + type.Substring("ecdsa-sha2-nistp".Length);
            else label = type;
            return label + " · SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=');
        }

        /// <summary>A freshly generated key gets the passphrase, if any, written into it.</summary>
        public static string ProtectGenerated(string pem, string passphrase, string name)
        {
            return string.IsNullOrEmpty(passphrase) ? pem : Reencode(pem, "", passphrase, name);
        }

        /// <summary>
        /// Opens the key with <paramref name="current"/> and writes it with <paramref name="next"/>;
        /// an empty next passphrase writes it unencrypted.
        /// </summary>
        public static string Reencode(string pem, string current, string next, string name)
        {
            using (var file = Open(pem, current))
            {
                if (string.IsNullOrEmpty(next) && file.Key is RsaKey rsa) return Pkcs1Pem(rsa);
                return OpenSshPem(file.Key, next, name);
            }
        }

        private static string PublicLine(Key key, string name)
        {
            return (key.ToString() + " " + Convert.ToBase64String(PublicBlob(key)) + " " + name).TrimEnd();
        }

        /// <summary>The key's public blob, as SSH.NET sends it to a server.</summary>
        private static byte[] PublicBlob(Key key)
        {
            return new KeyHostAlgorithm(key.ToString(), key).Data;
        }

        private static string Pkcs1Pem(RsaKey rsa)
        {
            var der = new AsnWriter(AsnEncodingRules.DER);
            using (der.PushSequence())
            {
                der.WriteInteger(0);
                foreach (var v in new[] { rsa.Modulus, rsa.Exponent, rsa.D, rsa.P, rsa.Q, rsa.DP, rsa.DQ, rsa.InverseQ })
                    der.WriteInteger(v);
            }
            return new string(PemEncoding.Write("RSA PRIVATE KEY", der.Encode())) + "\n";
        }

        /// <summary>
        /// The "openssh-key-v1" container; with a passphrase the private part is encrypted with
        /// aes256-ctr under a bcrypt_pbkdf key, as ssh-keygen does.
        /// </summary>
        private static string OpenSshPem(Key key, string passphrase, string comment)
        {
            bool encrypt = !string.IsNullOrEmpty(passphrase);
            var priv = new MemoryStream();
            var check = RandomNumberGenerator.GetBytes(4);
            priv.Write(check); priv.Write(check);
            WriteString(priv, Encoding.ASCII.GetBytes(key.ToString()));
            switch (key)
            {
                case RsaKey rsa:
                    foreach (var v in new[] { rsa.Modulus, rsa.Exponent, rsa.D, rsa.InverseQ, rsa.P, rsa.Q })
                        WriteMpint(priv, v);
                    break;
                case ED25519Key ed:
                    WriteString(priv, ed.PublicKey);
                    WriteString(priv, ed.PrivateKey.Length == 64 ? ed.PrivateKey : ed.PrivateKey.Concat(ed.PublicKey).ToArray());
                    break;
                case EcdsaKey ec:
                    var p = ec.Ecdsa.ExportParameters(true);
                    WriteString(priv, Encoding.ASCII.GetBytes(Curve(ec)));
                    WriteString(priv, EcPoint(p));
                    WriteMpint(priv, new BigInteger(p.D, isUnsigned: true, isBigEndian: true));
                    break;
                default:
                    throw new NotSupportedException("Тип ключа не поддерживается: " + key);
            }
            WriteString(priv, Encoding.UTF8.GetBytes(comment ?? ""));
            int block = encrypt ? 16 : 8;
            for (byte pad = 1; priv.Length % block != 0; pad++) priv.WriteByte(pad);

            var kdfOptions = new MemoryStream();
            byte[] secret = priv.ToArray();
            if (encrypt)
            {
                var salt = RandomNumberGenerator.GetBytes(16);
                const int rounds = 16;
                WriteString(kdfOptions, salt);
                WriteUInt32(kdfOptions, rounds);
                var keyIv = BcryptPbkdf(Encoding.UTF8.GetBytes(passphrase), salt, rounds, 48);
                secret = AesCtr(keyIv.AsSpan(0, 32).ToArray(), keyIv.AsSpan(32, 16).ToArray(), secret);
            }

            var all = new MemoryStream();
            all.Write(Encoding.ASCII.GetBytes(OpenSshMagic));
            WriteString(all, Encoding.ASCII.GetBytes(encrypt ? "aes256-ctr" : "none"));
            WriteString(all, Encoding.ASCII.GetBytes(encrypt ? "bcrypt" : "none"));
            WriteString(all, kdfOptions.ToArray());
            WriteUInt32(all, 1);
            WriteString(all, PublicBlob(key));
            WriteString(all, secret);
            string body = Convert.ToBase64String(all.ToArray());
            var sb = new StringBuilder("-----BEGIN OPENSSH PRIVATE KEY-----\n");
            for (int i = 0; i < body.Length; i += 70) sb.Append(body, i, Math.Min(70, body.Length - i)).Append('\n');
            return sb.Append("-----END OPENSSH PRIVATE KEY-----\n").ToString();
        }

        /// <summary>
        /// bcrypt_pbkdf is not offered by any public API here; SSH.NET carries it to read such
        /// keys, so its own implementation derives the key that it will later read back.
        /// </summary>
        private static byte[] BcryptPbkdf(byte[] password, byte[] salt, int rounds, int length)
        {
            var type = typeof(PrivateKeyFile).Assembly.GetType("Renci.SshNet.Security.Cryptography.BCrypt", true)!;
            var bcrypt = Activator.CreateInstance(type, nonPublic: true);
            var output = new byte[length];
            type.GetMethod("Pbkdf", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(bcrypt, new object[] { password, salt, rounds, output });
            return output;
        }

        private static byte[] AesCtr(byte[] key, byte[] iv, byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                var counter = (byte[])iv.Clone();
                var stream = new byte[16];
                var result = new byte[data.Length];
                for (int i = 0; i < data.Length; i += 16)
                {
                    aes.EncryptEcb(counter, stream, PaddingMode.None);
                    for (int j = 0; j < 16 && i + j < data.Length; j++) result[i + j] = (byte)(data[i + j] ^ stream[j]);
                    for (int k = 15; k >= 0 && ++counter[k] == 0; k--) { }
                }
                return result;
            }
        }

        private static string Curve(EcdsaKey ec) { return ec.ToString().Substring("ecdsa-sha2-".Length); }

        private static byte[] EcPoint(ECParameters p) { return new byte[] { 4 }.Concat(p.Q.X!).Concat(p.Q.Y!).ToArray(); }

        private static byte[] ReadString(byte[] data, ref int pos)
        {
            int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
            var s = data.AsSpan(pos + 4, len).ToArray();
            pos += 4 + len;
            return s;
        }

        private static void WriteUInt32(Stream w, uint v)
        {
            w.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
        }

        private static void WriteString(Stream w, byte[] s) { WriteUInt32(w, (uint)s.Length); w.Write(s); }

        private static void WriteMpint(Stream w, BigInteger v)
        {
            WriteString(w, v.IsZero ? Array.Empty<byte>() : v.ToByteArray(isUnsigned: false, isBigEndian: true));
        }
    }

    internal static class PemUtil
    {
        /// <summary>A new RSA-4096 key as PKCS#1 PEM with its OpenSSH public line.</summary>
        public static (string PrivatePem, string PublicOpenSsh) GenerateRsa4096(string name)
        {
            using (var rsa = RSA.Create(4096))
            {
                string pem = rsa.ExportRSAPrivateKeyPem() + "\n";
                return (pem, KeyCodec.Probe(pem, "", name).PublicOpenSsh);
            }
        }
    }
}
