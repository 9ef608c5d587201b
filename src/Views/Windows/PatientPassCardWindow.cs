using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Views.Windows;

/// <summary>
/// The pass cards (e.g. 10-session cards) of one patient: lists them, creates a card, stamps a
/// session (for the given appointment, when one is handed in), takes the last stamp back and prints
/// a card. In the tour demo nothing is written.
/// </summary>
public class PatientPassCardWindow : Window
{
    private readonly PatientEntity _patient;
    private readonly IDatabaseService _db;
    private readonly AppointmentEntity? _appointment;
    private readonly bool _isTourDemo;
    private readonly ListBox _cardList = new() { MinHeight = 180, DisplayMemberPath = nameof(PassCardRow.Text) };
    private readonly TextBox _txtTitle = new() { Text = "10er-Karte", MinWidth = 160 };
    private readonly TextBox _txtSessions = new() { Text = "10", Width = 50 };
    private readonly CheckBox _chkPrepaid = new() { Content = "Vorkasse", IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private List<PassCardModel> _cards = new();

    private sealed record PassCardRow(PassCardModel Card, string Text);

    /// <summary>Set when the window closes to have the prepaid invoice of CreatedCardForInvoice made.</summary>
    public bool OpenPrepaidInvoiceRequested { get; private set; }
    public PassCardModel? CreatedCardForInvoice { get; private set; }
    /// <summary>Set when the window closes to have the collective invoice of the patient made.</summary>
    public bool OpenSammelrechnungRequested { get; private set; }
    /// <summary>Set by the tour before it closes the demo window itself.</summary>
    public bool IsClosingFromTourManager { get; set; }

    public PatientPassCardWindow(PatientEntity patient, IDatabaseService db, AppointmentEntity? appointment = null, bool isTourDemo = false)
    {
        _patient = patient;
        _db = db;
        _appointment = appointment;
        _isTourDemo = isTourDemo;

        Title = "Karten von " + patient.DisplayName;
        Width = 520;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(new TextBlock
        {
            Text = appointment != null
                ? $"Termin: {appointment.Titel} am {appointment.StartTime:dd.MM.yyyy HH:mm}"
                : "Sammel- und Vorkasse-Karten",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });
        root.Children.Add(_cardList);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(MakeButton("Sitzung einlösen", async () => await RedeemAsync()));
        actions.Children.Add(MakeButton("Letzte Einlösung zurücknehmen", async () => await UndoAsync()));
        actions.Children.Add(MakeButton("Drucken", async () => await PrintAsync()));
        actions.Children.Add(MakeButton("Sammelrechnung", () =>
        {
            OpenSammelrechnungRequested = true;
            Close();
            return Task.CompletedTask;
        }));
        root.Children.Add(actions);

        var create = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        create.Children.Add(new TextBlock { Text = "Neue Karte:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        create.Children.Add(_txtTitle);
        create.Children.Add(new TextBlock { Text = "Sitzungen:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
        create.Children.Add(_txtSessions);
        create.Children.Add(_chkPrepaid);
        create.Children.Add(MakeButton("Anlegen", async () => await CreateAsync()));
        root.Children.Add(create);

        root.Children.Add(_status);
        var close = new Button { Content = "Schließen", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), MinWidth = 90 };
        close.Click += (_, _) => Close();
        root.Children.Add(close);
        Content = root;

        Loaded += async (_, _) => await LoadCardsAsync();
        // Closing the demo window directly also ends the running tour.
        Closing += (_, _) =>
        {
            if (!_isTourDemo || IsClosingFromTourManager) return;
            try
            {
                if (App.Services?.GetService(typeof(PraxismanagerV2.ViewModels.MainViewModel)) is PraxismanagerV2.ViewModels.MainViewModel m && m.IsUltraTourActive)
                    m.EndUltraTourCommand.Execute(null);
            }
            catch { }
        };
    }

    /// <summary>Shows a step of the guided tour in the window.</summary>
    public Task ShowTourStepAsync(PraxismanagerV2.ViewModels.UltraTourStep step)
    {
        _status.Text = string.IsNullOrWhiteSpace(step.Title) ? step.Text : step.Title + ": " + step.Text;
        return Task.CompletedTask;
    }

    private Button MakeButton(string text, Func<Task> action)
    {
        var b = new Button { Content = text, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 3, 10, 3), IsEnabled = !_isTourDemo };
        b.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception ex) { _status.Text = "Fehler: " + ex.Message; }
        };
        return b;
    }

    private PassCardModel? SelectedCard => (_cardList.SelectedItem as PassCardRow)?.Card;

    private async Task LoadCardsAsync()
    {
        if (_isTourDemo)
        {
            _status.Text = "Demo: Karten werden in der Tour nicht gespeichert.";
            return;
        }
        _cards = await PassCardService.GetPassCardsForPatientAsync(_db, _patient.Id);
        var rows = new List<PassCardRow>();
        foreach (var c in _cards)
            rows.Add(new PassCardRow(c, $"{c.Title} · {c.CodeDisplayText} · {c.ProgressText} · {c.RemainingText}"));
        _cardList.ItemsSource = rows;
        if (rows.Count > 0) _cardList.SelectedIndex = 0;
        if (rows.Count == 0) _status.Text = "Noch keine Karte angelegt.";
    }

    private async Task CreateAsync()
    {
        if (!int.TryParse(_txtSessions.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int sessions) || sessions <= 0)
        {
            _status.Text = "Bitte eine gültige Zahl an Sitzungen eingeben.";
            return;
        }
        var card = new PassCardModel
        {
            PatientId = _patient.Id,
            Title = string.IsNullOrWhiteSpace(_txtTitle.Text) ? "10er-Karte" : _txtTitle.Text.Trim(),
            TotalSessions = sessions,
            CardType = _chkPrepaid.IsChecked == true ? PassCardModel.TypePrepaid : PassCardModel.TypePostpaidSeries
        };
        await PassCardService.SavePassCardAsync(_db, card);
        _status.Text = $"Karte „{card.Title}“ ({card.Code}) angelegt.";
        await LoadCardsAsync();
        if (card.IsPrepaid && AppDialog.Show("Jetzt die Vorkasse-Rechnung für diese Karte erstellen?", "Karte angelegt", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            OpenPrepaidInvoiceRequested = true;
            CreatedCardForInvoice = card;
            Close();
        }
    }

    private async Task RedeemAsync()
    {
        var card = SelectedCard;
        if (card == null) { _status.Text = "Bitte zuerst eine Karte wählen."; return; }
        var date = _appointment?.StartTime ?? DateTime.Now;
        var (success, message, _) = await PassCardService.RedeemSessionAsync(_db, card, _patient, date, _appointment);
        _status.Text = string.IsNullOrWhiteSpace(message) ? (success ? "Sitzung eingelöst." : "Einlösen nicht möglich.") : message;
        await LoadCardsAsync();
    }

    private async Task PrintAsync()
    {
        var card = SelectedCard;
        if (card == null) { _status.Text = "Bitte zuerst eine Karte wählen."; return; }
        string pdfPath = Path.Combine(Path.GetTempPath(), $"Karte_{card.Code}_{Guid.NewGuid():N}.pdf");
        await App.Services.GetRequiredService<IPdfGenerationService>().GeneratePassCardStampPdfAsync(card, _patient, pdfPath);
        Process.Start(new ProcessStartInfo(pdfPath) { UseShellExecute = true });
    }

    private async Task UndoAsync()
    {
        var card = SelectedCard;
        if (card == null) { _status.Text = "Bitte zuerst eine Karte wählen."; return; }
        bool ok = await PassCardService.UndoLastSessionAsync(_db, card);
        _status.Text = ok ? "Letzte Einlösung zurückgenommen." : "Es gibt keine Einlösung zum Zurücknehmen.";
        await LoadCardsAsync();
    }
}
