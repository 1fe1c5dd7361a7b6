/*
 * Keeps an encrypted vault in one file and a random 32-byte seal in a companion file under a data
 * directory, and both are needed to derive the data key. Create and Unlock fill the in-memory
 * vault, password, seal and header, and Persist uses them to re-encrypt with a fresh IV and
 * rewrite both files through a temp file and a replace. Lock clears that state. Failed unlocks
 * raise a counter kept in the authenticated plain header, which is rewritten without re-encrypting
 * and may lead to DestroyAll. The constructor first resolves .tmp/.bak leftovers from an
 * interrupted replace, so reads see a settled file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace SelnoNex.Core
{
    /// <summary>
    /// Result of Unlock. Wiped means DestroyAll has already run, and SealMismatch is returned
    /// without counting a failed attempt.
    /// </summary>
    internal enum UnlockResult
    {
        Ok,
        WrongPassword,
        Missing,
        Corrupt,
        SealMismatch,
        Wiped
    }

    /// <summary>
    /// Plain fields stored ahead of the ciphertext and readable without the password. The attempt
    /// limit and wipe flag are copied from the vault settings so failures can be counted and acted
    /// on while the vault is locked.
    /// </summary>
    internal sealed class VaultHeader
    {
        public string VaultId { get; set; }
        public int Iterations { get; set; }
        public byte[] Salt { get; set; }
        public byte[] Iv { get; set; }
        public int FailedAttempts { get; set; }
        public int MaxFailedAttempts { get; set; }
        public bool WipeEnabled { get; set; }
    }

    internal sealed class VaultStore
    {
        public const string Magic = "TLR1";
        public static readonly byte[] SealMagic = Encoding.ASCII.GetBytes("SEAL");

        /// <summary>
        /// Create and Unlock set these four fields together, and Lock clears them. Persist needs
        /// all four to be non-null, while IsUnlocked checks only _vault.
        /// </summary>
        private Vault _vault;
        private string _password;
        private byte[] _seal;
        private VaultHeader _header;

        public string DataDirectory { get; }
        public string VaultPath { get { return Path.Combine(DataDirectory, "vault.tlr"); } }
        public string SealPath { get { return Path.Combine(DataDirectory, "vault.seal"); } }
        public bool Exists { get { return File.Exists(VaultPath); } }
        public bool IsUnlocked { get { return _vault != null; } }
        public Vault Vault { get { return _vault; } }
        /// <summary>
        /// Set by LoadLockedHeader and RegisterFailure. It is null when the file is missing or
        /// fails its header check.
        /// </summary>
        public VaultHeader LockedHeader { get; private set; }

        public VaultStore() : this(null) { }

        public VaultStore(string dataDirectory)
        {
            DataDirectory = string.IsNullOrEmpty(dataDirectory) ? AppPaths.DataDirectory : dataDirectory;
            RecoverInterruptedSave();
        }

        /// <summary>
        /// Runs for the vault file and then the seal file. If the destination is missing and both
        /// .tmp and .bak exist, the old file was already moved aside, so the new .tmp is promoted.
        /// If only .bak exists, it is restored. Once the destination exists, the leftovers are
        /// deleted. A lone .tmp with no destination stays in place. Errors are swallowed so the
        /// constructor does not fail here.
        /// </summary>
        internal void RecoverInterruptedSave()
        {
            foreach (string dest in new[] { VaultPath, SealPath })
            {
                try
                {
                    string tmp = dest + ".tmp";
                    string bak = dest + ".bak";
                    if (!File.Exists(dest))
                    {
                        if (File.Exists(tmp) && File.Exists(bak))
                            File.Move(tmp, dest);
                        else if (File.Exists(bak))
                            File.Move(bak, dest);
                    }
                    if (File.Exists(dest))
                    {
                        if (File.Exists(bak)) File.Delete(bak);
                        if (File.Exists(tmp)) File.Delete(tmp);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Reads the whole file and verifies the header MAC through ReadHeader, then discards the
        /// ciphertext. Any read or check failure leaves LockedHeader null.
        /// </summary>
        public void LoadLockedHeader()
        {
            LockedHeader = null;
            if (!File.Exists(VaultPath)) return;
            try
            {
                using (var fs = File.OpenRead(VaultPath))
                {
                    byte[] cipher, dataMac, headerMac;
                    LockedHeader = ReadHeader(fs, out cipher, out dataMac, out headerMac);
                }
            }
            catch
            {
                LockedHeader = null;
            }
        }

        /// <summary>
        /// Does not check Exists, so Persist replaces any existing files. A maxAttempts of 0 or 1
        /// is stored as 2. A new seal, salt and IV are drawn, so no earlier vault file can be
        /// decrypted with this seal.
        /// </summary>
        public void Create(string password, bool wipeEnabled, int maxAttempts)
        {
            Directory.CreateDirectory(DataDirectory);
            var vault = new Vault();
            vault.Settings.WipeOnFailedAttempts = wipeEnabled;
            vault.Settings.MaxFailedAttempts = Math.Max(2, maxAttempts);
            vault.Snippets.Add(new Snippet { Name = "Обновление", Command = "sudo apt update && sudo apt upgrade -y" });
            vault.Snippets.Add(new Snippet { Name = "Диск", Command = "df -h" });
            vault.Snippets.Add(new Snippet { Name = "Память", Command = "free -h" });
            vault.Snippets.Add(new Snippet { Name = "Процессы", Command = "htop" });
            _seal = CryptoService.RandomBytes(32);
            _header = new VaultHeader
            {
                VaultId = vault.VaultId,
                Iterations = 180000,
                Salt = CryptoService.RandomBytes(16),
                Iv = CryptoService.RandomBytes(16),
                FailedAttempts = 0,
                MaxFailedAttempts = vault.Settings.MaxFailedAttempts,
                WipeEnabled = wipeEnabled
            };
            _vault = vault;
            _password = password;
            Persist();
        }

        /// <summary>
        /// Read, seal lookup, key derivation, MAC check, decryption and content checks run in that
        /// order. Each failure after the seal lookup goes through RegisterFailure and counts toward
        /// the wipe limit.
        /// </summary>
        public UnlockResult Unlock(string password)
        {
            if (!Exists) return UnlockResult.Missing;
            byte[] cipher = null;
            byte[] dataMac = null;
            VaultHeader header;
            try
            {
                using (var fs = File.OpenRead(VaultPath))
                {
                    byte[] headerMac;
                    header = ReadHeader(fs, out cipher, out dataMac, out headerMac);
                }
            }
            catch { return UnlockResult.Corrupt; }

            // A seal that is missing, unreadable or belongs to another vault id returns
            // SealMismatch and leaves the counter untouched.
            byte[] seal;
            try { seal = ReadSeal(header.VaultId); }
            catch { return UnlockResult.SealMismatch; }
            if (seal == null) return UnlockResult.SealMismatch;

            byte[] kek = null, dek = null;
            try
            {
                // The data key depends on the password, salt, iteration count, seal and vault id.
                // A wrong password and a wrong seal therefore both surface here as a MAC mismatch.
                kek = CryptoService.DeriveKek(password, header.Salt, header.Iterations);
                dek = CryptoService.DeriveDek(kek, seal, header.VaultId);

                var key = MixMacKey(dek, header.Salt);
                var expected = CryptoService.Hmac(key, Concat(header.Iv, cipher));
                // The MAC covers IV plus ciphertext and is checked before decryption. A tampered
                // file fails without being decrypted.
                if (!CryptoService.FixedEquals(expected, dataMac)) return RegisterFailure(header);

                byte[] plain;
                try { plain = CryptoService.Decrypt(dek, header.Iv, cipher); }
                catch { return RegisterFailure(header); }

                string json = Encoding.UTF8.GetString(plain);
                // The plaintext must begin with this fixed prefix followed by JSON, and the
                // decoded VaultId must match the header's.
                if (!json.StartsWith("TORSANIA-VAULT|", StringComparison.Ordinal)) return RegisterFailure(header);
                json = json.Substring("TORSANIA-VAULT|".Length);
                var loaded = JsonConvert.DeserializeObject<Vault>(json);
                if (loaded == null || loaded.VaultId != header.VaultId) return RegisterFailure(header);

                // On success the counter is reset and the header takes its limits from the
                // decrypted settings. Persist then rewrites both files with a new IV, which is how
                // the reset counter reaches disk.
                header.FailedAttempts = 0;
                header.WipeEnabled = loaded.Settings.WipeOnFailedAttempts;
                header.MaxFailedAttempts = loaded.Settings.MaxFailedAttempts;
                _header = header; _seal = seal; _vault = loaded; _password = password;
                Persist();
                return UnlockResult.Ok;
            }
            finally { CryptoService.Clear(kek); CryptoService.Clear(dek); }
        }

        /// <summary>
        /// Does nothing while locked. The stored limit is clamped again to at least 2, for example
        /// 1 becomes 2, before Persist re-encrypts.
        /// </summary>
        public void Save()
        {
            if (!IsUnlocked) return;
            _header.WipeEnabled = _vault.Settings.WipeOnFailedAttempts;
            _header.MaxFailedAttempts = Math.Max(2, _vault.Settings.MaxFailedAttempts);
            Persist();
        }

        /// <summary>
        /// Compares UTF-8 bytes of the in-memory password through FixedEquals. It returns false
        /// while locked or for a null argument.
        /// </summary>
        public bool VerifyPassword(string password)
        {
            if (_password == null || password == null) return false;
            var a = Encoding.UTF8.GetBytes(_password);
            var b = Encoding.UTF8.GetBytes(password);
            try { return CryptoService.FixedEquals(a, b); }
            finally { CryptoService.Clear(a); CryptoService.Clear(b); }
        }

        /// <summary>
        /// Only the salt and IV change here, and the seal stays the same. Persist derives a new key
        /// from the new password and salt, so the old password stops working once the files are
        /// replaced.
        /// </summary>
        public void ChangePassword(string currentPassword, string newPassword)
        {
            if (!IsUnlocked) throw new InvalidOperationException("Vault is locked.");
            if (!VerifyPassword(currentPassword)) throw new InvalidOperationException("Текущий пароль неверен.");
            _password = newPassword;
            _header.Salt = CryptoService.RandomBytes(16);
            _header.Iv = CryptoService.RandomBytes(16);
            _header.Iterations = 180000;
            Persist();
        }

        /// <summary>
        /// The seal bytes are zeroed before being dropped. The password string is only
        /// dereferenced.
        /// </summary>
        public void Lock()
        {
            _vault = null;
            _password = null;
            CryptoService.Clear(_seal);
            _seal = null;
            _header = null;
        }

        /// <summary>
        /// The vault and seal files are wiped first. Every other file in the directory tree is then
        /// wiped except names ending in .tlr or .seal, which covers any .tmp and .bak leftovers.
        /// Lock follows.
        /// </summary>
        public void DestroyAll()
        {
            CryptoService.SecureWipeFile(VaultPath);
            CryptoService.SecureWipeFile(SealPath);
            foreach (var f in Directory.Exists(DataDirectory) ? Directory.GetFiles(DataDirectory, "*.*", SearchOption.AllDirectories) : new string[0])
            {
                if (f.EndsWith(".tlr", StringComparison.OrdinalIgnoreCase) ||
                    f.EndsWith(".seal", StringComparison.OrdinalIgnoreCase)) continue;
                CryptoService.SecureWipeFile(f);
            }
            Lock();
        }

        /// <summary>
        /// Copies the files as they are on disk, so changes not yet persisted are not included. The
        /// seal copy sits beside the destination with its extension changed, for example backup.tlr
        /// gives backup.seal. Returns that seal path.
        /// </summary>
        public string ExportBackup(string destinationPath)
        {
            if (!IsUnlocked) throw new InvalidOperationException("Vault is locked.");
            string dir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.Copy(VaultPath, destinationPath, true);
            string companion = Path.ChangeExtension(destinationPath, ".seal");
            File.Copy(SealPath, companion, true);
            return companion;
        }

        /// <summary>
        /// With wipe enabled and a limit of 5, the fourth failure stores 4 and reports
        /// WrongPassword, and the fifth reaches 5 &gt;= 5 and wipes. A failed rewrite is ignored so
        /// the result is still returned.
        /// </summary>
        private UnlockResult RegisterFailure(VaultHeader header)
        {
            header.FailedAttempts++;
            bool wipe = header.WipeEnabled && header.FailedAttempts >= header.MaxFailedAttempts;
            try { RewriteAttempts(header); } catch { }
            if (wipe) { DestroyAll(); return UnlockResult.Wiped; }
            LockedHeader = header;
            return UnlockResult.WrongPassword;
        }

        /// <summary>
        /// A new IV is drawn on every call, so no IV is reused with the same key. The vault file is
        /// written before the seal. Keys and plaintext are zeroed afterwards even if a write
        /// throws.
        /// </summary>
        private void Persist()
        {
            Directory.CreateDirectory(DataDirectory);
            string json = JsonConvert.SerializeObject(_vault, Formatting.None);
            byte[] payload = Encoding.UTF8.GetBytes("TORSANIA-VAULT|" + json);
            _header.Iv = CryptoService.RandomBytes(16);
            byte[] kek = null, dek = null;
            try
            {
                kek = CryptoService.DeriveKek(_password, _header.Salt, _header.Iterations);
                dek = CryptoService.DeriveDek(kek, _seal, _header.VaultId);
                byte[] cipher = CryptoService.Encrypt(dek, _header.Iv, payload);
                byte[] dataMac = CryptoService.Hmac(MixMacKey(dek, _header.Salt), Concat(_header.Iv, cipher));
                WriteVaultFile(_header, cipher, dataMac);
                WriteSeal(_header.VaultId, _seal);
            }
            finally { CryptoService.Clear(kek); CryptoService.Clear(dek); CryptoService.Clear(payload); }
        }

        /// <summary>
        /// Layout is magic, version 1, header fields, ciphertext length, ciphertext and data MAC.
        /// The header MAC over all of that bytes is appended last. The whole file is written to
        /// .tmp and then swapped in.
        /// </summary>
        private void WriteVaultFile(VaultHeader header, byte[] cipher, byte[] dataMac)
        {
            byte[] body;
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                bw.Write(Encoding.ASCII.GetBytes(Magic));
                bw.Write((ushort)1);
                WriteHeaderBody(bw, header);
                bw.Write(cipher.Length);
                bw.Write(cipher);
                bw.Write(dataMac);
                bw.Flush();
                body = ms.ToArray();
            }
            byte[] headerMac = CryptoService.Hmac(CryptoService.HeaderMacKey(header.Salt), body);
            string tmp = VaultPath + ".tmp";
            WriteDurable(tmp, body, headerMac);
            AtomicReplace(tmp, VaultPath);
        }

        /// <summary>
        /// Reuses the ciphertext and data MAC already on disk and writes only a new header. The
        /// data MAC covers just IV and ciphertext and the IV is unchanged, so it stays valid. Only
        /// the header MAC is recomputed.
        /// </summary>
        private void RewriteAttempts(VaultHeader header)
        {
            byte[] cipher, dataMac, headerMac;
            using (var fs = File.OpenRead(VaultPath))
                ReadHeader(fs, out cipher, out dataMac, out headerMac);
            WriteVaultFile(header, cipher, dataMac);
        }

        /// <summary>
        /// The id length is written as a ushort, and the salt and IV lengths as single bytes. The
        /// field order must match ReadHeader exactly.
        /// </summary>
        private static void WriteHeaderBody(BinaryWriter w, VaultHeader header)
        {
            byte[] id = Encoding.UTF8.GetBytes(header.VaultId ?? "");
            w.Write((ushort)id.Length);
            w.Write(id);
            w.Write(header.Iterations);
            w.Write((byte)header.Salt.Length);
            w.Write(header.Salt);
            w.Write((byte)header.Iv.Length);
            w.Write(header.Iv);
            w.Write(header.FailedAttempts);
            w.Write(header.MaxFailedAttempts);
            w.Write(header.WipeEnabled);
        }

        /// <summary>
        /// Throws on any format or MAC problem, and callers map that to Corrupt or treat it as
        /// unreadable. BinaryReader.ReadBytes returns fewer bytes at end of stream instead of
        /// throwing, so a truncated file yields short arrays.
        /// </summary>
        private static VaultHeader ReadHeader(Stream fs, out byte[] cipher, out byte[] dataMac, out byte[] headerMac)
        {
            byte[] all = ReadAll(fs);
            if (all.Length < 32) throw new InvalidDataException("short");
            using (var ms = new MemoryStream(all, false))
            using (var br = new BinaryReader(ms, Encoding.UTF8))
            {
                byte[] magic = br.ReadBytes(4);
                if (Encoding.ASCII.GetString(magic) != Magic) throw new InvalidDataException("bad magic");
                ushort version = br.ReadUInt16();
                var header = new VaultHeader();
                ushort idLen = br.ReadUInt16();
                header.VaultId = Encoding.UTF8.GetString(br.ReadBytes(idLen));
                header.Iterations = br.ReadInt32();
                header.Salt = br.ReadBytes(br.ReadByte());
                header.Iv = br.ReadBytes(br.ReadByte());
                header.FailedAttempts = br.ReadInt32();
                header.MaxFailedAttempts = br.ReadInt32();
                header.WipeEnabled = br.ReadBoolean();
                int cipherLen = br.ReadInt32();
                // The ciphertext length must fall between 0 and 67,108,864 bytes (64 MiB).
                if (cipherLen < 0 || cipherLen > 64 * 1024 * 1024) throw new InvalidDataException("cipher");
                cipher = br.ReadBytes(cipherLen);
                dataMac = br.ReadBytes(32);
                // Marks the end of the data MAC. The header MAC covers bytes 0 up to this point,
                // which is the whole body written by WriteVaultFile.
                int hdrEnd = (int)ms.Position;
                headerMac = br.ReadBytes(32);

                byte[] signed = new byte[hdrEnd];
                Buffer.BlockCopy(all, 0, signed, 0, hdrEnd);
                if (!CryptoService.FixedEquals(CryptoService.Hmac(CryptoService.HeaderMacKey(header.Salt), signed), headerMac))
                    throw new InvalidDataException("header mac");
                return header;
            }
        }

        private static byte[] ReadAll(Stream fs)
        {
            using (var ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Layout is SealMagic, ushort id length, id, byte seal length, seal, then an HMAC keyed
        /// from the seal. The file is written durably and swapped in like the vault file.
        /// </summary>
        private void WriteSeal(string vaultId, byte[] seal)
        {
            var idBytes = Encoding.UTF8.GetBytes(vaultId);
            byte[] body;
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write(SealMagic);
                bw.Write((ushort)idBytes.Length);
                bw.Write(idBytes);
                bw.Write((byte)seal.Length);
                bw.Write(seal);
                bw.Flush();
                body = ms.ToArray();
            }
            byte[] mac = CryptoService.Hmac(CryptoService.HeaderMacKey(seal), body);
            string tmp = SealPath + ".tmp";
            WriteDurable(tmp, body, mac);
            AtomicReplace(tmp, SealPath);
        }

        /// <summary>
        /// Returns null for a missing file, one shorter than 40 bytes, bad magic, a MAC mismatch or
        /// a different vault id. The MAC is checked over every byte except the last 32.
        /// </summary>
        private byte[] ReadSeal(string expectedVaultId)
        {
            if (!File.Exists(SealPath)) return null;
            byte[] raw = File.ReadAllBytes(SealPath);
            if (raw.Length < 40) return null;
            using (var ms = new MemoryStream(raw, false))
            using (var br = new BinaryReader(ms))
            {
                if (!CryptoService.FixedEquals(br.ReadBytes(4), SealMagic)) return null;
                string id = Encoding.UTF8.GetString(br.ReadBytes(br.ReadUInt16()));
                byte[] seal = br.ReadBytes(br.ReadByte());
                byte[] mac = br.ReadBytes(32);
                byte[] body = new byte[raw.Length - 32];
                Buffer.BlockCopy(raw, 0, body, 0, body.Length);
                var key = CryptoService.HeaderMacKey(seal);
                if (!CryptoService.FixedEquals(mac, CryptoService.Hmac(key, body))) return null;
                if (!string.Equals(id, expectedVaultId, StringComparison.Ordinal)) return null;
                return seal;
            }
        }

        /// <summary>
        /// SHA-256 of the data key followed by the salt gives a separate 32-byte MAC key, so the
        /// MAC and the encryption do not share a key.
        /// </summary>
        private static byte[] MixMacKey(byte[] dek, byte[] salt)
        {
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[dek.Length + salt.Length];
                Buffer.BlockCopy(dek, 0, buffer, 0, dek.Length);
                Buffer.BlockCopy(salt, 0, buffer, dek.Length, salt.Length);
                return sha.ComputeHash(buffer);
            }
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            var c = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, c, 0, a.Length);
            Buffer.BlockCopy(b, 0, c, a.Length, b.Length);
            return c;
        }

        /// <summary>
        /// WriteThrough and Flush(true) push the bytes to disk before AtomicReplace swaps the file
        /// in.
        /// </summary>
        private static void WriteDurable(string path, byte[] body, byte[] mac)
        {
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(body, 0, body.Length);
                fs.Write(mac, 0, mac.Length);
                fs.Flush(true);
            }
        }

        /// <summary>
        /// Tries File.Replace first. If that fails, it falls back to moving the destination to
        /// .bak, moving the temp file into place and deleting .bak. A crash between those moves
        /// leaves exactly the .tmp/.bak states that RecoverInterruptedSave resolves.
        /// </summary>
        internal static void AtomicReplace(string tmp, string dest)
        {
            if (!File.Exists(dest)) { File.Move(tmp, dest); return; }
            try { File.Replace(tmp, dest, null, ignoreMetadataErrors: true); return; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (PlatformNotSupportedException) { }

            // If Replace failed after the temp file was already consumed, there is nothing left to
            // move.
            if (!File.Exists(tmp)) return;
            if (!File.Exists(dest)) { File.Move(tmp, dest); return; }
            string bak = dest + ".bak";
            if (File.Exists(bak)) File.Delete(bak);
            File.Move(dest, bak);
            File.Move(tmp, dest);
            try { File.Delete(bak); } catch { }
        }
    }
}
