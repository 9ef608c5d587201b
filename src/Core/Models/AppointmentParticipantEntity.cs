using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PraxismanagerV2.Core.Models;

/// <summary>
/// EF Core entity for the AppointmentParticipants table: one participant of a group course.
/// Notes may carry internal markers: "[STORNO:yyyy-MM-dd]" for a single cancelled course date and
/// "[RE_SENT:invoiceId]" once the invoice was e-mailed.
/// </summary>
[Table("AppointmentParticipants")]
public class AppointmentParticipantEntity
{
    private const string CancelledDateTag = "STORNO";
    private const string InvoiceSentTag = "RE_SENT";
    private static readonly Regex MarkerRegex = new(@"\[(STORNO|RE_SENT):([^\]]*)\]", RegexOptions.Compiled);

    [Key]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string AppointmentId { get; set; } = string.Empty;
    public string? PatientId { get; set; }
    public string ParticipantName { get; set; } = string.Empty;
    public string ParticipantEmail { get; set; } = string.Empty;
    public string ParticipantPhone { get; set; } = string.Empty;
    public string ParticipantAddress { get; set; } = string.Empty;
    public string BookingToken { get; set; } = string.Empty;
    public string Status { get; set; } = "Angemeldet"; // Angemeldet | Teilgenommen | Warteliste | Storniert
    public string? InvoiceId { get; set; }
    public string PassCardId { get; set; } = string.Empty;
    public int PassCardRedemptionNumber { get; set; }
    public bool PassCardRedeemed { get; set; }
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime ModifiedAt { get; set; } = DateTime.Now;

    [NotMapped]
    public string DisplayName { get => ParticipantName; set => ParticipantName = value; }
    [NotMapped]
    public string Email { get => ParticipantEmail; set => ParticipantEmail = value; }
    [NotMapped]
    public string Phone { get => ParticipantPhone; set => ParticipantPhone = value; }

    /// <summary>The cancelled course dates as "yyyy-MM-dd" keys.</summary>
    public static HashSet<string> ParseCancelledSessionDates(string? notes)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(notes)) return result;
        foreach (Match m in MarkerRegex.Matches(notes))
        {
            if (m.Groups[1].Value == CancelledDateTag && !string.IsNullOrWhiteSpace(m.Groups[2].Value))
                result.Add(m.Groups[2].Value.Trim());
        }
        return result;
    }

    public static bool IsSessionDateCancelled(string? notes, DateTime sessionDate)
        => ParseCancelledSessionDates(notes).Contains(sessionDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    public static bool IsInvoiceMarkedSent(string? notes, string? invoiceId)
    {
        if (string.IsNullOrEmpty(notes) || string.IsNullOrWhiteSpace(invoiceId)) return false;
        return notes.Contains($"[{InvoiceSentTag}:{invoiceId.Trim()}]", StringComparison.Ordinal);
    }

    /// <summary>Adds the sent marker for the invoice once; the rest of the notes stays.</summary>
    public static string MarkInvoiceSent(string? notes, string? invoiceId)
    {
        var current = notes ?? string.Empty;
        if (string.IsNullOrWhiteSpace(invoiceId) || IsInvoiceMarkedSent(current, invoiceId)) return current;
        var marker = $"[{InvoiceSentTag}:{invoiceId.Trim()}]";
        return string.IsNullOrWhiteSpace(current) ? marker : current.TrimEnd() + " " + marker;
    }

    /// <summary>The notes as a user wrote them, without the internal markers.</summary>
    public static string StripInternalMarkers(string? notes)
    {
        if (string.IsNullOrEmpty(notes)) return string.Empty;
        var stripped = MarkerRegex.Replace(notes, string.Empty);
        return Regex.Replace(stripped, @"[ \t]{2,}", " ").Trim();
    }
}
