/*
 * Defines the Entity Framework Core context for the practice data. It runs against PostgreSQL when
 * built from a connection string, or against SQLite when given a connection object. The
 * constructor sets a flag that OnConfiguring reads to pick the provider. OnModelCreating then
 * checks the active provider name and attaches value converters to every mapped property by CLR
 * type: on SQLite, date-times become ticks, decimals become doubles and booleans become 0/1; on
 * PostgreSQL, date-times are normalised to local time. SeedMasterUserIfNeededAsync creates the
 * users table by raw SQL if it is absent and inserts one master account only when the table is
 * empty.
 */
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

#pragma warning disable CS0414, CS0168

namespace PraxismanagerV2.Services;

// Table Entities
[System.ComponentModel.DataAnnotations.Schema.Table("InternalSettingsBackup")]
public class InternalSettingsBackup {
    [System.ComponentModel.DataAnnotations.Key]
    public int Id { get; set; }
    /// <summary>
    /// Starts empty so a new row never carries a null payload; the string converter in
    /// OnModelCreating also turns a null read into an empty string on both providers.
    /// </summary>
    public string JsonContent { get; set; } = string.Empty;
}

public partial class DatabaseService : IDatabaseService
{
}

/// <summary>
/// Context for all practice tables. Which database it talks to is fixed by the constructor used,
/// and the model it builds differs per provider because converters are chosen from the provider
/// name at model-creation time.
/// </summary>
public class PraxisDbContext : DbContext
{
    /// <summary>
    /// Set only by the constructors: true for the connection-string constructor, false for the
    /// connection constructor. OnConfiguring reads it to choose UseNpgsql or UseSqlite.
    /// </summary>
    private readonly bool _useCloud;
    private readonly string _cloudConnStr;
    /// <summary>
    /// Stays null in cloud mode, which is why the null-forgiving operator appears only on the
    /// SQLite branch of OnConfiguring.
    /// </summary>
    private readonly System.Data.Common.DbConnection? _localConnection;

    public DbSet<PatientEntity> Patients { get; set; } = null!;
    public DbSet<PatientNoteEntity> PatientNotes { get; set; } = null!;
    public DbSet<PatientMedicationEntity> PatientMedications { get; set; } = null!;
    public DbSet<InvoiceEntity> Invoices { get; set; } = null!;
    public DbSet<InvoiceItemEntity> InvoiceItems { get; set; } = null!;
    public DbSet<CashbookEntryEntity> CashbookEntries { get; set; } = null!;
    public DbSet<CommissionEntity> Commissions { get; set; } = null!;
    public DbSet<AuditLogEntry> AuditLogs { get; set; } = null!;
    public DbSet<AppointmentEntity> Appointments { get; set; } = null!;
    public DbSet<AppointmentParticipantEntity> AppointmentParticipants { get; set; } = null!;
    public DbSet<AppointmentActivityEntity> AppointmentActivities { get; set; } = null!;
    public DbSet<TodoEntity> Todos { get; set; } = null!;
    public DbSet<RecurringExpenseEntity> RecurringExpenses { get; set; } = null!;
    public DbSet<InternalSettingsBackup> InternalSettingsBackup { get; set; } = null!;
    public DbSet<UserEntity> Users { get; set; } = null!;
    public DbSet<ChatMessageEntity> ChatMessages { get; set; } = null!;
    public DbSet<CloudDocumentEntity> CloudDocuments { get; set; } = null!;
    public DbSet<NumberSequenceEntity> NumberSequences { get; set; } = null!;
    public DbSet<PortalEventEntity> PortalEvents { get; set; } = null!;
    public DbSet<PatientRecordRevisionEntity> PatientRecordRevisions { get; set; } = null!;

    public PraxisDbContext(string cloudConnStr)
    {
        _useCloud = true;
        _cloudConnStr = cloudConnStr;
    }

