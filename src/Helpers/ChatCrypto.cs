/*
 * Encrypts and decrypts team-chat text with AES-256-GCM under one 32-byte key held in static state
 * that all callers share. The key comes from InitializeWithKey (the shared key that
 * ChatKeyService.OnLoginAsync unlocks), from Initialize (a SHA-256 hash of a database password),
 * or is cleared by Lock. Lock makes Encrypt throw, while a missing key without a lock lets Encrypt
 * pass text through unchanged and makes Decrypt return a placeholder. Ciphertext is "ENC1:" plus
 * Base64 of the 12-byte IV, the 16-byte tag and the cipher bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PraxismanagerV2.Helpers
{
    /// <summary>
    /// Ende-zu-Ende-Verschlüsselung des Team-Chats (AES-256-GCM).
    ///
    /// Der Schlüssel kommt nach dem Anmelden aus der Cloud (gewrappt mit dem Anmeldepasswort) bzw. aus
    /// dem lokalen Gerätecache, oder er wird aus dem Datenbank-Passwort abgeleitet.
    /// </summary>
    public static class ChatCrypto
    {
        private const string Prefix = "ENC1:";

        private static byte[]? _key; // 32 Byte oder null (nicht freigegeben)
        /// <summary>
        /// True only after InitializeWithKey, and SharedKey depends on it.
        /// </summary>
        public static bool IsShared { get; private set; }
        public static bool IsLocked { get; private set; }
        /// <summary>
        /// Returns a copy, so callers cannot alter the live key. It is null for a key from
        /// Initialize, which makes ChatKeyService.WrapForPassword fall back to unwrapping with the
        /// old password.
        /// </summary>
        public static byte[]? SharedKey =>
            IsShared && _key != null ? (byte[])_key.Clone() : null;

        public static void InitializeWithKey(byte[] key)
        {
            // The copy keeps later changes to the caller's array from reaching the active key.
            _key = (byte[])key.Clone();
            IsShared = true;
            IsLocked = false;
        }

        public static void Lock()
        {
            _key = null;
            IsShared = false;
            IsLocked = true;
        }

        public static bool IsReady => _key != null;

        /// <summary>
        /// An empty password leaves the key null but not locked, so Encrypt returns plaintext
        /// instead of throwing.
        /// </summary>
        public static void Initialize(string? dbPassword)
        {
            IsLocked = false;
            IsShared = false;
            if (string.IsNullOrEmpty(dbPassword))
            {
                _key = null;
                return;
            }
            // Schlüssel aus dem Datenbank-Passwort ableiten (32 Byte via SHA256).
            using var sha = SHA256.Create();
            // SHA-256 yields exactly 32 bytes, the AES-256 key size.
            _key = sha.ComputeHash(Encoding.UTF8.GetBytes(dbPassword + "|SolreTo_TeamChat_E2E_2026"));
        }

        /// <summary>Prüft, ob ein Wert bereits verschlüsselt ist.</summary>
        public static bool IsEncrypted(string? value) =>
            value != null && value.StartsWith(Prefix, StringComparison.Ordinal);

        /// <summary>Verschlüsselt einen Klartext (AES-GCM, zufällige 12-Byte-IV).</summary>
        public static string Encrypt(string plain)
        {
            if (IsLocked)
                throw new InvalidOperationException("Team-Chat gesperrt");
            // An already prefixed value is returned as is, so encrypting twice does not wrap the
            // text a second time.
            if (_key == null || string.IsNullOrEmpty(plain) || IsEncrypted(plain))
                return plain ?? string.Empty;

            // A fresh random IV on every call, so the same text gives different output each time.
            byte[] iv = RandomNumberGenerator.GetBytes(12);
            byte[] plainBytes = Encoding.UTF8.GetBytes(plain);
            byte[] cipher = new byte[plainBytes.Length];
            byte[] tag = new byte[16];

            using var gcm = new AesGcm(_key, 16);
            gcm.Encrypt(iv, plainBytes, cipher, tag);

            // For a 5-byte UTF-8 message the buffer is 12 + 16 + 5 = 33 bytes before Base64.
            byte[] combined = new byte[iv.Length + tag.Length + cipher.Length];
            Buffer.BlockCopy(iv, 0, combined, 0, iv.Length);
            Buffer.BlockCopy(tag, 0, combined, iv.Length, tag.Length);
            Buffer.BlockCopy(cipher, 0, combined, iv.Length + tag.Length, cipher.Length);
            return Prefix + Convert.ToBase64String(combined);
        }

        /// <summary>Entschlüsselt einen verschlüsselten Wert; gibt die Originaldaten zurück oder einen Platzhalter.</summary>
        public static string Decrypt(string? value)
        {
            if (string.IsNullOrEmpty(value) || !IsEncrypted(value))
                return value ?? string.Empty;
            if (_key == null)
                return "🔒 Verschlüsselte Nachricht";

            try
            {
                byte[] combined = Convert.FromBase64String(value.Substring(Prefix.Length));
                // 28 is the IV plus the tag, so anything shorter cannot hold a valid record.
                if (combined.Length < 28)
                    return "🔒 Nachricht beschädigt";

                byte[] iv = combined.AsSpan(0, 12).ToArray();
                byte[] tag = combined.AsSpan(12, 16).ToArray();
                byte[] cipher = combined.AsSpan(28).ToArray();
                byte[] plain = new byte[cipher.Length];

                using var gcm = new AesGcm(_key, 16);
                gcm.Decrypt(iv, cipher, tag, plain);
                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                // Bad Base64 and a tag mismatch (wrong key or altered data) both end here.
                return "🔒 Nachricht kann mit diesem Schlüssel nicht gelesen werden";
            }
        }
    }
}
