/*
 * Rewrites a semicolon-separated connection string, dropping any SslMode, TrustServerCertificate
 * and Timezone entries and appending SslMode=Require and Timezone=Europe/Berlin.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PraxismanagerV2.Helpers
{
    public static class CloudConnectionHelper
    {
        public static string Harden(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                return connectionString ?? string.Empty;

            var parts = new List<string>();
            foreach (string part in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                // Entferne vorhandene SslMode-, TrustServerCertificate- und Timezone-Einträge (case-insensitive)
                var kv = p.Split('=', StringSplitOptions.None);
                // Spaces are removed and the key lowercased, so "SSL Mode" matches "sslmode".
                string key = kv[0].Trim().Replace(" ", "").ToLowerInvariant();
                if (key == "sslmode" || key == "trustservercertificate" || key == "timezone") continue;
                parts.Add(p);
            }
            // "Host=h;sslmode=disable" becomes "Host=h;SslMode=Require;Timezone=Europe/Berlin".
            parts.Add("SslMode=Require");
            parts.Add("Timezone=Europe/Berlin");
            return string.Join(";", parts);
        }
    }
}
