/*
 * Contract for salted Argon2 password hashing and protected storage of the database key.
 */
namespace PraxismanagerV2.Core.Interfaces;

public interface ICryptoService
{
    string HashPasswordWithArgon2(string password, byte[] salt);
    void ProtectAndSaveDbKey(string rawKey);
    string RetrieveAndUnprotectDbKey();
}
