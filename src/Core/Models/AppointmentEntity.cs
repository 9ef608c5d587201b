using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PraxismanagerV2.Core.Models;

/// <summary>
/// EF Core entity for the Appointments table: one calendar entry, a single appointment or a group
/// course date.
/// </summary>
[Table("Appointments")]
public class AppointmentEntity
{
    [Key]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string PatientId { get; set; } = string.Empty;
    public string Titel { get; set; } = string.Empty;
    public string Notizen { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public string RoomId { get; set; } = string.Empty;
    public string OwnerUserId { get; set; } = string.Empty;
    public bool IsAbgerechnet { get; set; }
    public string? BillingHash { get; set; }

    // Google calendar sync
    public string GoogleEventId { get; set; } = string.Empty;
    public string GoogleCalendarId { get; set; } = string.Empty;
    public string _LegacyGoogleEventId { get; set; } = string.Empty;

    // Proposals sent to the patient, valid until the expiry date
    public bool IsProposal { get; set; }
    public DateTime? ProposalExpiryDate { get; set; }

    // House calls and locations
    public bool IsHouseCall { get; set; }
    public string VisitLocationName { get; set; } = string.Empty;
    public string VisitAddress { get; set; } = string.Empty;
    public double EntfernungKm { get; set; }
    public string LocationId { get; set; } = string.Empty;

    // Group courses
    public bool IsGroupCourse { get; set; }
    public string? GroupOriginalId { get; set; }
    public int MaxParticipants { get; set; }
    public decimal CoursePrice { get; set; }
    public string CourseZiffer { get; set; } = string.Empty;
    public string CourseServiceText { get; set; } = string.Empty;
    public string CourseDescription { get; set; } = string.Empty;
    public string CourseOptionsJson { get; set; } = string.Empty;
    public bool IsOnlineCourse { get; set; }
    public bool PublishCourseOnline { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime ModifiedAt { get; set; } = DateTime.Now;
}
