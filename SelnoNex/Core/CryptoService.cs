using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SelnoNex.Core
{
    /// <summary>
    /// The vault's primitives: PBKDF2-SHA256 for the password key, HMAC-SHA256 for derivation and
    /// MACs, AES-256-CBC for the payload.
    /// </summary>
    internal static class CryptoService
    {
        public static byte[] RandomBytes(int count)
        {
            return RandomNumberGenerator.GetBytes(count);
        }

        /// <summary>
        /// The key-encryption key comes from the master password alone.
        /// </summary>
        public static byte[] DeriveKek(string password, byte[] salt, int iterations)
        {
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, iterations, HashAlgorithmName.SHA256, 32);
        }

        /// <summary>
        /// The data key needs the password key, the seal file's secret and the vault id, so the
        /// vault file opens only beside its own seal.
        /// </summary>
        public static byte[] DeriveDek(byte[] kek, byte[] seal, string vaultId)
        {
            byte[] id = Encoding.UTF8.GetBytes(vaultId ?? "");
            var data = new byte[seal.Length + id.Length];
            Buffer.BlockCopy(seal, 0, data, 0, seal.Length);
            Buffer.BlockCopy(id, 0, data, seal.Length, id.Length);
            return Hmac(kek, data);
        }

        public static byte[] Hmac(byte[] key, byte[] data)
        {
            return HMACSHA256.HashData(key, data);
        }

        /// <summary>
        /// Fixed-time comparison; a null on either side is never equal.
        /// </summary>
        public static bool FixedEquals(byte[]? a, byte[]? b)
        {
            if (a == null || b == null) return false;
            return CryptographicOperations.FixedTimeEquals(a, b);
        }

        public static byte[] Encrypt(byte[] key, byte[] iv, byte[] plain)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                return aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
            }
        }

        public static byte[] Decrypt(byte[] key, byte[] iv, byte[] cipher)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                return aes.DecryptCbc(cipher, iv, PaddingMode.PKCS7);
            }
        }

        public static void Clear(byte[]? data)
        {
            if (data != null) CryptographicOperations.ZeroMemory(data);
        }

        /// <summary>
        /// Overwrites the file with random bytes before deleting it; a missing file is ignored.
        /// </summary>
        public static void SecureWipeFile(string path)
        {
            if (!File.Exists(path)) return;
            try
            {
                long length = new FileInfo(path).Length;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    var chunk = new byte[64 * 1024];
                    for (long done = 0; done < length; done += chunk.Length)
                    {
                        RandomNumberGenerator.Fill(chunk);
                        fs.Write(chunk, 0, (int)Math.Min(chunk.Length, length - done));
                    }
                    fs.Flush(true);
                }
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// The header MAC key depends only on the salt (or the seal), so headers can be checked
        /// before the password is known.
        /// </summary>
        public static byte[] HeaderMacKey(byte[] salt)
        {
            return Hmac(Encoding.ASCII.GetBytes("SelnoNex header MAC"), salt);
        }
    }
}
