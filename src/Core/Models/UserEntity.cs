/*
 * Maps one row of the users table through data annotations, with fixed column names and length
 * limits. Permissions, weekly work hours and the online booking profile sit in JSON text columns.
 * Each is read through a Get method that falls back to a default (role-based permissions, a
 * default week, an empty profile) on empty or unreadable JSON, and written through its Set
 * counterpart. NotMapped properties derive display values: role and 2FA labels, calendar
 * visibility, initials, presence from a two-minute heartbeat window, and the personal mailbox
 * status. A Master role overrides stored permissions in every permission check here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text.Json;

namespace PraxismanagerV2.Core.Models;

[Table("users")]
public class UserEntity
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" format, 32 hex digits without hyphens, as its
    /// string key.
    /// </summary>
    [Key]
    [Column("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [Column("username")]
    [MaxLength(100)]
    public string Username { get; set; } = string.Empty;

    [Column("password_hash")]
    public string PasswordHash { get; set; } = string.Empty;

    /// <summary>Hash des Master-Passworts (nur Master-Konten; leer = keins gesetzt).</summary>
    [Column("master_password_hash")]
    public string MasterPasswordHash { get; set; } = string.Empty;

    [Column("password_salt")]
    public string PasswordSalt { get; set; } = string.Empty;

    /// <summary>
    /// IsMaster compares this exactly and case-sensitively with "Master". Every other value is
    /// treated as non-master and, when no permission JSON is stored, mapped by
    /// UserPermissions.FromLegacyRole.
    /// </summary>
    [Column("role")]
    [MaxLength(50)]
    public string Role { get; set; } = "Mitarbeiter"; // "Master" | "Mitarbeiter"

    [Column("color_hex")]
    [MaxLength(20)]
    public string ColorHex { get; set; } = "#0277BD";

    [Column("two_factor_secret")]
    public string TwoFactorSecret { get; set; } = string.Empty;

    [Column("is_two_factor_enabled")]
    public bool IsTwoFactorEnabled { get; set; }

    public string ChatKeyWrapped { get; set; } = string.Empty;

    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    [Column("last_login")]
    public DateTime? LastLogin { get; set; }

    /// <summary>
    /// JSON-Speicher für granulare Berechtigungen. Master hat unabhängig davon alle Rechte.
    /// </summary>
    [Column("permissions")]
    public string PermissionsJson { get; set; } = string.Empty;

    // ─────────────────────────── Profil- & Praxis-Stammdaten ────────────────
    /// <summary>Anzeigename („Name") in der Praxis-Anzeige; wenn leer, Username.</summary>
    [Column("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Berufsbezeichnung, z.B. „Physiotherapeut:in".</summary>
    [Column("job_title")]
    public string JobTitle { get; set; } = string.Empty;

    /// <summary>
    /// Dokument-Funktion für Briefe (frei wählbar), z. B. "Verwaltung" oder "Behandler".
    /// </summary>
    [Column("document_role")]
    public string DocumentRole { get; set; } = "Behandler";

    [Column("hide_on_documents")]
    public bool HideOnDocuments { get; set; } = false;

    /// <summary>Profilbild als Base64.</summary>
    [Column("avatar_base64")]
    public string AvatarBase64 { get; set; } = string.Empty;

    /// <summary>
    /// Online-Status für die Praxis-Anzeige:
    /// "available" / "busy" / "appointment" / "dnd".
    /// Orthogonal zu IsActive (Inaktiv-Flag blendet Mitglied vollständig aus).
    /// </summary>
    [Column("presence_status")]
    public string PresenceStatus { get; set; } = "available";

    /// <summary>Optionaler Freitext-Status, z.B. „Mittagspause bis 13:30" oder „📞 Telefonat".</summary>
    [Column("status_text")]
    public string StatusText { get; set; } = string.Empty;

    /// <summary>Zeitpunkt des letzten Heartbeats; Grundlage für IsOnline.</summary>
    [Column("last_seen_at")]
    public DateTime? LastSeenAt { get; set; }

    [NotMapped]
    public bool IsMaster => Role == "Master";

    [NotMapped]
    public string TwoFactorLabel => IsTwoFactorEnabled ? "2FA Aktiv" : "2FA Aus";

    [NotMapped]
    public string TwoFactorColor => IsTwoFactorEnabled ? "#10B981" : "Gray";

    [NotMapped]
    public string RoleLabel => IsMaster ? "Master-Admin" : "Mitarbeiter";

    [NotMapped]
    public string PermissionSummary
    {
        get
        {
            // Masters skip the count and always show "Alle Rechte".
            if (IsMaster) return "Alle Rechte";
            var p = GetPermissions();
            // Zähle aktivierte Felder (true) durch Reflection
            var allBools = typeof(UserPermissions).GetProperties().Where(pi => pi.PropertyType == typeof(bool)).ToList();
            var activeCount = allBools.Count(pi => (bool)(pi.GetValue(p) ?? false));
            return $"{activeCount} von {allBools.Count} Rechten";
        }
    }

    [NotMapped]
    public bool IsShownInCalendar
    {
        get
        {
            // Inactive users are hidden even when they are Master. Otherwise Masters always show,
            // and all others need both ViewCalendar and ShowInCalendar.
            if (!IsActive) return false;
            if (IsMaster) return true;
            var p = GetPermissions();
            return p.ViewCalendar && p.ShowInCalendar;
        }
    }

    /// <summary>Name für die Anzeige im Kalender und in Dropdowns (DisplayName, sonst Username).</summary>
    [NotMapped]
    public string ShownName =>
        !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : Username;

    /// <summary>Initialen für die Avatar-Bubble.</summary>
    [NotMapped]
    public string Initials
    {
        get
        {
            var n = ShownName?.Trim() ?? "";
            if (n.Length == 0) return "?";
            // Splits on space, hyphen and dot and takes the first letters of the first and last
            // parts, so "Praxis am Markt" gives "PM". A single part yields the first two
            // characters of the trimmed name ("admin" gives "AD"), and an empty name gives "?".
            var parts = n.Split(new[] { ' ', '-', '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
                return (parts[0][0].ToString() + parts[^1][0]).ToUpper();
            return n.Substring(0, Math.Min(2, n.Length)).ToUpper();
        }
    }

    [NotMapped]
    public bool HasAvatar => !string.IsNullOrWhiteSpace(AvatarBase64);

    /// <summary>
    /// Effektiver Online-Status inkl. 2-Min-Heartbeat-Fenster (Internet-Trennung = offline).
    /// </summary>
    [NotMapped]
    public bool IsOnline
    {
        get
        {
            // An explicit "offline" status wins. Otherwise the user counts as online only while
            // LastSeenAt is less than two minutes before the local DateTime.Now, so LastSeenAt
            // must be written in local time; a null LastSeenAt means offline.
            if (PresenceStatus == "offline") return false;
            if (LastSeenAt.HasValue && (DateTime.Now - LastSeenAt.Value).TotalMinutes < 2)
                return true;
            return false;
        }
    }

    /// <summary>"offline" wenn Heartbeat > 2 min alt, sonst der gesetzte PresenceStatus.</summary>
    [NotMapped]
    public string EffectivePresence => IsOnline ? PresenceStatus : "offline";

    /// <summary>
    /// Color and label go through EffectivePresence, so a stale heartbeat shows as offline even
    /// when PresenceStatus says "available".
    /// </summary>
    [NotMapped]
    public string PresenceColor => PresenceHelper.ColorFor(EffectivePresence);

    [NotMapped]
    public string PresenceLabel => PresenceHelper.LabelFor(EffectivePresence);

    public UserPermissions GetPermissions()
    {
        // Masters get the full set without PermissionsJson being read, so stored JSON has no
        // effect while the role stays Master.
        if (IsMaster) return UserPermissions.All();
        if (!string.IsNullOrWhiteSpace(PermissionsJson))
        {
            try
            {
                // JSON that fails to parse, or is a literal null, falls through to the role-based
                // defaults instead of throwing.
                var parsed = JsonSerializer.Deserialize<UserPermissions>(PermissionsJson);
                if (parsed != null) return parsed;
            }
            catch { /* default unten */ }
        }
        // Rückwärtskompatibilität: Alte Role-String-Werte ("Mitarbeiter" / "Readonly")
        // werden auf Defaults gemappt.
        return UserPermissions.FromLegacyRole(Role);
    }

    public void SetPermissions(UserPermissions perms)
    {
        // Permissions are stored only by passing them here; changing the object returned by
        // GetPermissions leaves PermissionsJson unchanged.
        PermissionsJson = JsonSerializer.Serialize(perms);
    }

    // ─────────────────────────── Arbeitszeiten ──────────────────────────────
    /// <summary>JSON-Speicher für die Soll-Arbeitszeiten (7 Zeilen, Mo..So).</summary>
    [Column("work_hours")]
    public string WorkHoursJson { get; set; } = string.Empty;

    public List<WorkHourDay> GetWorkHours()
    {
        if (!string.IsNullOrWhiteSpace(WorkHoursJson))
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<List<WorkHourDay>>(WorkHoursJson);
                // Exactly seven entries, Monday to Sunday, are required. A stored list of any
                // other length, such as five days, is ignored and the default week is returned.
                if (parsed != null && parsed.Count == 7) return parsed;
            }
            catch { }
        }
        return WorkHourDay.CreateDefaultWeek();
    }

    public void SetWorkHours(IEnumerable<WorkHourDay> days)
    {
        // Stores whatever count is passed, enumerating once through ToList. A list other than
        // seven entries reads back as the default week through GetWorkHours.
        WorkHoursJson = JsonSerializer.Serialize(days.ToList());
    }

    // ─────────────────────────── Online-Buchung ─────────────────────────────
    [Column("online_booking")]
    public string OnlineBookingJson { get; set; } = string.Empty;

    /// <summary>Online-Buchungsprofil; ohne gültiges JSON ein leerer Default.</summary>
    public UserOnlineBooking GetOnlineBooking()
    {
        if (!string.IsNullOrWhiteSpace(OnlineBookingJson))
        {
            try
            {
                var o = JsonSerializer.Deserialize<UserOnlineBooking>(OnlineBookingJson);
                if (o != null) return o;
            }
            catch { }
        }
        return new UserOnlineBooking();
    }

    public void SetOnlineBooking(UserOnlineBooking? o)
    {
        // A null profile is stored as a serialized default object, so after any call the column
        // holds JSON rather than an empty string.
        OnlineBookingJson = JsonSerializer.Serialize(o ?? new UserOnlineBooking());
    }

    // Bevorzugter Behandlungsraum des Mitarbeiters
    [Column("default_room_id")]
    public string DefaultRoomId { get; set; } = string.Empty;

    // ─────────────── Persönliches Postfach ──────────────
    // Wenn PersonalEmailEnabled = true, sendet die App mit diesen Daten.
    [Column("personal_email_enabled")]
    public bool PersonalEmailEnabled { get; set; } = false;
    /// <summary>
    /// Counts only together with PersonalEmailEnabled; when both are set, HasPersonalMailbox needs
    /// no SMTP fields.
    /// </summary>
    [Column("personal_enable_microsoft_email")]
    public bool PersonalEnableMicrosoftEmail { get; set; } = false;
    [MaxLength(200)]
    [Column("personal_sender_email")]
    public string PersonalSenderEmail { get; set; } = string.Empty;
    [MaxLength(200)]
    [Column("personal_smtp_server")]
    public string PersonalSmtpServer { get; set; } = string.Empty;
    /// <summary>
    /// The port is kept as text, with "587" as the default.
    /// </summary>
    [MaxLength(20)]
    [Column("personal_smtp_port")]
    public string PersonalSmtpPort { get; set; } = "587";
    [MaxLength(200)]
    [Column("personal_smtp_user")]
    public string PersonalSmtpUser { get; set; } = string.Empty;
    /// <summary>
    /// Of the two encrypted password columns, HasPersonalMailbox checks only
    /// PersonalDesktopSmtpPasswordEnc.
    /// </summary>
    [Column("personal_smtp_password_encrypted")]
    public string PersonalSmtpPasswordEncrypted { get; set; } = string.Empty;
    /// <summary>Verschlüsseltes SMTP-Passwort des Desktop-Clients.</summary>
    [Column("personal_desktop_smtp_password_enc")]
    public string PersonalDesktopSmtpPasswordEnc { get; set; } = string.Empty;
    [Column("personal_smtp_accept_invalid_cert")]
    public bool PersonalSmtpAcceptInvalidCertificate { get; set; } = false;
    [Column("personal_use_html_signature")]
    public bool PersonalUseHtmlSignature { get; set; } = true;
    [Column("personal_custom_html_signature")]
    public string PersonalCustomHtmlSignature { get; set; } = string.Empty;
    /// <summary>Anzeige-Marker im Mitarbeiter-Tab — NIE Mail-Credentials-Inhalt</summary>
    [NotMapped]
    public bool HasPersonalMailbox =>
        PersonalEmailEnabled &&
        (PersonalEnableMicrosoftEmail ||
         (!string.IsNullOrWhiteSpace(PersonalSmtpServer) && !string.IsNullOrWhiteSpace(PersonalSenderEmail) &&
          !string.IsNullOrWhiteSpace(PersonalDesktopSmtpPasswordEnc)));

    /// <summary>
    /// The sender address is shown only when HasPersonalMailbox holds: PersonalEmailEnabled plus
    /// either the Microsoft flag, or SMTP server, sender address and desktop password all
    /// non-blank. Otherwise the practice-default text appears.
    /// </summary>
    [NotMapped]
    public string PersonalMailboxSummary => HasPersonalMailbox
        ? $"Eigenes Postfach aktiv: {PersonalSenderEmail}"
        : "Praxis-Standard aktiv (automatischer Versand über das zentrale Praxis-Postfach)";

    /// <summary>Startseite nach Login: Dashboard, Calendar, Courses, Workspace, Invoices oder Contracts</summary>
    [Column("start_page")]
    public string StartPage { get; set; } = "Dashboard";
}
