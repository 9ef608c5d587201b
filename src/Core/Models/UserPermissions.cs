/*
 * Defines per-user permission flags and two factories: All grants every flag, and FromLegacyRole
 * builds a preset from a role string. Flags a preset does not set keep their property defaults.
 * That means ViewCalendar, ShowInCalendar, ViewPatients and UseTeamChat start true, and all others
 * start false.
 */
namespace PraxismanagerV2.Core.Models;

public class UserPermissions
{
    public bool ViewCalendar { get; set; } = true;
    public bool ShowInCalendar { get; set; } = true;
    public bool ViewOthersCalendar { get; set; }
    public bool EditOthersAppointments { get; set; }
    public bool ManageOnlineBookings { get; set; }
    public bool ViewPatients { get; set; } = true;
    public bool ViewMedicalRecords { get; set; }
    public bool DeletePatients { get; set; }
    public bool CreateInvoices { get; set; }
    public bool ViewAccounting { get; set; }
    public bool ViewStatistics { get; set; }
    public bool UseAddons { get; set; }
    public bool UseTeamChat { get; set; } = true;
    public bool ManageSettings { get; set; }

    public static UserPermissions All() => new UserPermissions
    {
        ViewCalendar = true,
        ShowInCalendar = true,
        ViewOthersCalendar = true,
        EditOthersAppointments = true,
        ManageOnlineBookings = true,
        ViewPatients = true,
        ViewMedicalRecords = true,
        DeletePatients = true,
        CreateInvoices = true,
        ViewAccounting = true,
        ViewStatistics = true,
        UseAddons = true,
        UseTeamChat = true,
        ManageSettings = true
    };

    /// <summary>
    /// Matching is exact and case-sensitive; an unknown role, including null, gets the defaults.
    /// Only Master grants DeletePatients and ManageSettings. Behandler leaves
    /// EditOthersAppointments, ViewAccounting and ViewStatistics false. Buchhaltung turns
    /// ViewCalendar and ShowInCalendar off but gains ViewAccounting and ViewStatistics.
    /// </summary>
    public static UserPermissions FromLegacyRole(string role) => role switch
    {
        "Master" => All(),
        "Behandler" => new UserPermissions
        {
            ViewCalendar = true,
            ShowInCalendar = true,
            ViewOthersCalendar = true,
            ManageOnlineBookings = true,
            ViewPatients = true,
            ViewMedicalRecords = true,
            CreateInvoices = true,
            UseAddons = true,
            UseTeamChat = true
        },
        "Empfang" => new UserPermissions
        {
            ViewCalendar = true,
            ShowInCalendar = false,
            ViewOthersCalendar = true,
            EditOthersAppointments = true,
            ManageOnlineBookings = true,
            ViewPatients = true,
            UseTeamChat = true
        },
        "Buchhaltung" => new UserPermissions
        {
            ViewCalendar = false,
            ShowInCalendar = false,
            ViewPatients = true,
            CreateInvoices = true,
            ViewAccounting = true,
            ViewStatistics = true,
            UseTeamChat = true
        },
        _ => new UserPermissions()
    };
}
