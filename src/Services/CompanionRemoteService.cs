/*
 * Declares the data shapes exchanged with a patient companion portal and serialized with
 * System.Text.Json: session and plan details, patient state, and chat messages. Properties marked
 * JsonIgnore are computed for display and never serialized. LenientDictionaryConverter lets
 * DailyChecks read an empty dictionary where the JSON holds an array, null or a scalar instead of
 * an object. Message entries raise change notifications, so their selection flag can be bound in
 * the UI.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PraxismanagerV2.Core.Interfaces;

namespace PraxismanagerV2.Services;

/// <summary>
/// Initialisers give a new or partly deserialised session non-null lists, strings and state, and a
/// fresh hyphen-free GUID as ArchiveId unless JSON supplies one.
/// </summary>
public class CompanionSessionInfo
{
    public string SessionId { get; set; } = string.Empty;
    public string Pin { get; set; } = string.Empty;
    public string PlanTitle { get; set; } = "Therapieplan";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public DateTime? LastSyncedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int ExpiresInDays { get; set; } = 90;
    public bool IsRevoked { get; set; }
    public bool IsArchived { get; set; }
    public DateTime? ArchivedAt { get; set; }
    public string ArchiveId { get; set; } = Guid.NewGuid().ToString("N");
    public string Einleitungstext { get; set; } = string.Empty;
    public string Schlusstext { get; set; } = string.Empty;
    public string NextAppointmentText { get; set; } = string.Empty;
    public List<CompanionPlanItemDto> Items { get; set; } = new();
    /// <summary>
    /// Each instance gets its list from GetDefaultDiaryCategories until JSON replaces it.
    /// </summary>
    public List<string> DiaryCategories { get; set; } = CompanionRemoteService.GetDefaultDiaryCategories();
    public int TotalDailyItems { get; set; }
    public CompanionPatientState State { get; set; } = new();
    public List<CompanionUploadMeta> PendingUploads { get; set; } = new();
    public List<CompanionPassCardDto> PassCards { get; set; } = new();
    public List<CompanionOpenInvoiceDto> OpenInvoices { get; set; } = new();
    public List<CompanionOpenInvoiceDto> PastInvoices { get; set; } = new();
    public List<string> AvailableInvoiceIds { get; set; } = new();
    public CompanionBookingPrefillDto? BookingPrefill { get; set; }
    public string BookingUrl { get; set; } = string.Empty;
    public string PortalOrigin { get; set; } = string.Empty;
    public string PatientId { get; set; } = string.Empty;
    public bool CanRedeemPassCardsOnline { get; set; } = true;
    public string BookingDefaultMode { get; set; } = string.Empty;
    public List<CompanionAppointmentDto> UpcomingAppointments { get; set; } = new();
    /// <summary>
    /// Nests earlier plans as full session objects of the same type.
    /// </summary>
    public List<CompanionSessionInfo> ArchivedPlans { get; set; } = new();

    /// <summary>
    /// Derived from SessionId each time it is read, and not stored.
    /// </summary>
    [JsonIgnore]
    public string Link => CompanionRemoteService.BuildLink(SessionId);
    [JsonIgnore]
    public string HistoryDisplayLabel
    {
        get
        {
            if (!IsArchived)
            {
                // WICHTIG: Ist der Plan LEER (0 Übungen, Defaultname) ist es reiner Begleiter -
                // "Therapieplan" wäre dann falsch und verwirrend. Nur bei echten Übungen den
                // eigentlichen Plantitel anzeigen.
                string title = (Items?.Count == 0 && (PlanTitle == "Kein aktiver Therapieplan" || PlanTitle == "Therapieplan"))
                    ? "Begleiter (ohne Therapieplan)"
                    : PlanTitle;
                return $"🟢 Aktuell: {title} (seit {CreatedAt:dd.MM.yyyy})";
            }

            // The archived range uses two-digit years and falls back to UpdatedAt when ArchivedAt
            // is null; a blank title shows "Therapieplan".
            return $"🕓 Archiv: {(string.IsNullOrWhiteSpace(PlanTitle) ? "Therapieplan" : PlanTitle)} ({CreatedAt:dd.MM.yy} – {ArchivedAt?.ToString("dd.MM.yy") ?? UpdatedAt.ToString("dd.MM.yy")})";
        }
    }
}

/// <summary>
/// Reads a string-keyed dictionary while tolerating unexpected JSON, and writes a normal JSON
/// object.
/// </summary>
public class LenientDictionaryConverter<TValue> : System.Text.Json.Serialization.JsonConverter<System.Collections.Generic.Dictionary<string, TValue>>
{
    public override System.Collections.Generic.Dictionary<string, TValue> Read(ref System.Text.Json.Utf8JsonReader reader, System.Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        var dict = new System.Collections.Generic.Dictionary<string, TValue>();

        if (reader.TokenType == System.Text.Json.JsonTokenType.StartArray)
        {
            // Der gesamte Abschnitt ist ein Array statt eines Objekts - überspringen.
            reader.Skip();
            return dict;
        }

        if (reader.TokenType == System.Text.Json.JsonTokenType.Null)
        {
            return dict;
        }

        if (reader.TokenType != System.Text.Json.JsonTokenType.StartObject)
        {
            // Scalars such as a number or string are skipped the same way and also yield an empty
            // dictionary.
            reader.Skip();
            return dict;
        }

        while (reader.Read())
        {
            if (reader.TokenType == System.Text.Json.JsonTokenType.EndObject)
                return dict;

            if (reader.TokenType == System.Text.Json.JsonTokenType.PropertyName)
            {
                var propName = reader.GetString() ?? string.Empty;
                // Advances from the property name to its value.
                reader.Read();

                try
                {
                    // A value that fails to deserialise is skipped and null values are dropped; a
                    // repeated key keeps its last value.
                    var value = System.Text.Json.JsonSerializer.Deserialize<TValue>(ref reader, options);
                    if (value != null)
                    {
                        dict[propName] = value;
                    }
                }
                catch
                {
                    reader.Skip();
                }
            }
        }
        return dict;
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, System.Collections.Generic.Dictionary<string, TValue> value, System.Text.Json.JsonSerializerOptions options)
    {
        // A null dictionary is written as an empty object, never as JSON null.
        writer.WriteStartObject();
        if (value != null)
        {
            foreach (var kvp in value)
            {
                writer.WritePropertyName(kvp.Key);
                System.Text.Json.JsonSerializer.Serialize(writer, kvp.Value, options);
            }
        }
        writer.WriteEndObject();
    }
}

public class CompanionPatientState
{
    /// <summary>
    /// A malformed DailyChecks section becomes an empty dictionary instead of failing the whole
    /// state.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(LenientDictionaryConverter<List<string>>))]
    public Dictionary<string, List<string>> DailyChecks { get; set; } = new();
    public List<CompanionDiaryEntry> Checkins { get; set; } = new();
    public List<CompanionNutritionEntry> NutritionLogs { get; set; } = new();
    public List<CompanionMessageEntry> Messages { get; set; } = new();
    public string MsgConsentAt { get; set; } = string.Empty;
}

/// <summary>
/// ObservableObject supplies SetProperty, so changes to IsSelectedForDoku notify bound views.
/// </summary>
public class CompanionMessageEntry : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Any Sender other than "practice", compared case-insensitively, counts as patient.
    /// </summary>
    public string Sender { get; set; } = "patient";
    public string SenderName { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string CreatedAtUtc { get; set; } = string.Empty;
    public string AuditHash { get; set; } = string.Empty;

    private bool _isSelectedForDoku;
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsSelectedForDoku
    {
        get => _isSelectedForDoku;
        set => SetProperty(ref _isSelectedForDoku, value);
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsPractice => string.Equals(Sender, "practice", StringComparison.OrdinalIgnoreCase);

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsPatient => !IsPractice;

    [System.Text.Json.Serialization.JsonIgnore]
    public System.Windows.HorizontalAlignment BubbleAlignment => IsPractice
        ? System.Windows.HorizontalAlignment.Right
        : System.Windows.HorizontalAlignment.Left;

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplaySender => IsPractice
        ? "Praxis (" + (string.IsNullOrWhiteSpace(SenderName) ? "Praxis" : SenderName) + ")"
        : "Patient (" + (string.IsNullOrWhiteSpace(SenderName) ? "Patient" : SenderName) + ")";

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayTimestamp
    {
        get
        {
            // A timestamp without an offset is read as UTC and converted to local time for
            // display; text that cannot be parsed is shown unchanged.
            if (DateTime.TryParse(CreatedAtUtc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt))
            {
                return dt.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + " Uhr · 🔒 § 630f BGB";
            }
            return CreatedAtUtc;
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public string AuditBadgeText => string.IsNullOrWhiteSpace(AuditHash) || AuditHash.Length < 10
        ? "🔒 § 630f BGB"
        : "SHA-256 #" + AuditHash[..10];
}
