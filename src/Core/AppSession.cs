/*
 * Keeps the login state in static members and answers access questions from it: role flags, the
 * permission set, and whether a calendar appointment may be seen or edited. Each check first looks
 * at IsUltra and CurrentUser. When IsUltra is false or no user is set, every role counts as
 * Master, Permissions is the full set and the view and edit checks grant access. Owner ids go
 * through NormalizeOwner, so a blank value and a lone apostrophe both mean no owner. Setting
 * CurrentUser raises nothing; callers must call RaiseCurrentUserChanged themselves.
 */
using System;
using System.Collections.Generic;
using CalendarAppointment = PraxismanagerV2.Core.Models.AppointmentEntity;
using Models = PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Core;

public static class AppSession
{
    /// <summary>
    /// Matched case-sensitively anywhere in an appointment's Notizen, and its presence marks the
    /// appointment as a private import for IsHiddenPrivateImport.
    /// </summary>
    public const string PrivateMarker = "[GPRIV]";

    public static Models.UserEntity? CurrentUser { get; set; }
    public static bool IsUltra { get; set; }

    // Rollenhelfer — Master hat immer vollen Zugriff, unabhaengig von Berechtigungs-Flags
    public static bool IsMaster     => !IsUltra || CurrentUser == null || CurrentUser.Role == "Master";
    /// <summary>
    /// Each role flag is also true whenever IsMaster is, so a Master user counts as Behandler,
    /// Empfang and Buchhaltung at once.
    /// </summary>
    public static bool IsBehandler  => CurrentUser?.Role == "Behandler"  || IsMaster;
    public static bool IsEmpfang    => CurrentUser?.Role == "Empfang"    || IsMaster;
    public static bool IsBuchhaltung => CurrentUser?.Role == "Buchhaltung" || IsMaster;

    public static Models.UserPermissions Permissions
    {
        get
        {
            if (!IsUltra || CurrentUser == null) return Models.UserPermissions.All();
            return CurrentUser.GetPermissions();
        }
    }

    // Ein einzelnes "'" als OwnerUserId gilt als kein Besitzer.
    private static string NormalizeOwner(string? ownerUserId)
    {
        if (string.IsNullOrWhiteSpace(ownerUserId)) return string.Empty;
        var trimmed = ownerUserId.Trim();
        if (trimmed == "'")
            return string.Empty;
        return trimmed;
    }

    public static bool IsHiddenPrivateImport(CalendarAppointment? a)
    {
        if (a == null) return false;
        if (!IsUltra || CurrentUser == null) return false;
        if (string.IsNullOrEmpty(a.Notizen) || !a.Notizen.Contains(PrivateMarker)) return false;
        var owner = NormalizeOwner(a.OwnerUserId);
        // An ownerless private import stays visible only to a user whose own IsMaster is true;
        // with an owner, only that exact user id sees it.
        if (string.IsNullOrEmpty(owner)) return !CurrentUser.IsMaster;
        return owner != CurrentUser.Id;
    }

    public static bool CanSeeAppointment(CalendarAppointment? a)
    {
        if (a == null) return false;
        // The private-import check runs before the permission check, so a private import stays
        // hidden even with ViewOthersCalendar.
        if (IsHiddenPrivateImport(a)) return false;
        return CanSeeAppointmentOf(a.OwnerUserId);
    }

    public static bool CanSeeAppointmentOf(string? ownerUserId)
    {
        if (!IsUltra || CurrentUser == null) return true;
        var p = Permissions;
        if (!p.ViewCalendar) return false;
        if (p.ViewOthersCalendar) return true;
        var owner = NormalizeOwner(ownerUserId);
        // Without ViewOthersCalendar, an ownerless appointment is visible only to a user whose
        // IsMaster is true; an owner of "'" normalizes to empty and falls under this rule.
        if (string.IsNullOrEmpty(owner)) return CurrentUser.IsMaster;
        return owner == CurrentUser.Id;
    }

    public static bool CanEditAppointmentOf(string? ownerUserId)
    {
        if (!IsUltra || CurrentUser == null) return true;
        if (CurrentUser.IsMaster) return true;
        if (Permissions.EditOthersAppointments) return true;
        var owner = NormalizeOwner(ownerUserId);
        // On this path an ownerless appointment is never editable; only an owner id equal to the
        // current user's id passes.
        return !string.IsNullOrEmpty(owner) && owner == CurrentUser.Id;
    }

    // Wird ausgeloest, wenn sich der angemeldete Benutzer bzw. seine Sichtbarkeiten geaendert haben.
    public static event Action? CurrentUserChanged;
    public static void RaiseCurrentUserChanged() => CurrentUserChanged?.Invoke();

    // Version eines verschobenen Updates merken
    public static string? DeferredUpdateVersion { get; private set; }
    public static event Action? DeferredUpdateChanged;
    public static void SetDeferredUpdate(string version)
    {
        DeferredUpdateVersion = version;
        DeferredUpdateChanged?.Invoke();
    }

    public static string SettingsFileName { get; set; } = "settings.json";

    // SEC: AutoLogoutMinutes (0 = deaktiviert)
    public static int AutoLogoutMinutes { get; set; } = 0;

    // Chat: zuletzt gesehener Zeitstempel, gesamt und pro Unterhaltung.
    public static DateTime LastSeenChatTimestamp { get; set; } = DateTime.MinValue;

    public static Dictionary<string, DateTime> LastSeenByConversation { get; } = new();

    /// <summary>Texte der Oberfläche (Meldungstitel); null, bis InitializeSession lief.</summary>
    public static TextCatalog? CurrentText { get; private set; }

    /// <summary>
    /// Because of ??=, repeated calls keep the first catalog instead of replacing it.
    /// </summary>
    public static void InitializeSession() => CurrentText ??= new TextCatalog();
}
