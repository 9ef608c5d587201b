/*
 * Encrypts files with AES under a key derived from a password, and decrypts them either to a
 * temporary file or into memory. An encrypted file is a random 16-byte IV followed by the
 * ciphertext, so both decrypt methods read the IV back first. Decrypted temp files land in a
 * per-user local folder, and CleanupTempFiles deletes them. A separate helper picks a writable
 * temp path for invoice PDFs.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace PraxismanagerV2.Helpers;

public static class FileSecurityHelper
{
    /// <summary>
    /// SHA-256 over the UTF-8 password plus a fixed suffix yields the 32 bytes of an AES-256 key;
    /// the same password always gives the same key.
    /// </summary>
    private static byte[] GetKey(string dbPassword)
    {
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(Encoding.UTF8.GetBytes(dbPassword + "<KEY_DERIVATION_SALT>"));
    }

    /// <summary>
    /// Uses the Aes defaults, CBC with PKCS7 padding. The output file is created or overwritten,
    /// with the IV written in plain form before the ciphertext.
    /// </summary>
    public static async Task EncryptFileAsync(string inputFile, string outputFile, string dbPassword)
    {
        byte[] key = GetKey(dbPassword);
        byte[] iv = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(iv); }

        using (var fsOut = new FileStream(outputFile, FileMode.Create))
        {
            await fsOut.WriteAsync(iv, 0, iv.Length);
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                // Disposing the CryptoStream writes the final padded block into fsOut, which the
                // nesting keeps open until then.
                using (var cryptoStream = new CryptoStream(fsOut, aes.CreateEncryptor(), CryptoStreamMode.Write))
                using (var fsIn = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
                {
                    await fsIn.CopyToAsync(cryptoStream);
                }
            }
        }
    }

    private static string TempViewFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PraxismanagerV2",
        "TempView");

    /// <summary>
    /// Per-file and per-folder errors are ignored, so files still in use stay behind. The second
    /// pass also clears files in the system temp folder with the prefix DecryptToTempFileAsync
    /// uses.
    /// </summary>
    public static void CleanupTempFiles()
    {
        try
        {
            if (Directory.Exists(TempViewFolder))
            {
                foreach (var file in Directory.GetFiles(TempViewFolder))
                {
                    try { File.Delete(file); } catch { }
                }
            }
        }
        catch { }

        try
        {
            foreach (var file in Directory.GetFiles(Path.GetTempPath(), "SolreTo_Doc_*"))
            {
                try { File.Delete(file); } catch { }
            }
        }
        catch { }
    }

    public static async Task<string> DecryptToTempFileAsync(string encryptedFile, string dbPassword, string originalExtension)
    {
        byte[] key = GetKey(dbPassword);
        Directory.CreateDirectory(TempViewFolder);
        // The extension is appended as given, so it needs its leading dot, e.g. ".pdf". The file
        // stays until deleted by the caller or by CleanupTempFiles.
        string tempFile = Path.Combine(TempViewFolder, $"SolreTo_Doc_{Guid.NewGuid():N}{originalExtension}");

        using (var fsIn = new FileStream(encryptedFile, FileMode.Open, FileAccess.Read))
        {
            byte[] iv = new byte[16];
            await fsIn.ReadAsync(iv, 0, iv.Length);

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                using (var cryptoStream = new CryptoStream(fsIn, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var fsOut = new FileStream(tempFile, FileMode.Create))
                {
                    await cryptoStream.CopyToAsync(fsOut);
                    return tempFile;
                }
            }
        }
    }

    /// <summary>
    /// The IV is read in a loop until 16 bytes arrive or the stream ends, and the whole plaintext
    /// is held in memory. FileShare.Read lets other readers open the file meanwhile.
    /// </summary>
    public static async Task<byte[]> DecryptToBytesAsync(string encryptedFile, string dbPassword)
    {
        byte[] key = GetKey(dbPassword);
        using (var fsIn = new FileStream(encryptedFile, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            byte[] iv = new byte[16];
            int read = 0;
            while (read < iv.Length)
            {
                int r = await fsIn.ReadAsync(iv, read, iv.Length - read);
                if (r <= 0) break;
                read += r;
            }

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                using (var cryptoStream = new CryptoStream(fsIn, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var msOut = new MemoryStream())
                {
                    await cryptoStream.CopyToAsync(msOut);
                    return msOut.ToArray();
                }
            }
        }
    }

    /// <summary>
    /// Invalid file name characters become '_' and a blank number becomes "Entwurf", so "R/17"
    /// gives "Rechnung_R_17.pdf". That path is returned if absent or not locked. Otherwise suffixes
    /// _2 to _50 are tried the same way, and a GUID name is the last resort.
    /// </summary>
    public static string GetTempFilePathForInvoice(string rechnungsNummer)
    {
        string safe = string.IsNullOrWhiteSpace(rechnungsNummer) ? "Entwurf" : rechnungsNummer.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            safe = safe.Replace(c, '_');
        string basePath = Path.Combine(Path.GetTempPath(), "Rechnung_" + safe + ".pdf");

        if (!File.Exists(basePath))
            return basePath;

        try
        {
            // FileShare.None succeeds only when no other handle is open on the file, and the
            // handle is closed at once. Exceptions other than IOException propagate to the caller.
            using (File.Open(basePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            return basePath;
        }
        catch (IOException)
        {
            for (int i = 2; i <= 50; i++)
            {
                string candidate = Path.Combine(Path.GetTempPath(), $"Rechnung_{safe}_{i}.pdf");
                if (!File.Exists(candidate))
                    return candidate;
                try
                {
                    using (File.Open(candidate, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                    return candidate;
                }
                catch (IOException) { }
            }
            return Path.Combine(Path.GetTempPath(), $"Rechnung_{safe}_{Guid.NewGuid():N}.pdf");
        }
    }
}
