using System.Security.Cryptography;
using System.Text;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.Infrastructure;

/// <summary>
/// Passwort-Hashes der Benutzeranmeldung. HashPasswordAscii ist der aktuelle Hash (SHA-256 über
/// die ASCII-Bytes, hex); HashPassword ist der ältere Hash mit dem gespeicherten Salt des
/// Benutzers (Base64), so wie ihn die Ersteinrichtung per Argon2 schreibt.
/// </summary>
public static class CryptoHelper
{
    public static string HashPasswordAscii(string password)
    {
        var bytes = SHA256.HashData(Encoding.ASCII.GetBytes(password ?? string.Empty));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static string HashPassword(string password, string salt)
    {
        try
        {
            return new CryptoService().HashPasswordWithArgon2(password, Convert.FromBase64String(salt));
        }
        catch (FormatException)
        {
            // Ein Salt, das kein Base64 ist, passt zu keinem gespeicherten Hash.
            return string.Empty;
        }
    }
}
