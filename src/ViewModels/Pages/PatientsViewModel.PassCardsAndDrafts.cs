/*
 * Commands for the patient page that stamp sessions on pass cards and series, and that open, edit
 * or discard invoice drafts. Both redeem commands first check CanSaveData and premium access, then
 * call PassCardService.RedeemSessionAsync, reload the patient and look the card up again by Id so
 * the snackbar shows fresh progress. When a postpaid series becomes completed while held drafts
 * exist, the user can create the collective invoice at once, followed by another reload. The draft
 * commands hand work to the InvoicesViewModel taken from App.Services and navigate to
 * InvoicesPage, or delete a draft from the database and from HeldInvoices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

using Wpf.Ui;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;

using PraxismanagerV2.Core;

using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        [RelayCommand]
        private async Task QuickRedeemPassCardAsync(PassCardModel? card)
        {
            if (!CanSaveData() || SelectedPatient == null) return;
            if (!CheckPassCardPremiumAccess()) return;

            // A passed card wins over PrimaryPassCard; if neither yields an active card, the pass
            // cards window opens and nothing is redeemed.
            var targetCard = card ?? PrimaryPassCard;
            if (targetCard == null || !targetCard.IsActive)
            {
                await OpenPassCardsWindowAsync();
                return;
            }

            var settings = GetPraxisSettings();
            // Redeems with today's date and no appointment; a non-null draft means the service
            // stored an invoice draft, which only extends the message text.
            var (entry, draft) = await PassCardService.RedeemSessionAsync(
                _databaseService, SelectedPatient, targetCard, DateTime.Today, null, "Sitzung", settings);

            // The reload rebuilds PatientPassCards, so the card is searched again by Id below; if
            // it is not found, the old instance supplies the text.
            await LoadPatientDataAsync(SelectedPatient.Id);

            var updatedCard = PatientPassCards.FirstOrDefault(c => c.Id == targetCard.Id) ?? targetCard;

            string draftMsg = draft != null ? " (Entwurf für Sammelrechnung hinterlegt)" : "";
            _snackbarService.Show("Sitzung abgestempelt",
                $"{updatedCard.Title}: {updatedCard.ProgressText} Sitzungen eingelöst{draftMsg}.",
                ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(4));

            // All three conditions must hold: a completed series that is postpaid and at least one
            // held draft to collect, otherwise no prompt appears.
            if (updatedCard.IsCompleted && updatedCard.IsPostpaidSeries && HeldInvoices.Any())
            {
                bool generateFinal = AppDialog.Show(
                    $"Alle {updatedCard.TotalSessions} Sitzungen der Serie „{updatedCard.Title}“ sind voll!\n\n" +
                    "Möchtest du jetzt direkt die Sammelrechnung aus den hinterlegten Entwürfen erstellen?",
                    "Serie vollständig – Sammelrechnung erstellen?",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

                if (generateFinal)
                {
                    await CreateSammelrechnungAsync();
                    // SelectedPatient is checked again because the awaited invoice creation runs
                    // between the first check and this reload.
                    if (SelectedPatient != null) await LoadPatientDataAsync(SelectedPatient.Id);
                }
            }
        }

        [RelayCommand]
        private async Task RedeemAppointmentOnPassCardAsync(PatientAppointmentDisplayModel appModel)
        {
            if (!CanSaveData() || SelectedPatient == null || appModel?.Appointment == null) return;
            if (!CheckPassCardPremiumAccess()) return;

            // Only active cards count; zero cards lead to a create prompt, more than one to the
            // pass cards window, so exactly one card is stamped automatically.
            var activeCards = PatientPassCards.Where(c => c.IsActive).ToList();
            if (!activeCards.Any())
            {
                bool openBuilder = AppDialog.Show(
                    $"Für {SelectedPatient.Vorname} {SelectedPatient.Nachname} ist aktuell noch keine aktive 5er-/10er-Karte oder Behandlungsserie hinterlegt.\n\n" +
                    "Möchtest du jetzt eine neue Karte/Serie anlegen?",
                    "Keine aktive Karte gefunden",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

                if (openBuilder) await OpenPassCardsWindowAsync();
                return;
            }

            if (activeCards.Count > 1)
            {
                await OpenPassCardsWindowAsync();
                return;
            }

            var targetCard = activeCards[0];

            // Bereits abgestempelt?
            bool alreadyDone = targetCard.Redemptions.Any(r => r.AppointmentId == appModel.Appointment.Id);
            // Matching redemptions by appointment Id keeps one appointment from being stamped
            // twice on the same card; for example a second click on the same appointment only
            // shows this info snackbar.
            if (alreadyDone)
            {
                _snackbarService.Show("Bereits abgestempelt", "Dieser Termin wurde bereits auf der Karte abgestempelt.",
                    ControlAppearance.Info, new SymbolIcon(SymbolRegular.Info24), TimeSpan.FromSeconds(3));
                return;
            }

            var settings = GetPraxisSettings();
            // Unlike the quick redeem, the session date is the appointment start time, the
            // appointment is linked, and its title, or "Sitzung" when null, names the session.
            var (entry, draft) = await PassCardService.RedeemSessionAsync(
                _databaseService, SelectedPatient, targetCard,
                appModel.Appointment.StartTime, appModel.Appointment,
                appModel.Appointment.Titel ?? "Sitzung", settings);

            await LoadPatientDataAsync(SelectedPatient.Id);

            var updatedCard = PatientPassCards.FirstOrDefault(c => c.Id == targetCard.Id) ?? targetCard;
            string draftMsg = draft != null ? " + Entwurf gespeichert" : "";
            _snackbarService.Show("Termin auf Karte abgestempelt",
                $"{updatedCard.Title}: Sitzung {updatedCard.ProgressText} eingelöst{draftMsg}.",
                ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(4));

            // Same completion check as in the quick redeem, run on the reloaded card.
            if (updatedCard.IsCompleted && updatedCard.IsPostpaidSeries && HeldInvoices.Any())
            {
                bool generateFinal = AppDialog.Show(
                    $"Alle {updatedCard.TotalSessions} Sitzungen der Serie „{updatedCard.Title}“ sind voll!\n\n" +
                    "Möchtest du jetzt direkt die Sammelrechnung erstellen?",
                    "Serie vollständig – Sammelrechnung erstellen?",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

                if (generateFinal)
                {
                    await CreateSammelrechnungAsync();
                    if (SelectedPatient != null) await LoadPatientDataAsync(SelectedPatient.Id);
                }
            }
        }

        [RelayCommand]
        private async Task CreateInvoiceFromDokuAsync(PatientNoteEntity doku)
        {
            if (!CanSaveData()) return;
            if (SelectedPatient == null || doku == null) return;

            var invoicesVm = App.Services.GetRequiredService<InvoicesViewModel>();
            // The invoice is prepared for the note's ZeitraumVon date, or its CreatedAt when
            // ZeitraumVon is null, before navigating to the invoices page.
            await invoicesVm.PrepareForPatientAsync(SelectedPatient, doku.ZeitraumVon ?? doku.CreatedAt);

            _navigationService.Navigate(typeof(InvoicesPage));
        }

        [RelayCommand]
        private async Task EditDraftAsync(InvoiceEntity? draft)
        {
            // Editing has no CanSaveData check here; a null draft simply does nothing.
            if (draft == null) return;
            var invoicesVm = App.Services.GetRequiredService<InvoicesViewModel>();
            await invoicesVm.EditDraftAsync(draft);
            _navigationService.Navigate(typeof(InvoicesPage));
        }

        [RelayCommand]
        private async Task DeleteDraftAsync(InvoiceEntity? draft)
        {
            if (!CanSaveData()) return;
            if (draft == null) return;
            bool doDelete = AppDialog.Show($"Möchtest du diesen Entwurf vom {draft.BehandlungsDatum:dd.MM.yyyy} wirklich verwerfen?",
                "Verwerfen", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            if (doDelete)
            {
                // The database delete is awaited first; the draft is then removed from
                // HeldInvoices only if that list holds this instance.
                await _databaseService.DeleteInvoiceAsync(draft);
                if (HeldInvoices.Contains(draft)) HeldInvoices.Remove(draft);
            }
        }
    }
}
