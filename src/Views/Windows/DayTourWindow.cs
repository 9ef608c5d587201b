using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.Views.Windows;

/// <summary>
/// Tour planner of one day: the day's appointments in time order with the address of each stop,
/// starting from the practice (or the filtered location). The list is read-only, so the schedule
/// is never changed here.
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

        // A location filter keeps only that location's appointments.
        var stops = dayAppointments
            .Where(a => string.IsNullOrEmpty(locationFilter) || string.Equals(a.LocationId, locationFilter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.StartTime)
            .Select(a =>
            {
                patients.TryGetValue(a.PatientId ?? string.Empty, out var patient);
                // House calls go to the visit address, falling back to the patient's address.
                string address = a.IsHouseCall
                    ? (string.IsNullOrWhiteSpace(a.VisitAddress) ? OfflineTourRoutingService.BuildPatientAddress(patient) : a.VisitAddress)
                    : "Praxis";
                string who = patient?.DisplayName ?? a.Titel;
                return $"{a.StartTime:HH:mm}–{a.EndTime:HH:mm}  {who}\n      {address}";
            })
            .ToList();

        var panel = new DockPanel { Margin = new Thickness(12) };
        var start = new TextBlock
        {
            Text = "Start: " + OfflineTourRoutingService.GetEffectiveStartAddress(praxis, locationFilter),
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(start, Dock.Top);
        var close = new Button { Content = "Schließen", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        panel.Children.Add(start);
        panel.Children.Add(close);
        panel.Children.Add(new ListBox
        {
            ItemsSource = stops.Count > 0 ? stops : new List<string> { "Keine Termine an diesem Tag." }
        });
        Content = panel;
    }
}
