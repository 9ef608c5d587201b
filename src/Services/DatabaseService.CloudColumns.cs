/*
 * Adds missing columns to existing PostgreSQL tables so that they match the EF Core model of the
 * given context. For each entity type mapped to a table, it checks information_schema for the
 * table in the public schema. For each property whose column is not found there, it works out a
 * column type and a DEFAULT/NOT NULL clause. It then runs ALTER TABLE ADD COLUMN IF NOT EXISTS
 * with quoted identifiers. AddParameter and QuoteIdentifier build the lookup parameters and the
 * DDL names, and all commands share the context's connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Npgsql;
using SQLite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;

namespace PraxismanagerV2.Services
{
    public partial class DatabaseService : IDatabaseService
    {
        private static async Task EnsureCloudColumnsAsync(PraxisDbContext cloudContext)
        {
            // The connection belongs to the context and is opened only if it isn't open already;
            // this method does not close it, so it stays open afterwards.
            DbConnection connection = cloudContext.Database.GetDbConnection();
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync();
            }

            foreach (IEntityType entityType in cloudContext.Model.GetEntityTypes())
            {
                string tableName = entityType.GetTableName();
                // Entity types the model maps to no table yield no table name and are skipped.
                if (string.IsNullOrEmpty(tableName))
                {
                    continue;
                }

                using (DbCommand tableCommand = connection.CreateCommand())
                {
                    tableCommand.CommandText = "SELECT EXISTS (SELECT FROM information_schema.tables WHERE table_name = @table AND table_schema = 'public');";
                    // information_schema is compared against the table name as mapped, in the
                    // public schema only.
                    AddParameter(tableCommand, "@table", tableName);
                    // A null scalar counts as false, so the entity's properties are skipped when
                    // the table isn't found.
                    if (!(bool)(await tableCommand.ExecuteScalarAsync() ?? false))
                    {
                        continue;
                    }

                    foreach (IProperty property in entityType.GetProperties())
                    {
                        // Asks for the column name this property has in this specific table (no
                        // schema given); when the model gives none, the CLR property name is used
                        // instead.
                        string columnName = property.GetColumnName(StoreObjectIdentifier.Table(tableName, null));
                        if (string.IsNullOrEmpty(columnName))
                        {
                            columnName = property.Name;
                        }

                        using (DbCommand columnCommand = connection.CreateCommand())
                        {
                            columnCommand.CommandText = "SELECT EXISTS (SELECT FROM information_schema.columns WHERE table_name = @table AND column_name = @column AND table_schema = 'public');";
                            // Unlike the table check above, both names are compared here in lower
                            // case.
                            AddParameter(columnCommand, "@table", tableName.ToLower());
                            AddParameter(columnCommand, "@column", columnName.ToLower());
                            if ((bool)(await columnCommand.ExecuteScalarAsync() ?? false))
                            {
                                continue;
                            }

                            // A store type configured in the model is used verbatim; otherwise the
                            // CLR type picks one, e.g. int? gives "integer", and string, decimal
                            // or Guid fall through to "text".
                            string columnType = property.GetColumnType();
                            if (string.IsNullOrEmpty(columnType))
                            {
                                Type clrType = property.ClrType;
                                if (clrType == typeof(int) || clrType == typeof(int?))
                                {
                                    columnType = "integer";
                                }
                                else if (clrType == typeof(long) || clrType == typeof(long?))
                                {
                                    columnType = "bigint";
                                }
                                else if (clrType == typeof(double) || clrType == typeof(double?))
                                {
                                    columnType = "double precision";
                                }
                                else if (clrType == typeof(bool) || clrType == typeof(bool?))
                                {
                                    columnType = "boolean";
                                }
                                else if (clrType == typeof(DateTime) || clrType == typeof(DateTime?))
                                {
                                    columnType = "timestamp without time zone";
                                }
                                else
                                {
                                    columnType = "text";
                                }
                            }

                            // Unwrapping Nullable lets int and int? take the same branch below,
                            // while nullability comes from property.IsNullable instead.
                            Type baseType = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
                            string defaultClause = string.Empty;
                            if (baseType == typeof(string))
                            {
                                // String columns get DEFAULT '', so existing rows are filled with '';
                                // only non-nullable properties also get NOT NULL.
                                defaultClause = property.IsNullable ? " DEFAULT ''" : " NOT NULL DEFAULT ''";
                            }
                            else if (baseType == typeof(bool))
                            {
                                defaultClause = property.IsNullable ? " DEFAULT false" : " NOT NULL DEFAULT false";
                            }
                            else if (baseType == typeof(DateTime))
                            {
                                // A nullable DateTime gets no clause at all; a non-nullable one
                                // fills existing rows with the current timestamp.
                                defaultClause = property.IsNullable ? "" : " NOT NULL DEFAULT CURRENT_TIMESTAMP";
                            }
                            else if (baseType.IsPrimitive || baseType == typeof(decimal))
                            {
                                // IsPrimitive covers types such as int, long and double, so a
                                // non-nullable long with no configured type becomes "bigint NOT
                                // NULL DEFAULT 0". Types that match no branch, such as Guid, get
                                // an empty clause and the column is added as nullable.
                                defaultClause = property.IsNullable ? " DEFAULT 0" : " NOT NULL DEFAULT 0";
                            }

                            using (DbCommand alterCommand = connection.CreateCommand())
                            {
                                // IF NOT EXISTS makes the statement a no-op if the column exists
                                // under a name the lower-case check missed. Quoting keeps the
                                // mapped name's case.
                                alterCommand.CommandText = $"ALTER TABLE {QuoteIdentifier(tableName)} ADD COLUMN IF NOT EXISTS {QuoteIdentifier(columnName)} {columnType}{defaultClause};";
                                try
                                {
                                    // Any error from one ALTER is swallowed, and the loop goes on
                                    // with the next property.
                                    await alterCommand.ExecuteNonQueryAsync();
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// CreateParameter gives a parameter of the command's own provider type, so this works for
        /// any DbCommand.
        /// </summary>
        private static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        private static string QuoteIdentifier(string identifier)
        {
            // Wraps the name in double quotes and doubles embedded quotes, e.g. my"col becomes
            // "my""col".
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }
    }
}
