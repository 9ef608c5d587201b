using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PraxismanagerV2.Core.Models
{
    public static class HardwareIdHelper
    {
        /// <summary>
        /// Generates a strong, stable 16-character hardware ID for the current Windows machine.
        /// Uses the Windows registry MachineGuid (stable system GUID) hashed with SHA256,
        /// or machine name and user name if the registry value is unavailable.
        /// Falls back to a persistent random ID stored in AppData if hashing fails.
        /// </summary>
        public static string GetMachineId()
        {
            // Registry errors are swallowed below. This outer catch is reached when hashing fails,
            // and then the file-based ID is used.
            try
            {
                string rawId = string.Empty;

                // 1. Primary source: Windows Registry MachineGuid (stable across reboots)
                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    if (key != null)
                    {
                        rawId = key.GetValue("MachineGuid")?.ToString() ?? "";
                    }
                }
                catch
                {
                    // ignore registry access issues
                }

                // 2. Fallback: machine name + username
                if (string.IsNullOrEmpty(rawId))
                {
                    // This fallback includes the user name, so each Windows user gets a different
                    // ID, and renaming the machine or account changes it.
                    rawId = Environment.MachineName + "_" + Environment.UserName;
                }

                return HashTo16Chars(rawId);
            }
            catch
            {
                return GetOrCreateFallbackId();
            }
        }

        private static string HashTo16Chars(string input)
        {
            using var sha256 = SHA256.Create();
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            // Base64 of the 32-byte hash is 44 characters. Stripping '/', '+' and '=' leaves only
            // letters and digits, so the ID is case-sensitive. If fewer than 16 characters
            // remained, Substring would throw and the caller's catch would switch to the
            // file-based ID.
            return Convert.ToBase64String(hash)
                .Replace("/", "")
                .Replace("+", "")
                .Replace("=", "")
                .Substring(0, 16);
        }

        private static string GetOrCreateFallbackId()
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "fallback_machine_id.txt");

                if (File.Exists(file))
                {
                    string existing = File.ReadAllText(file).Trim();
                    // An empty stored value, or one shorter than 10 characters, is replaced with a
                    // new ID.
                    if (!string.IsNullOrEmpty(existing) && existing.Length >= 10)
                    {
                        return existing;
                    }
                }

                // "FB-" plus 13 hex characters gives 16 characters, the same length as the hashed
                // ID.
                string newId = "FB-" + Guid.NewGuid().ToString("N").Substring(0, 13).ToUpper();
                File.WriteAllText(file, newId);
                return newId;
            }
            catch
            {
                // Not persisted, so every call in this state returns a different ID.
                return "TMP-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
            }
        }
    }
}
