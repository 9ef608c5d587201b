using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using PraxismanagerV2.Core.Interfaces;
using Npgsql;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Helpers
{
    /// <summary>
    /// Verteilt den freigegebenen Team-Chat-Schlüssel. Der Schlüssel wird pro Benutzer
    /// mit seinem eigenen Anmeldepasswort (PBKDF2 + AES-GCM) eingepackt und liegt in der Cloud.
    /// Mehrere Master-Benutzer teilen sich denselben Schlüssel (bei Erstellung ihr
    /// jeweiliges Anmeldepasswort). Der Schlüssel wird
    /// lokal gecached (DPAPI), damit Folge-Starts auch ohne Passwort gehen.
    /// </summary>
    public static class ChatKeyService
    {
        /// <summary>
        /// Marks the wrapped-key format. Unwrap rejects any value without this prefix, so changing
        /// it makes every stored wrap unreadable.
        /// </summary>
        private const string WrapPrefix = "CK1:";

        public static string LastStatus { get; private set; } = "Anmeldung noch nicht ausgewertet";

        /// <summary>
        /// The file is bound to the Windows account through DPAPI, not to the app user who logged
        /// in.
        /// </summary>
        private static string CachePath =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2", "chat.key");

        // ---------- Wrap / Unwrap des Schlüssels mit einem Passwort ----------

        public static string Wrap(byte[] key, string password)
        {
            // Packed layout is salt(16) | nonce(12) | tag(16) | cipher. Salt and nonce are new on
            // each call, so wrapping the same key twice gives different strings. A 32-byte key
            // packs to 76 bytes, which is "CK1:" plus 104 Base64 characters.
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            // Iteration count, hash and output length must match Unwrap exactly, or existing wraps
            // stop opening.
            byte[] kek = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 200000, HashAlgorithmName.SHA256, 32);
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            byte[] tag = new byte[16];
            byte[] cipher = new byte[key.Length];
            using (var gcm = new AesGcm(kek, 16))
                gcm.Encrypt(nonce, key, cipher, tag);
            // Offsets 0, 16, 28 and 44 are the ones Unwrap reads back.
            byte[] packed = new byte[16 + 12 + 16 + cipher.Length];
            Buffer.BlockCopy(salt, 0, packed, 0, 16);
            Buffer.BlockCopy(nonce, 0, packed, 16, 12);
            Buffer.BlockCopy(tag, 0, packed, 28, 16);
            Buffer.BlockCopy(cipher, 0, packed, 44, cipher.Length);
            return WrapPrefix + Convert.ToBase64String(packed);
        }

        public static byte[] Unwrap(string wrapped, string password)
        {
            try
            {
                // Null input, an unknown prefix, bad Base64, a wrong password and altered data all
                // end as null, and callers cannot tell them apart.
                if (string.IsNullOrEmpty(wrapped) || !wrapped.StartsWith(WrapPrefix, StringComparison.Ordinal))
                    return null;
                byte[] packed = Convert.FromBase64String(wrapped.Substring(WrapPrefix.Length));
                // At least one cipher byte is required. A header-only value counts as invalid.
                if (packed.Length <= 44) return null;
                byte[] salt = packed.AsSpan(0, 16).ToArray();
                byte[] nonce = packed.AsSpan(16, 12).ToArray();
                byte[] tag = packed.AsSpan(28, 16).ToArray();
                byte[] cipher = packed.AsSpan(44).ToArray();
                byte[] kek = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 200000, HashAlgorithmName.SHA256, 32);
                byte[] plain = new byte[cipher.Length];
                using (var gcm = new AesGcm(kek, 16))
                    gcm.Decrypt(nonce, cipher, tag, plain);
                return plain;
            }
            catch { return null; } // falsches Passwort -> Entpacken schlägt fehl
        }

        /// <summary>
        /// Packt den aktuell freigegebenen Schlüssel mit dem neuen Passwort ein
        /// (beim Anlegen neuer Master-Benutzer). Ist der Chat gesperrt, wird der
        /// bestehende Wert mit dem alten Passwort geöffnet, sonst zurückgegeben.
        /// </summary>
        public static string WrapForPassword(string newPassword, string existing, string? oldPassword = null)
        {
            // SharedKey is null while locked or after Initialize, so in those states the existing
            // wrap is opened with the old password, or kept when that fails.
            var key = ChatCrypto.SharedKey ?? (oldPassword != null ? Unwrap(existing, oldPassword) : null);
            if (key == null || string.IsNullOrEmpty(newPassword))
                return existing ?? string.Empty;
            return Wrap(key, newPassword);
        }

        // ---------- Lokales Caching (DPAPI, nur Windows) ----------

        private static void SaveCache(byte[] key)
        {
            try
            {
                // Failures are swallowed. Without a cache, the next start simply needs the
                // password again.
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                File.WriteAllBytes(CachePath, ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));
            }
            catch { }
        }

        private static byte[] LoadCache()
        {
            try
            {
                if (!File.Exists(CachePath)) return null;
                // Only a 32-byte result counts. A file from another Windows account fails to
                // unprotect and also yields null.
                byte[] k = ProtectedData.Unprotect(File.ReadAllBytes(CachePath), null, DataProtectionScope.CurrentUser);
                return k.Length == 32 ? k : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Nach dem Anmelden aufrufen. Entsperrt den Chat-Schlüssel:
        ///   1. mit seinem eigenen Passwort aus der Cloud,
        ///   2. aus dem lokalen Gerätecache,
        ///   3. als Bootstrap: niemand hat einen Wrap -> dieser Master erstellt den Schlüssel.
        /// </summary>
        public static async Task OnLoginAsync(UserEntity user, string password, IDatabaseService db)
        {
            try
            {
                if (user == null)
                {
                    LastStatus = "kein Benutzer";
                    return;
                }
                // Returns without touching ChatCrypto, so whatever state it had stays in place.
                if (!AppLicenseManager.GetCurrentLicense().UseCloudDatabase)
                {
                    LastStatus = "Cloud-Modus ist auf diesem PC aus";
                    return;
                }
                // Diagnostic text only. After this point only the catch block changes it.
                LastStatus = $"Passwort {(string.IsNullOrEmpty(password) ? "fehlt (Windows Hello?)" : "vorhanden")}, Master={user.IsMaster}, Schlüssel gespeichert={!string.IsNullOrEmpty(user.ChatKeyWrapped)}";
                byte[]? key = null;
                bool fromWrap = false;

                if (!string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(user.ChatKeyWrapped))
                    key = Unwrap(user.ChatKeyWrapped, password);
                // fromWrap means the stored wrap already opens with this password, so the repair
                // step below can skip rewriting it.
                if (key != null) fromWrap = true;

                // The cache covers logins without a password and a stored wrap that no longer
                // opens with the current one.
                if (key == null && !string.IsNullOrEmpty(user.ChatKeyWrapped))
                    key = LoadCache();

                // Bootstrap: gar nichts vorhanden, aber dieser Benutzer ist ein Master -> Schlüssel erzeugen
                if (key == null && !string.IsNullOrEmpty(password) && user.IsMaster && string.IsNullOrEmpty(user.ChatKeyWrapped))
                {
                    // A key is created only if no user at all has a wrap. Otherwise another master
                    // already made one, and a second key would split the team.
                    var all = await db.GetAllUsersAsync();
                    bool anyWrapped = all.Any(u => !string.IsNullOrEmpty(u.ChatKeyWrapped));
                    if (!anyWrapped)
                    {
                        key = RandomNumberGenerator.GetBytes(32);
                        user.ChatKeyWrapped = Wrap(key, password);
                        await db.SaveUserAsync(user);
                    }
                }

                // Stellt sicher, dass der eigene Wrap nach dem Entsperren mit dem
                // aktuellen Passwort übereinstimmt (Passwortänderung / Reparatur)
                if (key != null && !fromWrap && !string.IsNullOrEmpty(password))
                {
                    // Rewraps a key that came from the cache when the stored wrap was made with
                    // an older password. Right after bootstrap this Unwrap succeeds,
                    // so nothing is saved twice.
                    if (string.IsNullOrEmpty(user.ChatKeyWrapped) || Unwrap(user.ChatKeyWrapped, password) == null)
                    {
                        user.ChatKeyWrapped = Wrap(key, password);
                        await db.SaveUserAsync(user);
                    }
                }

                // Master: Chat konnte nicht entsperrt werden (Passwort stimmt nicht)
                // -> nach bestätigter Rückfrage neuen Schlüssel erstellen. WICHTIG: Beim Erstellen
                // eines neuen Schlüssels wird die bestehende Chat-Historie gelöscht, da sie mit dem
                // alten Schlüssel verschlüsselt ist und niemand sie entschlüsseln kann.
                if (key == null && !string.IsNullOrEmpty(password) && user.IsMaster)
                {
                    // Reached only by a master whose wrap and cache both failed. Non-masters
                    // simply stay locked.
                    if (PraxismanagerV2.Views.Windows.AppDialog.Show(
                        "Der Team-Chat konnte mit deinem Passwort nicht entsperrt werden (der Chat-Schlüssel ist nicht mehr lesbar).\n\n" +
                        "Soll ein neuer Chat-Schlüssel erstellt werden?\n\n" +
                        "ACHTUNG: Bisherige Chat-Nachrichten werden dabei gelöscht, da sie ohne den alten Schlüssel nicht mehr lesbar sind. " +
                        "Mitarbeiter brauchen danach ein neues Passwort vom Hauptadmin, um den Chat zu nutzen.",
                        "Team-Chat", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        // Messages are deleted before any wrap is saved. If deletion throws, the
                        // catch locks the chat and all wraps stay as they were.
                        key = RandomNumberGenerator.GetBytes(32);
                        // Alle bisherigen (mit dem alten Schlüssel verschlüsselten) Chat-Nachrichten löschen
                        using (var conn = new Npgsql.NpgsqlConnection(
                            Helpers.CloudConnectionHelper.Harden(PraxismanagerV2.Core.Models.AppLicenseManager.GetCurrentLicense().CloudConnectionString) + ";Timeout=8;Command Timeout=30"))
                        {
                            await conn.OpenAsync();
                            using (var del = conn.CreateCommand())
                            {
                                // Deletes the messages of every user, not only this one's.
                                del.CommandText = "DELETE FROM chat_messages";
                                await del.ExecuteNonQueryAsync();
                            }
                        }
                        // alte Wraps der anderen Benutzer (mit altem Schlüssel) entfernen
                        var all2 = await db.GetAllUsersAsync();
                        foreach (var u in all2)
                        {
                            // Other users' wraps are cleared, not rewrapped, because their
                            // passwords are unknown here. They stay locked until a new wrap is
                            // made for them.
                            if (u.Id == user.Id || string.IsNullOrEmpty(u.ChatKeyWrapped)) continue;
                            u.ChatKeyWrapped = string.Empty;
                            await db.SaveUserAsync(u);
                        }
                        user.ChatKeyWrapped = Wrap(key, password);
                        await db.SaveUserAsync(user);
                    }
                }

                if (key != null)
                {
                    // The cache is refreshed on every successful unlock, so later logins without a
                    // password still get the key.
                    SaveCache(key);
                    ChatCrypto.InitializeWithKey(key);
                }
                else
                {
                    // After Lock, Encrypt throws and Decrypt shows placeholders.
                    ChatCrypto.Lock();
                }
            }
            catch (Exception ex)
            {
                // Any database or dialog failure leaves the chat locked.
                LastStatus = "Fehler: " + ex.Message;
                ChatCrypto.Lock();
            }
        }
    }
}
