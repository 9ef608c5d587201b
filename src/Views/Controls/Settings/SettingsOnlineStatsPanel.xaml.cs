/*
 * Turns the appointment list into booking statistics for online appointments and shows them in a
 * settings panel. On load, on a period change or on a button click, the panel reads all
 * appointments and users from the database service. It passes them to the static Compute method,
 * which filters website bookings by title, applies the chosen period and fills an
 * OnlineStatsResult with counts, text figures and chart bars built by MakeBars. That result
 * replaces the DataContext, so the XAML bindings redraw from one fresh object each time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Views.Controls.Settings;

/// <summary>
/// Aktivitäts-Panel für Online-Termine: Auslastung, Zeitfenster, Dienstarten,
/// Vorlaufzeiten, Mitarbeiter, Patienten-Zuordnung — wie das Website-Dashboard,
/// aber verpackt wie die Teams-Analyse (eigenes Panel mit Zurück-Button in der
/// Einstellungsliste).
/// </summary>
public partial class SettingsOnlineStatsPanel : UserControl
{
    private static readonly CultureInfo De = new("de-DE");

    public SettingsOnlineStatsPanel()
    {
        // Set before InitializeComponent so the bindings first see the defaults, "-" texts and
        // empty bar lists, until the first load finishes.
        DataContext = new OnlineStatsResult();
        InitializeComponent();
        // WPF can raise Loaded again when the control is re-attached to the visual tree, and each
        // time triggers a fresh reload.
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async void Period_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selecting the initial item while the XAML is parsed can raise SelectionChanged before
        // Loaded; the guard skips that reload because Loaded performs one anyway.
        if (IsLoaded) await ReloadAsync();
    }

    private async void Reload_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    // ─────────────────────────────────────────────────────────────────────────
    // Daten laden + rechnen
    // ─────────────────────────────────────────────────────────────────────────

    private async Task ReloadAsync()
    {
        // Every exception is swallowed, so a failed load keeps the figures already shown.
        try
        {
            var db = App.Services?.GetService<IDatabaseService>();
            if (db == null) return;
            var all = await db.GetAllAppointmentsAsync();
            // Index 3 falls through to the all-time branch in Compute, which is also used when the
            // combo box does not exist.
            int period = PeriodCombo?.SelectedIndex ?? 3;
            var users = await db.GetAllUsersAsync() ?? new List<UserEntity>();
            // UserId → Anzeigename, damit die Mitarbeiter-Zuordnung lesbar wird
            var staffNames = users.Where(u => !string.IsNullOrEmpty(u.Id))
                .ToDictionary(u => u.Id!,
                              u => string.IsNullOrWhiteSpace(u.DisplayName) ? u.Username : u.DisplayName!);
            // A duplicate user Id makes ToDictionary throw; the catch then swallows it and leaves
            // the previous statistics in place.
            DataContext = Compute(all ?? new List<AppointmentEntity>(), period, staffNames);
        }
        catch { /* Statistik ist rein informativ */ }
    }

    /// <summary>Dienstart aus "[OL-12] Online: Beratung – 18.06.2026 …".</summary>
    private static string ServiceOf(AppointmentEntity a)
    {
        // Only called on entries Compute has already filtered to non-null titles containing "]
        // Online:".
        int i = a.Titel.IndexOf("Online: ", StringComparison.Ordinal);
        // The offset 8 is the length of "Online: ". For "[OL-12] Online: Beratung – 18.06.2026 …"
        // this yields "Beratung – 18.06.2026 …", and the next step cuts it to "Beratung".
        string t = i >= 0 ? a.Titel[(i + 8)..].Trim() : "Termin";
        // The appointment date after " – " is not part of the service.
        int dash = t.IndexOf(" – ", StringComparison.Ordinal);
        if (dash >= 0) t = t[..dash].Trim();
        return string.IsNullOrWhiteSpace(t) ? "Termin" : t;
    }

    /// <summary>Bars für ein Diagramm, mit Prozentanteil am Maximum/Total.</summary>
    private static List<StatBar> MakeBars(IEnumerable<(string Label, int Value)> data,
                                          string color, double maxPx = 130, int total = 0)
    {
        var list = data.ToList();
        // Bar height and Percent are relative to the largest value, but ShareText is relative to
        // the sum or to the given total. For values 2 and 4 with maxPx 130, the heights are 65 and
        // 130, Percent is 50 and 100, and ShareText is "2 (33%)" and "4 (67%)".
        int max = list.Count == 0 ? 0 : list.Max(x => x.Value);
        int sum = total > 0 ? total : list.Sum(x => x.Value);
        return list.Select(x => new StatBar
        {
            Label = x.Label, Value = x.Value,
            BarHeight = max == 0 || x.Value == 0 ? 0 : Math.Max(3, x.Value / (double)max * maxPx),
            Percent = max == 0 ? 0 : x.Value / (double)max * 100,
            Color = color, Tip = $"{x.Label}: {x.Value}",
            ShareText = sum == 0 ? "" : $"{x.Value} ({x.Value * 100.0 / sum:0}%)"
        }).ToList();
    }

    /// <summary>
    /// Kennzahlen aus allen Terminen (Titel [OL-n] = Website-Buchung). Dieselben
    /// Kennzahlen wie das Admin-Dashboard der Website: Auslastung, Zeit-
    /// fenster, Dienstarten, Vorlaufzeit, Mitarbeiter, Patienten-Zuordnung.
    /// </summary>
    public static OnlineStatsResult Compute(IEnumerable<AppointmentEntity> all, int period,
                                            IReadOnlyDictionary<string, string>? staffNames = null)
    {
        var now = DateTime.Now;
        // [OL-12] = Website-Buchung; ohne Notiz-Prüfung, damit auch ältere
        // Termine ohne Portal-Notiz mitzählen
        var online = all
            .Where(a => a.Titel != null && a.Titel.Contains("] Online:")).ToList();
        var r = new OnlineStatsResult { Total = online.Count };
        // Period 0 covers the last 30 days; period 1 starts on the first of the month eleven
        // months back, giving twelve calendar months including the current one; period 2 starts on
        // January 1; any other value means all time.
        DateTime from = period switch
        {
            0 => now.AddDays(-30),
            1 => new DateTime(now.Year, now.Month, 1).AddMonths(-11),
            2 => new DateTime(now.Year, 1, 1),
            _ => DateTime.MinValue
        };
        // The period filters on CreatedAt, the time the booking came in, not on the appointment
        // date.
        var inF = online.Where(a => a.CreatedAt >= from).ToList();   // Auslastung = eingegangene Buchungen
        r.InPeriod = inF.Count;
        // Total, HasData, ThisMonth, Last30, FirstBooking and the monthly chart count all online
        // bookings regardless of the chosen period.
        r.HasData = online.Count > 0;
        r.ThisMonth = online.Count(a => a.CreatedAt.Year == now.Year && a.CreatedAt.Month == now.Month);
        r.Last30 = online.Count(a => a.CreatedAt >= now.AddDays(-30));
        r.Upcoming = inF.Count(a => a.StartTime >= now);
        r.Past = inF.Count - r.Upcoming;
        // Bookings still attached to the placeholder patient "PORTAL" count as not yet assigned to
        // a real patient.
        r.Unassigned = inF.Count(a => a.PatientId == "PORTAL");
        r.AssignedShare = inF.Count == 0 ? "-" : $"{(inF.Count - r.Unassigned) * 100.0 / inF.Count:0} %";
        r.TeamsCount = inF.Count(a => (a.Notizen ?? "").Contains("Teams-Link:"));
        r.TeamsShare = inF.Count == 0 ? "-" : $"{r.TeamsCount * 100.0 / inF.Count:0} %";
        if (online.Count > 0)
            r.FirstBooking = online.Min(a => a.CreatedAt).ToString("dd.MM.yyyy", De);

        if (inF.Count > 0)
        {
            // For all time, weeks are counted from the earliest booking. Otherwise they run from
            // the period start, at least one week: 14 bookings over 28 days give 4 weeks and
            // "3,5".
            var first = from == DateTime.MinValue ? inF.Min(a => a.CreatedAt) : from;
            double weeks = Math.Max(1, (now - first).TotalDays / 7);
            r.AvgPerWeek = (inF.Count / weeks).ToString("0.0", De);
            // Leads are whole calendar days between booking and appointment; a negative value
            // means the appointment lies before the booking date and is dropped.
            var leads = inF.Select(a => (a.StartTime.Date - a.CreatedAt.Date).TotalDays)
                           .Where(d => d >= 0).ToList();
            if (leads.Count > 0)
            {
                r.AvgLead = leads.Average().ToString("0.0", De) + " Tage";
                r.SameDayShare = $"{leads.Count(d => d < 1) * 100.0 / leads.Count:0} %";
            }
            // OrderByDescending is a stable sort, so on a tie the service whose booking appears
            // first wins.
            r.TopService = inF.GroupBy(ServiceOf).OrderByDescending(g => g.Count()).First().Key;
        }

        // Monatsverlauf 12 Monate (Erstellungsdatum)
        var monthly = new List<(string, int)>();
        // Twelve month buckets, oldest first, ending with the current month, with German month
        // labels such as "Jan 26".
        for (int k = 11; k >= 0; k--)
        {
            var d = new DateTime(now.Year, now.Month, 1).AddMonths(-k);
            monthly.Add((d.ToString("MMM yy", De), online.Count(a => a.CreatedAt.Year == d.Year && a.CreatedAt.Month == d.Month)));
        }
        r.Monthly = MakeBars(monthly, "#3B82F6");

        // Wochentag (Termin-Datum) der Termine im Zeitraum
        string[] wdNames = { "Mo", "Di", "Mi", "Do", "Fr", "Sa", "So" };
        // Listed Monday first to match wdNames, since the DayOfWeek enum starts with Sunday.
        var wdData = new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
            DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday }
            .Select((d, i) => (wdNames[i], inF.Count(a => a.StartTime.DayOfWeek == d))).ToList();
        r.Weekdays = MakeBars(wdData, "#16A34A");
        if (inF.Count > 0)
        {
            var top = wdData.OrderByDescending(x => x.Item2).First();
            r.TopWeekday = top.Item2 > 0 ? top.Item1 : "-";
        }

        if (inF.Count > 0)
        {
            // The hour axis always spans at least 8 to 18 and widens to cover any earlier or later
            // appointment; hours 7 and 20 give 14 bars, 7 to 20.
            int minH = Math.Min(8, inF.Min(a => a.StartTime.Hour));
            int maxH = Math.Max(18, inF.Max(a => a.StartTime.Hour));
            var hist = Enumerable.Range(minH, maxH - minH + 1)
                                 .Select(h => (h.ToString(), inF.Count(a => a.StartTime.Hour == h))).ToList();
            r.Hours = MakeBars(hist, "#8B5CF6");
            var topH = hist.OrderByDescending(x => x.Item2).First();
            r.TopHour = topH.Item2 > 0 ? topH.Item1 + ":00 Uhr" : "-";
        }

        // Buchungsuhrzeit (Erstellungszeit) nach Tageszeit
        var segs = new[] { ("0-6", 0, 6), ("6-9", 6, 9), ("9-12", 9, 12), ("12-15", 12, 15),
                           ("15-18", 15, 18), ("18-21", 18, 21), ("21-24", 21, 24) };
        r.ReceivedTimes = MakeBars(segs.Select(s => ($"{s.Item1} Uhr",
            inF.Count(a => a.CreatedAt.Hour >= s.Item2 && a.CreatedAt.Hour < s.Item3))), "#F59E0B");

        // Only the ten most frequent services get bars, but shares use the whole period count, so
        // the shown percentages can add up to less than 100.
        r.Services = MakeBars(inF.GroupBy(ServiceOf).OrderByDescending(g => g.Count()).Take(10)
            .Select(g => (g.Key, g.Count())), "#0EA5E9", total: inF.Count);

        var leadList = inF.Select(a => (a.StartTime.Date - a.CreatedAt.Date).TotalDays).Where(d => d >= 0).ToList();
        // Because leads are whole days, the buckets are 0, 1–2, 3–7, 8–14 and 15 or more days.
        r.Lead = MakeBars(new[] {
            ("Am selben Tag", leadList.Count(d => d < 1)),
            ("1-2 Tage", leadList.Count(d => d >= 1 && d < 3)),
            ("3-7 Tage", leadList.Count(d => d >= 3 && d < 8)),
            ("8-14 Tage", leadList.Count(d => d >= 8 && d < 15)),
            ("Mehr als 14 Tage", leadList.Count(d => d >= 15))}, "#EC4899", total: leadList.Count);

        // The four bars form two pairs that each add up to the period count; the bar heights are
        // scaled to the largest of all four.
        r.Kinds = MakeBars(new[] {
            ("Mit Teams-Link", r.TeamsCount),
            ("Ohne Teams-Link", inF.Count - r.TeamsCount),
            ("Patient zugeordnet", inF.Count - r.Unassigned),
            ("Noch nicht zugeordnet", r.Unassigned)}, "#14B8A6", total: inF.Count);

        // Mitarbeiter der Online-Termine: Verantwortlicher (OwnerUserId),
        // Termine ohne Verantwortlichen separat
        r.Staff = MakeBars(inF.GroupBy(a =>
        {
            // An owner Id shorter than two characters, including null or empty, counts as no
            // responsible staff member.
            var uid = a.OwnerUserId ?? "";
            if (uid.Length < 2) return "Nicht zugeordnet";
            // Grouping is by the resolved name, so users sharing a display name end up in one bar,
            // and Ids missing from staffNames merge into "Unbekannter Mitarbeiter".
            return staffNames != null && staffNames.TryGetValue(uid, out var nm) && !string.IsNullOrWhiteSpace(nm)
                ? nm : "Unbekannter Mitarbeiter";
        })
            .OrderByDescending(g => g.Count()).Select(g => (g.Key, g.Count())),
            "#F97316", total: inF.Count);
        return r;
    }
}

