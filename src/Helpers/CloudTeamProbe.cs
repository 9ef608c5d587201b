/*
 * Reports whether the database behind a connection string has a users table with at least one row,
 * and treats any connection or query error as false.
 */
using System;
using System.Threading.Tasks;
using Npgsql;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Helpers
{
    /// <summary>
    /// Prueft, ob ein Team-Cloud-Konto zur eingegebenen
    /// Lizenznummer existiert (gleiche DB wie der Cloud-Login).
    /// </summary>
    public static class CloudTeamProbe
    {
        public static async Task<bool> TeamExistsAsync(string connectionString)
        {
            try
            {
                // Both the connect and command timeouts are 8 seconds, on top of the SSL and
                // timezone entries from Harden.
                string cs = CloudConnectionHelper.Harden(connectionString) + ";Timeout=8;Command Timeout=8";
                using var conn = new NpgsqlConnection(cs);
                await conn.OpenAsync();
                using var cmd = conn.CreateCommand();
                // to_regclass returns NULL instead of raising an error for a missing table, and
                // both the quoted "Users" and the lowercase users names are checked.
                cmd.CommandText =
                    "SELECT CASE WHEN to_regclass('public.\"Users\"') IS NOT NULL OR to_regclass('public.users') IS NOT NULL THEN 1 ELSE 0 END";
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 0)
                    return false;
                // Rows are counted in the quoted "Users" table.
                cmd.CommandText = "SELECT COUNT(*) FROM \"Users\"";
                int n = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                return n > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
