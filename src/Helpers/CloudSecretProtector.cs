/*
 * Prepares settings JSON for upload by encrypting the SMTP password with a key derived from the
 * license key and blanking the other credentials. Encrypt and DecryptOrPlain use AES-GCM with a
 * new salt and nonce per value, stored as "ENCv1:" plus Base64 of the 16-byte salt, the 12-byte
 * nonce, the 16-byte tag and the cipher bytes. SanitizeSettingsJsonForCloud takes the license key
 * from the JSON's Praxis section unless one is passed in, then calls Encrypt. DeriveKey normalises
 * the license key, so its case and surrounding spaces do not change the key.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PraxismanagerV2.Helpers;

/// <summary>
/// An die Lizenz gebundener Schutz sensibler Werte in <c>settings.json</c> vor dem Hochladen
/// in die Cloud: das SMTP-Passwort wird verschlüsselt, Cloud-Connection-String, Lizenzschlüssel,
/// Anamnese-API-Token und App-Passwort werden entfernt.
/// Schlüssel: PBKDF2(HMAC-SHA256, Lizenzschlüssel, 100.000) → AES-256-GCM.
/// </summary>
public static class CloudSecretProtector
{
    public const string Prefix = "ENCv1:";

    public static bool IsEncrypted(string? value) =>
        !string.IsNullOrEmpty(value) && value.StartsWith(Prefix, StringComparison.Ordinal);

    public static string Encrypt(string? plain, string? licenseKey)
    {
        // Empty input, already prefixed input or a blank license key all return the input
        // unchanged. Only IsEncrypted tells the caller whether encryption took place.
        if (string.IsNullOrEmpty(plain))
            return plain ?? string.Empty;
        if (IsEncrypted(plain))
            return plain;
        if (string.IsNullOrWhiteSpace(licenseKey))
            return plain;

        // A new salt on every call means a separate PBKDF2 run per value, and equal secrets
        // encrypt differently.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] key = DeriveKey(licenseKey, salt);
        byte[] plainBytes = Encoding.UTF8.GetBytes(plain);
        byte[] cipher = new byte[plainBytes.Length];
        byte[] tag = new byte[16];

        using (var gcm = new AesGcm(key, 16))
            gcm.Encrypt(nonce, plainBytes, cipher, tag);

        // An 8-byte password packs to 44 + 8 = 52 bytes before Base64.
        byte[] packed = new byte[16 + 12 + 16 + cipher.Length];
        Buffer.BlockCopy(salt, 0, packed, 0, 16);
        Buffer.BlockCopy(nonce, 0, packed, 16, 12);
        Buffer.BlockCopy(tag, 0, packed, 28, 16);
        Buffer.BlockCopy(cipher, 0, packed, 44, cipher.Length);

        return Prefix + Convert.ToBase64String(packed);
    }

    /// <summary>
    /// Entschlüsselt einen <c>ENCv1:…</c>-Wert; Klartext-Legacy passt unverändert.
    /// Bei fehlendem Lizenzschlüssel oder Format-Fehler → leere Zeichenfolge.
    /// </summary>
    public static string DecryptOrPlain(string? value, string? licenseKey)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        // Unprefixed values are taken as legacy plaintext and returned as they are.
        if (!IsEncrypted(value))
            return value;
        if (string.IsNullOrWhiteSpace(licenseKey))
            return string.Empty;

        try
        {
            byte[] packed = Convert.FromBase64String(value.Substring(Prefix.Length));
            // 44 bytes is the header alone, which decrypts to an empty string.
            if (packed.Length < 44)
                return string.Empty;

            byte[] salt = packed.AsSpan(0, 16).ToArray();
            byte[] nonce = packed.AsSpan(16, 12).ToArray();
            byte[] tag = packed.AsSpan(28, 16).ToArray();
            byte[] cipher = packed.AsSpan(44).ToArray();
            byte[] key = DeriveKey(licenseKey, salt);
            byte[] plain = new byte[cipher.Length];

            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // A wrong license key fails the tag check and lands here, giving an empty string
            // rather than ciphertext.
            return string.Empty;
        }
    }

    /// <summary>
    /// Entfernt Klartext-Anmeldedaten vor dem Hochladen nach Postgres.
    /// </summary>
    public static string SanitizeSettingsJsonForCloud(string? json, string? licenseKeyOverride = null)
    {
        if (string.IsNullOrWhiteSpace(json))
            return json ?? string.Empty;

        try
        {
            var root = JsonNode.Parse(json, null, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            }) as JsonObject;
            // A root that is not an object is returned unchanged.
            if (root == null)
                return json;

            string? licenseKey = licenseKeyOverride;
            if (root["Praxis"] is JsonObject praxis)
            {
                // The license key is read before the LicenseKey line below blanks it, so this
                // order must stay.
                if (string.IsNullOrWhiteSpace(licenseKey))
                    licenseKey = (string?)praxis["LicenseKey"];

                string smtpPlain = (string?)praxis["SmtpPassword"] ?? string.Empty;
                // Encrypt skips values that already carry the prefix, so sanitising twice does not
                // encrypt twice. Without any license key the SMTP value stays as it is.
                if (!string.IsNullOrEmpty(smtpPlain) && !string.IsNullOrWhiteSpace(licenseKey))
                    praxis["SmtpPassword"] = Encrypt(smtpPlain, licenseKey);

                // These two keys are set even when absent, which adds them. AnamneseApiToken is
                // blanked only if present.
                praxis["CloudConnectionString"] = string.Empty;
                praxis["LicenseKey"] = string.Empty;
                if (praxis.ContainsKey("AnamneseApiToken"))
                    praxis["AnamneseApiToken"] = string.Empty;
            }

            if (root.ContainsKey("AppPasswordHash"))
                root["AppPasswordHash"] = string.Empty;
            if (root.ContainsKey("AppPasswordSalt"))
                root["AppPasswordSalt"] = string.Empty;

            // Relaxed escaping keeps characters such as umlauts readable in the output.
            return root.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        }
        catch
        {
            // Any parse or conversion error returns the input JSON untouched.
            return json;
        }
    }

    private static byte[] DeriveKey(string licenseKey, byte[] salt)
    {
        // " abc-1 " and "ABC-1" derive the same key.
        string normalized = licenseKey.Trim().ToUpperInvariant();
        string password = normalized + "|SolreTo.CloudSecret.v1";
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            100000,
            HashAlgorithmName.SHA256,
            32);
    }
}
