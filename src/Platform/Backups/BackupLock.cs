using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace Obdevel.Platform.Backups
{
    /// <summary>
    /// The outer layer of a backup file: a seal that sits over the encrypted data.
    ///
    /// The data is sealed with a random key, and that key is all it takes to read it.
    /// So the key itself is sealed twice, once under a password and again under a
    /// recovery key this machine made, and either one opens the backup.
    /// </summary>
    internal static class BackupLock
    {
        public const string PasswordAccount = "backup-password";
        public const string RecoveryKeyAccount = "backup-recovery-key";

        /// <summary>A password someone types gets a slow derivation.</summary>
        public const int PasswordRounds = 310000;

        /// <summary>A recovery key has its own entropy, so the derivation's only a formality.</summary>
        public const int RecoveryKeyRounds = 1;

        /// <summary>
        /// 32 characters, so each random byte maps evenly by b % 32. I, L, O and U are absent.
        /// </summary>
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>
        /// Seals the data under a key that either secret opens: a password someone
        /// types and a recovery key made for this machine.
        /// </summary>
        public static (byte[] box, Seal byPassword, Seal? byRecoveryKey) Lock(byte[] payload, string password, string? recoveryKey)
        {
            // Every backup gets its own data key.
            byte[] key = RandomNumberGenerator.GetBytes(32);
            byte[] box = Crypto.Seal(payload, key);

            Seal byPassword = SealKey(key, password, PasswordRounds);
            // The key is normalized before derivation, as OpenByRecoveryKey does, so the dashes
            // and case never matter.
            Seal? byRecovery = recoveryKey is null ? null : SealKey(key, Normalized(recoveryKey), RecoveryKeyRounds);

            return (box, byPassword, byRecovery);
        }

        public static byte[] OpenByPassword(byte[] box, Seal seal, string password) =>
            Open(box, seal, password, BackupException.WrongPassword);

        public static byte[] OpenByRecoveryKey(byte[] box, Seal seal, string recoveryKey) =>
            Open(box, seal, Normalized(recoveryKey), BackupException.WrongRecoveryKey);

        private static byte[] Open(byte[] box, Seal seal, string secret, string failure)
        {
            try
            {
                byte[] key = Crypto.Open(seal.Box, Crypto.DerivedKey(secret, seal.Salt, seal.Rounds));
                return Crypto.Open(box, key);
            }
            catch (CryptographicException)
            {
                // Only cryptographic failures become this message, so a wrong secret and damaged
                // bytes read the same.
                throw new BackupException(failure);
            }
        }

        /// <summary>
        /// 24 characters from an alphabet with nothing to misread in it, set out in
        /// fours. Written down there's no telling 0 from O or 1 from I, so the
        /// alphabet can't contain both; enough that it's unguessable, few enough
        /// that the key is something you'd actually write down.
        /// </summary>
        public static string NewRecoveryKey()
        {
            byte[] bytes = RandomNumberGenerator.GetBytes(24);
            char[] characters = bytes.Select(b => Alphabet[b % Alphabet.Length]).ToArray();
            // Six groups of four joined by dashes: 29 characters, like
            // "XXXX-XXXX-XXXX-XXXX-XXXX-XXXX".
            return string.Join('-', Enumerable.Range(0, 6).Select(i => new string(characters, i * 4, 4)));
        }

        /// <summary>
        /// Upper case, with the letters that only look like digits turned back into
        /// digits and everything else thrown away: pasting a key with a stray space
        /// or newline in it, or typing it lower case, shouldn't lock the owner out
        /// of their own backup.
        /// </summary>
        public static string Normalized(string recoveryKey)
        {
            return string.Concat(recoveryKey.ToUpperInvariant().Select(c => c switch
            {
                'I' or 'L' => "1",
                'O' => "0",
                _ => Alphabet.Contains(c) ? c.ToString() : "",
            }));
        }

        /// <summary>A random password that no one types, as Base64.</summary>
        public static string NewInnerPassword() =>
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        /// <summary>
        /// Same shape as a recovery key, 29 characters, so it passes the eight-character check. A
        /// password isn't normalized, though, so it opens only when typed exactly, dashes and all.
        /// </summary>
        public static string NewPassword() => NewRecoveryKey();

        private static Seal SealKey(byte[] data, string secret, int rounds)
        {
            // A fresh salt for every seal, so the same secret never derives the same key twice.
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            return new Seal
            {
                Salt = salt,
                Rounds = rounds,
                Box = Crypto.Seal(data, Crypto.DerivedKey(secret, salt, rounds)),
            };
        }

    }
}
