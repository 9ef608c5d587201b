/*
 * Creates and checks time-based one-time codes without keeping any state. GenerateSecret makes a
 * Base32 key and GetQrCodeUri packs it for an authenticator app. ValidateCode decodes the key with
 * FromBase32 and compares the entered code with GenerateCode for the current 30-second step and
 * its two neighbours.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PraxismanagerV2.Helpers;

/// <summary>
/// Minimaler RFC 6238 TOTP-Implementierung (kompatibel mit Google Authenticator,
/// Microsoft Authenticator, 1Password, Authy etc.).
/// </summary>
public static class TotpHelper
{
    private static readonly string Base32Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// Generiert ein zufälliges 160-Bit Geheimnis in Base32.
    /// </summary>
    public static string GenerateSecret()
    {
        var sb = new char[32];
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        for (int i = 0; i < 32; i++)
        {
            // Each random byte picks one of 32 symbols; since 256 is a multiple of 32, all symbols
            // are equally likely, and 32 symbols of 5 bits make 160 bits.
            sb[i] = Base32Chars[bytes[i] % 32];
        }
        return new string(sb);
    }

    /// <summary>
    /// Erzeugt die otpauth://-URI für QR-Code-Darstellung.
    /// </summary>
    public static string GetQrCodeUri(string user, string secret, string issuer)
    {
        var encodedUser = Uri.EscapeDataString(user);
        var encodedIssuer = Uri.EscapeDataString(issuer);
        // Only user and issuer are escaped; the secret is inserted as given.
        return $"otpauth://totp/{encodedIssuer}:{encodedUser}?secret={secret}&issuer={encodedIssuer}";
    }

    /// <summary>
    /// Validiert einen 6-stelligen Code gegen das Geheimnis (Zeitfenster ±30 Sekunden).
    /// </summary>
    public static bool ValidateCode(string secret, string code)
    {
        if (string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(code)) return false;
        
        // Entferne Leerzeichen
        code = code.Replace(" ", "").Trim();
        // Once spaces are removed, "123 456" becomes "123456" and passes this check; any other
        // length fails, and six non-digit characters simply never match.
        if (code.Length != 6) return false;

        try
        {
            var keyBytes = FromBase32(secret);
            long timeStepNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            
            // Prüfe ±1 Zeitschritt (RFC 6238 empfohlene Toleranz für geringe Uhrabweichung)
            for (int i = -1; i <= 1; i++)
            {
                var expected = GenerateCode(keyBytes, timeStepNow + i);
                if (expected == code) return true;
            }
        }
        catch (Exception) { /* Ignorieren bei Fehlern */ }
        
        return false;
    }

    private static string GenerateCode(byte[] key, long iterationNumber)
    {
        byte[] counter = BitConverter.GetBytes(iterationNumber);
        // The step counter is hashed as a big-endian 8-byte value, so the bytes are reversed on
        // little-endian machines.
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);

        using var hmac = new HMACSHA1(key);
        var hash = hmac.ComputeHash(counter);

        // The low 4 bits of the last byte give an offset of 0–15; a SHA-1 hash has 20 bytes, so
        // offset+3 stays in range, and masking with 0x7f keeps the 31-bit value non-negative.
        int offset = hash[hash.Length - 1] & 0xf;
        int binaryCode = ((hash[offset] & 0x7f) << 24) |
                         ((hash[offset + 1] & 0xff) << 16) |
                         ((hash[offset + 2] & 0xff) << 8) |
                         (hash[offset + 3] & 0xff);

        int code = binaryCode % 1000000;
        // D6 keeps leading zeros, so 42 becomes "000042".
        return code.ToString("D6");
    }

    private static byte[] FromBase32(string base32)
    {
        if (string.IsNullOrEmpty(base32)) return Array.Empty<byte>();
        // Upper-casing lets lowercase secrets decode like uppercase ones.
        base32 = base32.ToUpper();
        // Each character carries five bits and the total is rounded down, so 32 characters give 20
        // bytes.
        byte[] res = new byte[base32.Length * 5 / 8];
        int outIdx = 0;
        int bits = 0;
        int val = 0;

        foreach (char c in base32)
        {
            int idx = Base32Chars.IndexOf(c);
            if (idx < 0) continue; // Ignoriere Padding oder ungültige Chars
            
            val = (val << 5) | idx;
            bits += 5;

            if (bits >= 8)
            {
                // The top eight pending bits form the next byte, and the leftover low bits wait in
                // val for the next character.
                res[outIdx++] = (byte)(val >> (bits - 8));
                bits -= 8;
            }
        }
        return res;
    }
}
