/*
 * Brings an existing database up to the Entity Framework Core model without migrations, with one
 * routine for PostgreSQL and one for SQLite. Each routine first runs the model's generated create
 * script with IF NOT EXISTS inserted, so tables and indexes already present are left alone. It
 * then compares each mapped entity's columns with the live catalog and adds missing columns, with
 * a type and default derived from the property. The PostgreSQL path also relaxes NOT NULL on
 * columns the model no longer maps and back-fills two named string columns. Exceptions are caught
 * and discarded at each step, so neither routine reports errors to its caller.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Data.Sqlite;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    public partial class DatabaseService : IDatabaseService
    {
        /// <summary>
        /// Does nothing when there is no context. The create script runs before the
        /// information_schema snapshot is read, so a table created here shows up in the snapshot
        /// with all its columns and needs no ALTER statements.
        /// </summary>
        private async Task EnsurePostgresSchemaAsync(DbConnection connection)
        {
            if (_context == null) return;
            try
            {
                // Collect any missing tables/indexes from the create script and execute them
                var createScript = string.Empty;
                try
                {
                    // If script generation throws, createScript stays empty and the method goes
                    // straight to column patching.
                    createScript = _context.Database.GenerateCreateScript();
                }
                catch { }

                if (!string.IsNullOrWhiteSpace(createScript))
                {
                    // Splits only on a semicolon at a line end, so a script such as CREATE TABLE
                    // "A" (...);\nCREATE INDEX "IX_A_B" ON "A" ("B"); yields two statements. Each
                    // runs separately, so one failure does not stop the others. The replacements
                    // below match only a keyword followed directly by a quote.
                    var statements = createScript.Split(new[] { ";\r\n", ";\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var stmt in statements)
                    {
                        var s = stmt.Trim();
                        if (s.Length == 0) continue;
                        // only handle CREATE statements
                        if (!s.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase)) continue;

                        // Make CREATE statements idempotent by inserting IF NOT EXISTS where present
                        s = s.Replace("CREATE TABLE \"", "CREATE TABLE IF NOT EXISTS \"")
                             .Replace("CREATE UNIQUE INDEX \"", "CREATE UNIQUE INDEX IF NOT EXISTS \"")
                             .Replace("CREATE INDEX \"", "CREATE INDEX IF NOT EXISTS \"");

                        try
                        {
                            using var cmd = connection.CreateCommand();
                            cmd.CommandText = s;
                            await cmd.ExecuteNonQueryAsync();
                        }
                        catch { }
                    }
                }

                // Additive idempotent column patch mechanism for PostgreSQL
                var tableColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // tableColumns holds "table|column" keys for quick existence checks.
                // notNullColumns groups each table's columns with their current nullability and is
                // used at the end to find unmapped NOT NULL columns.
                var notNullColumns = new Dictionary<string, List<(string columnName, bool notNull)>>(StringComparer.OrdinalIgnoreCase);

                using (var cmd = connection.CreateCommand())
                {
                    // current_schema() limits the snapshot to the first schema on the search path.
                    // Tables in other schemas are not seen, and their entities are skipped by the
                    // existence check below.
                    cmd.CommandText = "SELECT table_name, column_name, is_nullable FROM information_schema.columns WHERE table_schema = current_schema();";
                    using var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        var tableName = reader.GetString(0);
                        var columnName = reader.GetString(1);
                        // is_nullable holds the text YES or NO. A null value is treated as
                        // nullable.
                        bool notNull = !reader.IsDBNull(2) && string.Equals(reader.GetString(2), "NO", StringComparison.OrdinalIgnoreCase);
                        
                        string tableColumnKey = $"{tableName}|{columnName}";
                        tableColumns.Add(tableColumnKey);

                        if (!notNullColumns.ContainsKey(tableName))
                        {
                            notNullColumns[tableName] = new List<(string columnName, bool notNull)>();
                        }
                        notNullColumns[tableName].Add((columnName, notNull));
                    }
                }

                var model = _context.Model;
                foreach (var entityType in model.GetEntityTypes())
                {
                    var table = entityType.GetTableName();
                    if (string.IsNullOrEmpty(table)) continue;

                    var storeObject = StoreObjectIdentifier.Table(table, entityType.GetSchema());
                    // The table name is compared case-insensitively with the key prefix. A table
                    // the create script failed to make is skipped entirely and gets no
                    // column-by-column additions.
                    if (!tableColumns.Any(k => k.StartsWith(table + "|", StringComparison.OrdinalIgnoreCase))) continue; // Table must exist first

                    // Collects the mapped column names of this entity. The NOT NULL relaxation at
                    // the end compares against these names.
                    var modelProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    foreach (var property in entityType.GetProperties())
                    {
                        var columnName = property.GetColumnName(storeObject);
                        if (string.IsNullOrEmpty(columnName)) continue;

                        modelProperties.Add(columnName);

                        if (!tableColumns.Contains($"{table}|{columnName}"))
                        {
                            var colType = property.GetColumnType();
                            // Unwraps Nullable<T>, so int? and int get the same fallback type and
                            // default.
                            var clrType = property.ClrType.IsGenericType && property.ClrType.GetGenericTypeDefinition() == typeof(Nullable<>)
                                ? property.ClrType.GetGenericArguments()[0]
                                : property.ClrType;

                            // Used only when the model gives no store type. For example, decimal?
                            // becomes numeric. Strings, Guids, enums and any other unlisted type
                            // become text.
                            if (string.IsNullOrWhiteSpace(colType))
                            {
                                if (clrType == typeof(int)) colType = "integer";
                                else if (clrType == typeof(long)) colType = "bigint";
                                else if (clrType == typeof(decimal)) colType = "numeric";
                                else if (clrType == typeof(double) || clrType == typeof(float)) colType = "double precision";
                                else if (clrType == typeof(bool)) colType = "boolean";
                                else if (clrType == typeof(DateTime)) colType = "timestamp without time zone";
                                else if (clrType == typeof(byte[])) colType = "bytea";
                                else colType = "text";
                            }

                            // The default is chosen from the CLR type. A string gets '' even when
                            // nullable, and double gets 0 because it is primitive. A non-nullable
                            // enum or other struct gets the type mapping's SQL literal for its CLR
                            // default. Nullable structs that are not primitive get no default.
                            var isNullable = property.IsNullable;
                            string defaultValue;
                            // Non-nullable enums, Guid and other value types default to their CLR
                            // default as a store literal. Remaining types fall to the empty default,
                            // so they are added with no default and no NOT NULL.
                            if (clrType == typeof(string)) defaultValue = "''";
                            else if (clrType == typeof(bool)) defaultValue = "false";
                            else if (clrType == typeof(DateTime)) defaultValue = "CURRENT_TIMESTAMP"; // postgres uses CURRENT_TIMESTAMP
                            else if (clrType.IsPrimitive || clrType == typeof(decimal)) defaultValue = "0";
                            else if (!isNullable && clrType.IsValueType) defaultValue = property.GetRelationalTypeMapping().GenerateSqlLiteral(Activator.CreateInstance(clrType));
                            else defaultValue = string.Empty;

                            // For a non-nullable int property Count this builds ALTER TABLE "X"
                            // ADD COLUMN IF NOT EXISTS "Count" integer NOT NULL DEFAULT 0. IF NOT
                            // EXISTS covers a column that was added after the snapshot was read.
                            var columnDef = $"ALTER TABLE \"{table}\" ADD COLUMN IF NOT EXISTS \"{columnName}\" {colType}";
                            if (!string.IsNullOrEmpty(defaultValue))
                            {
                                // A nullable column gets only a DEFAULT. Columns whose property is
                                // not nullable get NOT NULL DEFAULT, which fills existing rows.
                                // A type without a default is added nullable, because NOT
                                // NULL with no default fails on a table that has rows.
                                columnDef += isNullable ? $" DEFAULT {defaultValue}" : $" NOT NULL DEFAULT {defaultValue}";
                            }

                            try
                            {
                                using (var cmd = connection.CreateCommand())
                                {
                                    cmd.CommandText = columnDef + ";";
                                    await cmd.ExecuteNonQueryAsync();
                                }
                            }
                            catch (Exception) { }
                        }
                        else if ((property.ClrType.IsGenericType && property.ClrType.GetGenericTypeDefinition() == typeof(Nullable<>)
                                ? property.ClrType.GetGenericArguments()[0]
                                : property.ClrType) == typeof(string)
                            && ((string.Equals(table, "PatientNotes", StringComparison.OrdinalIgnoreCase) && string.Equals(columnName, "ColorTag", StringComparison.OrdinalIgnoreCase))
                                || (string.Equals(table, "Appointments", StringComparison.OrdinalIgnoreCase) && string.Equals(columnName, "RoomId", StringComparison.OrdinalIgnoreCase))))
                        {
                            // Existing string columns: replace NULLs with '' and default to ''
                            try {
                                // Only reached for PatientNotes.ColorTag and Appointments.RoomId
                                // when the column already exists and maps to a string. The UPDATE
                                // runs first because SET DEFAULT affects only future inserts, not
                                // existing NULL rows.
                                using var cmd = connection.CreateCommand();
                                cmd.CommandText = $"UPDATE \"{table}\" SET \"{columnName}\" = '' WHERE \"{columnName}\" IS NULL; ALTER TABLE \"{table}\" ALTER COLUMN \"{columnName}\" SET DEFAULT '';";
                                await cmd.ExecuteNonQueryAsync();
                            } catch { }
                        }
                    }

                    // Entity Framework never writes database columns that the model does not map.
                    // If such a column is NOT NULL without a default, every insert from the model
                    // is rejected, so dropping NOT NULL lets those inserts succeed.
                    if (notNullColumns.TryGetValue(table, out var existingCols))
                    {
                        foreach (var (colName, isCurrentlyNotNull) in existingCols)
                        {
                            if (!isCurrentlyNotNull) continue;
                            if (modelProperties.Contains(colName)) continue;
                            // Id is left untouched even when it is unmapped, so a key column keeps
                            // its NOT NULL.
                            if (string.Equals(colName, "Id", StringComparison.OrdinalIgnoreCase)) continue;

                            try
                            {
                                using var cmd = connection.CreateCommand();
                                cmd.CommandText = $"ALTER TABLE \"{table}\" ALTER COLUMN \"{colName}\" DROP NOT NULL;";
                                await cmd.ExecuteNonQueryAsync();
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// SQLite counterpart of the PostgreSQL routine. It is static and takes the context
        /// explicitly. The whole idempotent script runs as one command, and any error surfaces as a
        /// single exception caught below, after which column patching still runs.
        /// </summary>
        private static async Task EnsureSqliteSchemaAsync(PraxisDbContext ctx, SqliteConnection conn)
        {
            // Collect any missing tables/indexes into a single script and execute it
            try
            {
                // The plain CREATE INDEX replacement does not touch CREATE UNIQUE INDEX, because
                // UNIQUE sits between the words. Each index therefore gets IF NOT EXISTS only
                // once.
                var createScript = ctx.Database.GenerateCreateScript();
                // Make CREATE statements idempotent by inserting IF NOT EXISTS where present
                var idempotentScript = createScript
                    .Replace("CREATE TABLE", "CREATE TABLE IF NOT EXISTS")
                    .Replace("CREATE INDEX", "CREATE INDEX IF NOT EXISTS")
                    .Replace("CREATE UNIQUE INDEX", "CREATE UNIQUE INDEX IF NOT EXISTS");

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = idempotentScript;
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            catch (Exception) { }

            try
            {
                var model = ctx.Model;
                foreach (var entityType in model.GetEntityTypes())
                {
                    var tableName = entityType.GetTableName();
                    if (string.IsNullOrEmpty(tableName)) continue;

                    var tableColumns = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"PRAGMA table_info('{tableName}');";
                        using var reader = await cmd.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                            tableColumns.Add(reader.GetString(1));
                        }
                    }

                    var props = entityType.GetProperties();
                    foreach (var property in props)
                    {
                        // The schema is null because SQLite has no schemas in the sense the model
                        // uses.
                        var colName = property.GetColumnName(StoreObjectIdentifier.Table(tableName, null));
                        if (string.IsNullOrEmpty(colName) || tableColumns.Contains(colName)) continue;

                        var colType = property.GetColumnType();
                        if (string.IsNullOrEmpty(colType))
                        {
                            // The fallback follows SQLite storage classes. DateTime and bool map
                            // to INTEGER, decimal to REAL, and everything else, including strings
                            // and Guids, to TEXT.
                            var clrType = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
                            if (clrType == typeof(int) || clrType == typeof(long) || clrType == typeof(short)
                                || clrType == typeof(byte) || clrType == typeof(bool) || clrType == typeof(System.DateTime))
                                colType = "INTEGER";
                            else if (clrType == typeof(double) || clrType == typeof(float) || clrType == typeof(decimal))
                                colType = "REAL";
                            else
                                colType = "TEXT";
                        }

                        // Build safe default
                        var upper = colType.ToUpper();
                        // The default is picked from the type text. "TEXT" or "VARCHAR(50)" get
                        // DEFAULT '', while "INTEGER", "REAL", "NUMERIC" or "BOOLEAN" get DEFAULT
                        // 0. Anything else, such as "BLOB", gets none. Columns are never added as
                        // NOT NULL, so existing rows simply take the default or NULL.
                        var defaultClause = upper.Contains("TEXT") || upper.Contains("VARCHAR")
                            ? " DEFAULT ''"
                            : (upper.Contains("INTEGER") || upper.Contains("REAL") || upper.Contains("NUMERIC") || upper.Contains("BOOLEAN")
                                ? " DEFAULT 0"
                                : "");

                        try
                        {
                            using var cmd = conn.CreateCommand();
                            // SQLite's ADD COLUMN has no IF NOT EXISTS, so the table_info check
                            // above is what prevents duplicate additions. A failing column is
                            // skipped on its own.
                            cmd.CommandText = $"ALTER TABLE \"{tableName}\" ADD COLUMN \"{colName}\" {colType}{defaultClause};";
                            await cmd.ExecuteNonQueryAsync();
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
