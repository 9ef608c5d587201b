/*
 * Hashes and checks passwords with Argon2id, and stores a database key in a file under the user's
 * application data folder, encrypted with Windows DPAPI for the current user. The constructor
 * creates that folder and sets the key file path that both key methods use. Verification first
 * recomputes the hash with the current parameters and then tries an older, lighter set, so hashes
 * made either way are accepted. Missing files and read or decrypt failures give an empty key
 * rather than an exception.
 */
using PraxismanagerV2.Core.Interfaces;
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Konscious.Security.Cryptography;

namespace PraxismanagerV2.Services
{
    public class CryptoService : ICryptoService
    {
        private readonly string _keyFilePath;

        public CryptoService()
        {
            string appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            if (!Directory.Exists(appDir))
            {
                Directory.CreateDirectory(appDir);
            }
            _keyFilePath = Path.Combine(appDir, "master.dat");
        }

        public string HashPasswordWithArgon2(string password, byte[] salt)
        {
            // An empty password yields an empty string instead of a hash; Verify rejects empty
            // passwords before it gets here.
            if (string.IsNullOrEmpty(password)) return string.Empty;

            using (var argon2 = new Argon2id(Encoding.UTF8.GetBytes(password)))
            {
                argon2.Salt = salt;
                argon2.DegreeOfParallelism = 8; // 8 parallel threads
                argon2.Iterations = 4;          // 4 passes
                argon2.MemorySize = 128 * 1024; // 128 MB RAM

                // 32 bytes encode to a 44-character Base64 string, which is what gets stored and
                // compared.
                byte[] hashBytes = argon2.GetBytes(32); // 256-bit digest
                return Convert.ToBase64String(hashBytes);
            }
        }

        public bool VerifyPasswordWithArgon2(string password, byte[] salt, string expectedHash)
        {
            if (string.IsNullOrEmpty(password) || salt == null || salt.Length == 0 || string.IsNullOrWhiteSpace(expectedHash))
                return false;

            // Trimming stops stray whitespace around the stored hash from failing the ordinal
            // comparison.
            var expected = expectedHash.Trim();

            // Zuerst mit den aktuellen Parametern (128 MB, 4 Durchläufe) prüfen.
            if (string.Equals(HashPasswordWithArgon2(password, salt), expected, StringComparison.Ordinal))
                return true;

            // Abwärtskompatibilität für ältere Hashes: 19456 KiB / 2 Durchläufe / 2 Threads.
            try
            {
                using (var argon2 = new Argon2id(Encoding.UTF8.GetBytes(password)))
                {
                    argon2.Salt = salt;
                    argon2.DegreeOfParallelism = 2;
                    argon2.Iterations = 2;
                    argon2.MemorySize = 19 * 1024;

                    string hashStr = Convert.ToBase64String(argon2.GetBytes(32));
                    return string.Equals(hashStr, expected, StringComparison.Ordinal);
                }
            }
            catch
            {
                // Any exception in the legacy computation counts as a mismatch.
                return false;
            }
        }

        public void ProtectAndSaveDbKey(string rawKey)
        {
            byte[] rawBytes = Encoding.UTF8.GetBytes(rawKey);
            // With CurrentUser scope and no extra entropy, only the same Windows user account can
            // decrypt the file.
            byte[] protectedBytes = ProtectedData.Protect(rawBytes, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_keyFilePath, protectedBytes);
        }

        public string RetrieveAndUnprotectDbKey()
        {
            if (!File.Exists(_keyFilePath))
            {
                // A missing key file gives the same empty result as a failed decrypt, so callers
                // cannot tell the two apart.
                return string.Empty;
            }

            try
            {
                byte[] protectedBytes = File.ReadAllBytes(_keyFilePath);
                byte[] rawBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(rawBytes);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