    /// <summary>
    /// The given connection is passed to UseSqlite as is; nothing in this class opens or closes it.
    /// </summary>
    public PraxisDbContext(System.Data.Common.DbConnection localConnection)
    {
        _useCloud = false;
        _localConnection = localConnection;
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (_useCloud)
        {
            optionsBuilder.UseNpgsql(_cloudConnStr);
        }
        else
        {
            optionsBuilder.UseSqlite(_localConnection!);
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Create indices for quick query
        modelBuilder.Entity<PatientNoteEntity>().HasIndex(p => p.PatientId);
        // These are non-unique lookup indices on foreign keys and on columns used for searching or
        // ordering (category, invoice number, start time, creation time, audit sequence); only
        // Username below is unique.
        modelBuilder.Entity<PatientNoteEntity>().HasIndex(p => p.Kategorie);
        modelBuilder.Entity<PatientMedicationEntity>().HasIndex(p => p.PatientId);
        modelBuilder.Entity<InvoiceEntity>().HasIndex(i => i.PatientId);
        modelBuilder.Entity<InvoiceEntity>().HasIndex(i => i.RechnungsNummer);
        modelBuilder.Entity<InvoiceItemEntity>().HasIndex(i => i.InvoiceId);
        modelBuilder.Entity<AppointmentEntity>().HasIndex(a => a.PatientId);
        modelBuilder.Entity<AppointmentEntity>().HasIndex(a => a.StartTime);
        modelBuilder.Entity<AppointmentParticipantEntity>().HasIndex(p => p.AppointmentId);
        modelBuilder.Entity<PortalEventEntity>().HasIndex(p => p.CreatedAt);
        modelBuilder.Entity<PatientRecordRevisionEntity>().HasIndex(r => r.PatientId);
        modelBuilder.Entity<AuditLogEntry>().HasIndex(l => l.SequenceNumber);
        modelBuilder.Entity<UserEntity>(entity =>
        {
            // Unique, so a second user with the same name fails on save. The raw users table in
            // SeedMasterUserIfNeededAsync declares the same UNIQUE constraint.
            entity.HasIndex(e => e.Username).IsUnique();
        });

        // Optional properties should stay nullable in both providers.
        modelBuilder.Entity<PatientNoteEntity>().Property(e => e.ColorTag).IsRequired(false);
        modelBuilder.Entity<AppointmentEntity>().Property(e => e.RoomId).IsRequired(false);

        // Applied to every string property on both providers. On write, null becomes "" and every
        // NUL character is removed, so "a\0b" is stored as "ab". On read, a null column value
        // becomes "".
        var nullStringRemovalConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<string, string>(
            v => (v ?? string.Empty).Replace("\0", string.Empty),
            v => v ?? string.Empty);

        // The provider name is already known here because OnConfiguring runs before the model is
        // built. Any provider other than SQLite takes the PostgreSQL-style branch.
        if (Database.ProviderName == "Microsoft.EntityFrameworkCore.Sqlite")
        {
            // Stores DateTime as a 64-bit tick count. DateTime.MinValue is stored as 0, and each
            // second adds 10,000,000. The Kind is not stored, so values read back have Kind
            // Unspecified.
            var dateTimeToTicksConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime, long>(
                v => v.Ticks,
                v => new DateTime(v));

            var nullableDateTimeToTicksConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime?, long?>(
                v => v.HasValue ? (long?)v.Value.Ticks : null,
                v => v.HasValue ? (DateTime?)new DateTime(v.Value) : null);

            // Decimals pass through double, which holds about 15 to 17 significant digits. A value
            // like 12.50m round-trips as 12.5.
            var decimalToDoubleConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<decimal, double>(
                v => (double)v,
                v => (decimal)v);

            // Writes true as 1 and false as 0. On read, only exactly 1 gives true; 0, 2 or -1 all
            // read as false.
            var boolToLongConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<bool, long>(
                v => v ? 1L : 0L,
                v => v == 1L);

            // Walks every entity type and property already registered in the model. Each property
            // gets at most one converter because the branches are exclusive, and other CLR types
            // such as int get none.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                foreach (var property in entityType.GetProperties())
                {
                    if (property.ClrType == typeof(DateTime))
                    {
                        property.SetValueConverter(dateTimeToTicksConverter);
                    }
                    else if (property.ClrType == typeof(DateTime?))
                    {
                        property.SetValueConverter(nullableDateTimeToTicksConverter);
                    }
                    else if (property.ClrType == typeof(decimal))
                    {
                        property.SetValueConverter(decimalToDoubleConverter);
                    }
                    else if (property.ClrType == typeof(string))
                    {
                        property.SetValueConverter(nullStringRemovalConverter);
                    }
                    else if (property.ClrType == typeof(bool))
                    {
                        property.SetValueConverter(boolToLongConverter);
                    }
                }
            }
        }
        else
        {
            // Shifts UTC values to local time and stores them as Unspecified, to suit a
            // timestamp-without-time-zone column. For example, 10:00 UTC with a +01:00 local
            // offset is stored as 11:00. Values already Local or Unspecified are stored unshifted.
            // Read values come back marked Local.
            var dateTimeToLocalKindConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime, DateTime>(
                v => DateTime.SpecifyKind(v.Kind == DateTimeKind.Utc ? v.ToLocalTime() : v, DateTimeKind.Unspecified),
                v => DateTime.SpecifyKind(v.Kind == DateTimeKind.Utc ? v.ToLocalTime() : v, DateTimeKind.Local));
            var nullableDateTimeToLocalKindConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime?, DateTime?>(
                v => v.HasValue
                    ? DateTime.SpecifyKind(v.Value.Kind == DateTimeKind.Utc ? v.Value.ToLocalTime() : v.Value, DateTimeKind.Unspecified)
                    : null,
                v => v.HasValue
                    ? DateTime.SpecifyKind(v.Value.Kind == DateTimeKind.Utc ? v.Value.ToLocalTime() : v.Value, DateTimeKind.Local)
                    : null);

            // Unlike the SQLite branch, decimals and booleans get no converter here and keep the
            // provider's default mapping.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                foreach (var property in entityType.GetProperties())
                {
                    if (property.ClrType == typeof(DateTime))
                    {
                        property.SetValueConverter(dateTimeToLocalKindConverter);
                    }
                    else if (property.ClrType == typeof(DateTime?))
                    {
                        property.SetValueConverter(nullableDateTimeToLocalKindConverter);
                    }
                    else if (property.ClrType == typeof(string))
                    {
                        property.SetValueConverter(nullStringRemovalConverter);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Safe to call on every start: the table is created only if missing, and a user is added only
    /// when none exist. The hash and salt are stored exactly as passed in.
    /// </summary>
    public async Task SeedMasterUserIfNeededAsync(string currentMasterHash, string currentMasterSalt)
    {
        try
        {
            // 1. Ensure users table exists either in SQLite or PostgreSQL
            if (Database.ProviderName == "Microsoft.EntityFrameworkCore.Sqlite")
            {
                // The SQLite column types match the converters above: created_at and last_login
                // are INTEGER ticks, and the flags are INTEGER 0/1.
                await Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS users (
                            id TEXT PRIMARY KEY,
                            username TEXT NOT NULL UNIQUE,
                            password_hash TEXT NOT NULL,
                            password_salt TEXT NOT NULL,
                            role TEXT,
                            color_hex TEXT,
                            is_two_factor_enabled INTEGER NOT NULL DEFAULT 0,
                            two_factor_secret TEXT,
                            is_active INTEGER NOT NULL DEFAULT 1,
                            created_at INTEGER NOT NULL,
                            last_login INTEGER
                        );
                    ");
            }
            else
            {
                // The PostgreSQL DDL uses TIMESTAMP WITHOUT TIME ZONE and BOOLEAN, matching the
                // Unspecified-kind date converter and the native bool mapping.
                await Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS users (
                            id TEXT PRIMARY KEY,
                            username VARCHAR(100) NOT NULL UNIQUE,
                            password_hash TEXT NOT NULL,
                            password_salt TEXT NOT NULL,
                            role VARCHAR(50),
                            color_hex VARCHAR(20),
                            is_two_factor_enabled BOOLEAN NOT NULL DEFAULT FALSE,
                            two_factor_secret TEXT,
                            is_active BOOLEAN NOT NULL DEFAULT TRUE,
                            created_at TIMESTAMP WITHOUT TIME ZONE NOT NULL,
                            last_login TIMESTAMP WITHOUT TIME ZONE
                        );
                    ");
            }

            // 2. Check if any user exists
            if (!await Users.AnyAsync())
            {
                // Insert default Admin/Master user
                var masterUser = new UserEntity
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Username = "Admin",
                    Role = "Master",
                    PasswordHash = currentMasterHash,
                    PasswordSalt = currentMasterSalt,
                    ColorHex = "#D4AF37",
                    IsActive = true,
                    IsTwoFactorEnabled = false,
                    CreatedAt = DateTime.Now
                };
                // Runs only when AnyAsync found no rows, so an existing user of any name or role
                // prevents seeding. Its creation time is saved as local time.
                Users.Add(masterUser);
                await SaveChangesAsync();
                global::System.Diagnostics.Debug.WriteLine("[DatabaseService] Master-Benutzer 'Admin' erfolgreich initialisiert.");
            }
        }
        catch (Exception ex)
        {
            // Any failure, whether in the DDL, the query or the save, is only written to debug
            // output. The method then returns normally, so callers cannot tell whether seeding
            // succeeded.
            global::System.Diagnostics.Debug.WriteLine($"[DatabaseService] Fehler beim Seeden des Master-Benutzers: {ex.Message}");
        }
    }
}
