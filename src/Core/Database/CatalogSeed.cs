using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace PraxismanagerV2.Core.Models;

/// <summary>
/// Builds a catalogue database (gebueh.db, icd10.db) from the SQL script of the same name that
/// ships beside the program, for installations without the catalogue file.
/// </summary>
public static class CatalogSeed
{
    /// <summary>
    /// Runs the script into a new file at dbPath. Nothing happens when the script is missing; a
    /// failed run leaves no file behind.
    /// </summary>
    public static bool CreateFromScript(string dbPath, string scriptFileName)
    {
        string scriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, scriptFileName);
        if (!File.Exists(scriptPath)) return false;

        string tempPath = dbPath + ".tmp";
        if (File.Exists(tempPath)) File.Delete(tempPath);
        using (var conn = new SqliteConnection($"Data Source={tempPath};Pooling=False"))
        {
            conn.Open();
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = File.ReadAllText(scriptPath);
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
        File.Move(tempPath, dbPath, true);
        return true;
    }
}
