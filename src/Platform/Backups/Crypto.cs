using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace Obdevel.Platform.Backups
{
    /// <summary>
    /// AES-256-GCM with a random nonce, and keys stretched from a password with PBKDF2.
    ///
    /// Uses <see cref="System.Security.Cryptography.AesGcm"/>:
    /// twelve random bytes in front, the authentication tag behind, the ciphertext
    /// in between, GCM's own 16-byte tag rather than a truncated one.
    /// </summary>
    internal static class Crypto
    {
        public static byte[] Seal(byte[] data, byte[] key)
        {
            // Twelve nonce bytes and a sixteen-byte tag, so a seal adds 28 bytes: 100 bytes of
            // data become 128.
            byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            byte[] ciphertext = new byte[data.Length];
            byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];

            using (var gcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
            {
                gcm.Encrypt(nonce, data, ciphertext, tag);
            }

            byte[] box = nonce;
            box = box.Concat(ciphertext).ToArray();
            box = box.Concat(tag).ToArray();

            return box;
        }

        public static byte[] Open(byte[] box, byte[] key)
        {
            // Anything under 28 bytes can't hold a nonce and tag.
            if (box.Length < AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize)
                throw new CryptographicException("Too short");

            byte[] nonce = box[..AesGcm.NonceByteSizes.MaxSize];
            byte[] tag = box[(box.Length - AesGcm.TagByteSizes.MaxSize)..];
            byte[] ciphertext = box[AesGcm.NonceByteSizes.MaxSize..(box.Length - AesGcm.TagByteSizes.MaxSize)];

            byte[] plaintext = new byte[ciphertext.Length];

            using (var gcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
            {
                // Decrypt throws CryptographicException on a wrong key or changed bytes. The
                // callers turn that into a backup message.
                gcm.Decrypt(nonce, ciphertext, tag, plaintext);
                return plaintext;
            }
        }

        /// <summary>
        /// PBKDF2 with SHA-256 to a 256-bit key, with at least one round.
        /// </summary>
        public static byte[] DerivedKey(string secret, byte[] salt, int rounds)
        {
            return Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(secret),
                salt,
                Math.Max(rounds, 1),
                HashAlgorithmName.SHA256,
                32);
        }
    }
}
