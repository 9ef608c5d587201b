using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.Views.Windows;

/// <summary>
/// Tour planner of one day: the plan of OfflineTourRoutingService.BuildDayPlan, each stop with its
/// address, stored kilometres, travel fee and gap to the stop before, then counts and totals. The
/// list is read-only, so the schedule is never changed here.
/// </summary>
public class DayTourWindow : Window
{
    /// <summary>True when appointments were moved in the planner and the calendar must reload.</summary>
    public bool ScheduleChanged { get; private set; }

    public DayTourWindow(IDatabaseService db, PracticeSettingsModel praxis, DateTime date,
        List<AppointmentEntity> dayAppointments, Dictionary<string, PatientEntity> patients, string? locationFilter)
    {
        Title = $"Tourenplan {date:dddd, dd.MM.yyyy}";
        Width = 560;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var plan = OfflineTourRoutingService.BuildDayPlan(praxis, date, dayAppointments, patients, locationFilter);
        var stops = plan.Stops.Select(FormatStop).ToList();

        var panel = new DockPanel { Margin = new Thickness(12) };
        var start = new TextBlock
        {
            Text = "Start: " + plan.StartAddress,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(start, Dock.Top);
        var close = new Button { Content = "Schließen", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        string back = plan.ReturnToStart is { IsEstimated: false } r ? r.DistanceKm.ToString("0.0", De) + " km" : "–";
        var summary = new TextBlock
        {
            Text = string.Create(De, $"{plan.StopCount} Termine, davon {plan.HouseCallCount} Hausbesuche · {plan.ConflictCount} Konflikte, {plan.TightCount} knapp · {plan.MissingAddressCount} ohne Adresse · {plan.EstimatedStopsCount} geschätzt\n")
                + string.Create(De, $"Strecke gesamt: {plan.TotalDistanceKm:0.0} km (Rückweg zum Start: {back}) · Wegegeld gesamt: {plan.TotalRecommendedFees:0.00} €\n")
                + plan.SummaryNote,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(summary, Dock.Bottom);
        panel.Children.Add(start);
        panel.Children.Add(close);
        panel.Children.Add(summary);
        panel.Children.Add(new ListBox
        {
            ItemsSource = stops.Count > 0 ? stops : new List<string> { "Keine Termine an diesem Tag." }
        });
        Content = panel;
    }

    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>One stop as list text; a figure the plan could not work out shows as "–".</summary>
    private static string FormatStop(OfflineTourStop s)
    {
        string who = s.PatientName.Length > 0 ? s.PatientName : s.Title;
        string km = s.StoredKm > 0 ? s.StoredKm.ToString("0.0", De) + " km einfach" : "km –";
        string fee = s.StoredKm > 0 ? s.RecommendedTravelFee.ToString("0.00", De) + " €" : "–";
        string split = s.SameAddressGroupCount > 1 ? $" (geteilt durch {s.SameAddressGroupCount})" : string.Empty;
        string leg = s.LegDistanceSource.Length > 0 ? s.LegDistanceKm.ToString("0.0", De) + " km" : "–";
        string status = s.BufferStatus switch { "conflict" => "Konflikt", "tight" => "knapp", _ => "ok" };
        string gap = s.Order > 1 ? $"\n      Abstand zum vorigen Termin: {s.BufferBeforeMin} min ({status})" : string.Empty;
        return $"{s.Order}. {s.StartTime}–{s.EndTime}  {who}  ({s.LocationLabel}){(s.IsEstimated ? "  · geschätzt" : string.Empty)}\n"
            + $"      {(s.Address.Length > 0 ? s.Address : "Adresse fehlt")}\n"
            + $"      {(s.IsHouseCall ? $"{km} · Wegegeld {fee}{split} · " : string.Empty)}Anfahrt {leg}"
            + gap;
    }
}