/// <summary>
/// One chart bar: BarHeight is in pixels, Percent is against the largest bar, and ShareText is
/// against the total.
/// </summary>
public class StatBar
{
    public string Label { get; set; } = "";
    public int Value { get; set; }
    public double BarHeight { get; set; }
    public double Percent { get; set; }
    public string Color { get; set; } = "#3B82F6";
    public string Tip { get; set; } = "";
    public string ShareText { get; set; } = "";
}

/// <summary>
/// Binding source for the whole panel; text figures stay "-" and bar lists stay empty when there is
/// no data to compute them from.
/// </summary>
public class OnlineStatsResult
{
    public int Total { get; set; }
    public int InPeriod { get; set; }
    public int ThisMonth { get; set; }
    public int Last30 { get; set; }
    public int Upcoming { get; set; }
    public int Past { get; set; }
    public int Unassigned { get; set; }
    public string AvgPerWeek { get; set; } = "-";
    public string AssignedShare { get; set; } = "-";
    public int TeamsCount { get; set; }
    public string TeamsShare { get; set; } = "-";
    public string AvgLead { get; set; } = "-";
    public string SameDayShare { get; set; } = "-";
    public string TopService { get; set; } = "-";
    public string TopWeekday { get; set; } = "-";
    public string TopHour { get; set; } = "-";
    public string FirstBooking { get; set; } = "-";
    public bool HasData { get; set; }
    public List<StatBar> Monthly { get; set; } = new();
    public List<StatBar> Weekdays { get; set; } = new();
    public List<StatBar> Hours { get; set; } = new();
    public List<StatBar> ReceivedTimes { get; set; } = new();
    public List<StatBar> Services { get; set; } = new();
    public List<StatBar> Lead { get; set; } = new();
    public List<StatBar> Kinds { get; set; } = new();
    public List<StatBar> Staff { get; set; } = new();
}
