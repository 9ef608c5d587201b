/*
 * Builds and reads invite codes made of the prefix, the license key, a dash, and a base32 block
 * carrying up to eight characters of a user ID and a user name separated by '|'.
 * TryParseInviteCode accepts that full form, where the key takes 19 characters with dashes at
 * positions 4, 9 and 14. It also accepts a short form in which the key itself is the first '|'
 * field inside the base32 block. Both directions use the base32 pair below, with the alphabet A–Z
 * and 2–7 and no padding characters.
 */
namespace PraxismanagerV2.Helpers;

public static class TeamInviteCodeHelper
{
    public const string Prefix = "NDI-";
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// An empty or whitespace key gives an empty string. '|' in the user name becomes a space
    /// because it separates the fields.
    /// </summary>
    public static string CreateInviteCode(string licenseKey, string userId, string username)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return string.Empty;

        var normalizedLicenseKey = licenseKey.Trim().ToUpperInvariant();
        var normalizedUserId = (userId ?? string.Empty).Trim();
        if (normalizedUserId.Length > 8)
            normalizedUserId = normalizedUserId[..8];

        var normalizedUsername = (username ?? string.Empty).Trim().Replace("|", " ");
        var inviteData = normalizedUserId + "|" + normalizedUsername;
        var encodedInviteData = ToBase32(System.Text.Encoding.UTF8.GetBytes(inviteData));
        return Prefix + normalizedLicenseKey + "-" + encodedInviteData;
    }

    public static bool TryParseInviteCode(string? input, out string licenseKey, out string userIdPrefix, out string username)
    {
        licenseKey = string.Empty;
        userIdPrefix = string.Empty;
        username = string.Empty;

        if (string.IsNullOrWhiteSpace(input))
            return false;

        var normalized = input.Trim();
        if (!normalized.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            return false;

        var payload = normalized[Prefix.Length..].Trim();

        // Vollständiger Code mit Teamschlüssel
        if (payload.Length >= 20 && payload[4] == '-' && payload[9] == '-' && payload[14] == '-' && payload[19] == '-')
        {
            // Full form: the first 19 payload characters are the key, and everything after the
            // separating dash is base32 data. Dashes, spaces and line breaks are removed from it,
            // so codes grouped or wrapped by the user still decode.
            var fullLicenseKey = payload[..19].ToUpperInvariant();
            var encodedInviteData = payload[20..].Replace("-", string.Empty).Replace(" ", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty).ToUpperInvariant();

            licenseKey = fullLicenseKey;
            if (!string.IsNullOrWhiteSpace(encodedInviteData))
            {
                try
                {
                    var bytes = FromBase32(encodedInviteData);
                    var inviteData = System.Text.Encoding.UTF8.GetString(bytes);
                    var parts = inviteData.Split('|');
                    // The user name takes all fields after the first, joined again with '|'.
                    if (parts.Length >= 1)
                        userIdPrefix = parts[0].Trim();
                    if (parts.Length >= 2)
                        username = string.Join("|", parts, 1, parts.Length - 1).Trim();
                }
                catch
                {
                    // Unlesbare Zusatzdaten: der Teamschlüssel bleibt trotzdem gültig.
                }
            }

            // The full form succeeds whenever its layout matches, even if the data part is empty
            // or fails to decode.
            return true;
        }

        // Veraltetes oder Short-Code: Base32(<TEAM-KEY>|<PRAXIS_ID_PREFIX>|<PRAXIS_NAME>)
        var encoded = payload
            .Replace("-", string.Empty)
            .Replace(" ", string.Empty)
            .Replace("\r", string.Empty)
            .Replace("\n", string.Empty)
            .ToUpperInvariant();

        if (string.IsNullOrWhiteSpace(encoded))
            return false;

        try
        {
            // Short form: the first field is the key, the second the ID prefix and the rest the
            // name; any invalid character makes the parse fail.
            var bytes = FromBase32(encoded);
            var inviteData = System.Text.Encoding.UTF8.GetString(bytes);
            var parts = inviteData.Split('|');
            if (parts.Length < 1 || string.IsNullOrWhiteSpace(parts[0]))
                return false;

            licenseKey = parts[0].Trim();
            if (parts.Length >= 2)
                userIdPrefix = parts[1].Trim();
            if (parts.Length >= 3)
                username = string.Join("|", parts, 2, parts.Length - 2).Trim();

            return !string.IsNullOrWhiteSpace(licenseKey);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Packs bits five at a time, most significant first, padding the last group with zero bits.
    /// One byte (8 bits) gives 2 characters and two bytes (16 bits) give 4, matching the capacity
    /// (8n + 4) / 5.
    /// </summary>
    private static string ToBase32(byte[] data)
    {
        if (data is null || data.Length == 0)
            return string.Empty;

        var sb = new System.Text.StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = data[0];
        int next = 1;
        int bitsLeft = 8;

        while (bitsLeft > 0 || next < data.Length)
        {
            if (bitsLeft < 5)
            {
                if (next < data.Length)
                {
                    buffer <<= 8;
                    buffer |= data[next++] & 0xFF;
                    bitsLeft += 8;
                }
                else
                {
                    int pad = 5 - bitsLeft;
                    buffer <<= pad;
                    bitsLeft += pad;
                }
            }

            int index = 0x1F & (buffer >> (bitsLeft - 5));
            bitsLeft -= 5;
            sb.Append(Base32Alphabet[index]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Reverse of ToBase32: each character adds 5 bits and each full 8 bits emit a byte. Leftover
    /// bits under 8 are padding and are dropped, so 4 characters (20 bits) yield 2 bytes. Lowercase
    /// letters throw here, which is why callers uppercase first.
    /// </summary>
    private static byte[] FromBase32(string base32)
    {
        var bytes = new List<byte>(base32.Length * 5 / 8);
        int buffer = 0;
        int bitsLeft = 0;

        foreach (var c in base32)
        {
            int val = Base32Alphabet.IndexOf(c);
            if (val < 0)
                throw new FormatException("Ungültiges Zeichen im Einladungscode.");

            buffer <<= 5;
            buffer |= val & 0x1F;
            bitsLeft += 5;
            if (bitsLeft >= 8)
            {
                bytes.Add((byte)((buffer >> (bitsLeft - 8)) & 0xFF));
                bitsLeft -= 8;
            }
        }

        return bytes.ToArray();
    }
}
