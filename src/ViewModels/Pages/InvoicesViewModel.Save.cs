/*
 * Saves the invoice being edited on the invoices page, then produces its documents and resets the
 * form. SaveInvoiceAsync checks the input and fixes the invoice date and number. For pass-card
 * invoices it puts a booking code into ZusatzText first. SaveInvoiceInternalAsync then copies the
 * page state and practice, profile and location snapshot data onto SelectedInvoice and stores it
 * with its items. The card, PDF, optional XRechnung XML, billed appointments and email offer come
 * after that, because they need the saved invoice's Id and final number. UpdateTaxDependentTexts
 * rewrites date-header rows and ZusatzText for the active tax exemption.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class InvoicesViewModel : ObservableObject
    {
                /// <summary>
                /// The toolkit generates a SaveInvoiceCommand from this method and drops the Async
                /// suffix; the whole save-and-output sequence runs from that command.
                /// </summary>
                [RelayCommand]
        private async Task SaveInvoiceAsync()
        {
            // If CanSaveData fails, the method returns without a message.
            if (!CanSaveData()) return;

            // Selected-Patient auflösen (falls TokenBox nur Button genutzt hat)
            TryResolvePatientFromSearchText();
            // The patient check comes after TryResolvePatientFromSearchText, so a patient that was
            // only typed into the search box still counts.
            if (SelectedPatient == null) { _snackbarService.Show("Fehler", "Bitte wähle einen Patienten aus.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24, 14), TimeSpan.FromSeconds(3)); return; }

            // This is the same object as SelectedInvoice, so every change below applies to the
            // selected invoice directly.
            var invoiceToSave = SelectedInvoice;
            // Held-back invoices, and invoices with a blank or ENTWURF-prefixed number, are
            // re-dated to today; a finalized number keeps its original date.
            if (invoiceToSave.IsZurueckgehalten || string.IsNullOrWhiteSpace(invoiceToSave.RechnungsNummer) || invoiceToSave.RechnungsNummer.StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase))
                invoiceToSave.RechnungsDatum = System.DateTime.Today;
            // The ICD search is tied to the invoice year, which is set from the date just fixed
            // above.
            IcdSearch.CurrentInvoiceYear = invoiceToSave.RechnungsDatum.Year;

            // A real number is drawn only for blank or draft numbers, so a held-back invoice that
            // already has a real number keeps it.
            if (string.IsNullOrWhiteSpace(invoiceToSave.RechnungsNummer) || invoiceToSave.RechnungsNummer.StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase))
            {
                // Prefix choice: a selected non-MAIN profile supplies its own prefix. With MAIN or
                // no profile, the invoice's own ProfilId profile is used. Example: MAIN selected
                // and the invoice's profile has prefix "PT", so the number gets "PT".
                string profilePrefix = SelectedProfile?.InvoicePrefix ?? "RE";
                if (SelectedProfile == null || SelectedProfile.Id == "MAIN")
                {
                    profilePrefix = AvailableProfiles.FirstOrDefault(p => p.Id == invoiceToSave.ProfilId)?.InvoicePrefix ?? "RE";
                }
                // A prefix starting with ENTWURF would produce a number that the check above
                // treats as a draft again on the next save, so "RE" replaces it, just as it
                // replaces a blank prefix.
                if (string.IsNullOrWhiteSpace(profilePrefix) || profilePrefix.Trim().StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase)) profilePrefix = "RE";
                invoiceToSave.RechnungsNummer = await _databaseService.GetNextInvoiceNumberAsync(profilePrefix);
            }
            
            // Saving always releases the held-back state.
            invoiceToSave.IsZurueckgehalten = false;
            // Wichtig: Karten-/Terminalzahlung gilt als direkt beglichen. Sonst entstehen tote Zahlungsoptionen
            // und spätere Terminal-Referenzen werden als falscher Modus gewertet.
            if (Helpers.InvoiceSnapshotHelper.IsCardPayment(invoiceToSave.Zahlart) && invoiceToSave.BetragBezahlt <= 0)
            {
                // Only a card payment with nothing paid yet is set to the full TotalBrutto, dated
                // on the invoice date; any positive amount already entered stays as it is.
                invoiceToSave.BetragBezahlt = TotalBrutto;
                invoiceToSave.ZahlungsDatum = invoiceToSave.RechnungsDatum;
            }
            // Assigning the same reference raises no change notification, so it is raised
            // explicitly to refresh the bindings.
            SelectedInvoice = invoiceToSave;
            OnPropertyChanged(nameof(SelectedInvoice));

            // The card is prepared before the save so that its code line is already in ZusatzText
            // when SaveInvoiceInternalAsync copies that text onto the invoice.
            PassCardModel? preparedPassCard = null;
            if (IsPassCardInvoice && SelectedPatient != null)
            {
                try
                {
                    // An existing card waiting to be reused is preferred; otherwise a new prepaid
                    // card for the patient is built.
                    var prepared = _pendingExistingPassCard ?? new PassCardModel
                    {
                        PatientId = SelectedPatient.Id,
                        BillingMode = PassCardBillingMode.Prepaid,
                        CreatedAt = DateTime.Now
                    };
                    preparedPassCard = prepared;

                    // A code is generated only when the card has none, so a reused card keeps its
                    // code.
                    if (string.IsNullOrWhiteSpace(preparedPassCard.Code))
                        preparedPassCard.Code = await PassCardService.EnsureUniqueCodeAsync(_databaseService, null);

                    // The marker check keeps the code line from being added twice when the same
                    // invoice is saved again.
                    if (!string.IsNullOrWhiteSpace(preparedPassCard.Code) && !ZusatzText.Contains("Online-Buchungscode:", StringComparison.OrdinalIgnoreCase))
                    {
                        var codeLine = "Online-Buchungscode: " + preparedPassCard.Code;
                        // The line is appended after the trimmed existing text, or becomes the
                        // whole text if ZusatzText is blank.
                        ZusatzText = string.IsNullOrWhiteSpace(ZusatzText) ? codeLine : ZusatzText.TrimEnd() + "\n" + codeLine;
                    }
                }
                catch { }
            }

            // After this call SelectedInvoice has the Id and data that the card, PDF and XML below
            // read.
            await SaveInvoiceInternalAsync();

            if (IsPassCardInvoice && SelectedPatient != null)
            {
                try
                {
                    // preparedPassCard is null if the preparation above threw before assigning it;
                    // the fallbacks then build the card here.
                    var card = preparedPassCard ?? _pendingExistingPassCard ?? new PassCardModel
                    {
                        PatientId = SelectedPatient.Id,
                        BillingMode = PassCardBillingMode.Prepaid,
                        CreatedAt = DateTime.Now
                    };
                    card.PatientId = SelectedPatient.Id;
                    // A card has at least two sessions. Example: PassCardTotalSessions 1 gives 2
                    // and the default title "2er-Karte".
                    card.TotalSessions = Math.Max(2, PassCardTotalSessions);
                    card.Title = string.IsNullOrWhiteSpace(PassCardTitle) ? $"{card.TotalSessions}er-Karte" : PassCardTitle.Trim();
                    card.PrepaidInvoiceId = SelectedInvoice.Id;
                    card.PrepaidInvoiceNumber = SelectedInvoice.RechnungsNummer;
                    card.PrepaidTotalPrice = SelectedInvoice.SummeBrutto;
                    card.Diagnose = SelectedInvoice.Diagnose ?? string.Empty;
                    card.ProfilId = SelectedInvoice.ProfilId ?? "MAIN";
                    // The ADD_BUTTON row is left out of the card's items.
                    card.Items = CurrentInvoiceItems
                        .Where(i => i.Ziffer != "ADD_BUTTON")
                        .Select(i => new PassCardItemModel
                        {
                            Ziffer = i.Ziffer,
                            LeistungText = i.LeistungText,
                            Menge = i.Menge,
                            Faktor = i.Faktor,
                            Einzelpreis = i.Einzelpreis
                        }).ToList();

                    await PassCardService.SavePassCardAsync(_databaseService, card);

                    // The first session is redeemed only on a card with no sessions used yet, so
                    // re-saving does not redeem again.
                    if (PassCardRedeemFirstImmediately && card.UsedSessions == 0)
                    {
                        await PassCardService.RedeemSessionAsync(
                            _databaseService,
                            SelectedPatient,
                            card,
                            SelectedInvoice.BehandlungsDatum,
                            _appliedAppointments.FirstOrDefault(),
                            "1. Sitzung bei Rechnungserstellung",
                            GetPraxisSettings());
                    }
                }
                catch (Exception ex)
                {
                    // Returning here leaves the invoice saved, but no PDF is made, no appointment
                    // is marked billed and the form is not reset.
                    _snackbarService.Show("Fehler", $"Die Karte konnte nicht gespeichert werden: {ex.Message}", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24, 14), TimeSpan.FromSeconds(5));
                    return;
                }
            }

            // Companion-Karte sofort aktualisieren: verbrauchte Karten verschwinden,
            // neue Karte mit Online-Buchungscode kommt ohne manuelles Aktualisieren sichtbar.
            Services.CompanionRemoteService.RefreshCompanionIfActiveAsync(_databaseService, SelectedPatient);

            // Immer in eine temporäre Datei schreiben.
            string tempPath = Helpers.FileSecurityHelper.GetTempFilePathForInvoice(SelectedInvoice.RechnungsNummer);
            // xmlPath stays empty unless an XRechnung file is written; the email step relies on
            // this.
            string xmlPath = string.Empty;

            try 
            {
                // The item list is copied once, so the PDF and the XML are built from the same
                // rows.
                var items = CurrentInvoiceItems.ToList(); 
                await _pdfService.GeneratePdfFromDataAsync(SelectedInvoice, SelectedPatient, items, tempPath, false, false);

                if (IsB2bInvoice)
                {
                    // The XML goes to the system temp folder, named after the invoice number.
                    xmlPath = Path.Combine(Path.GetTempPath(), SelectedInvoice.RechnungsNummer + "_XRechnung.xml");
                    await _pdfService.GenerateXRechnungXmlAsync(SelectedInvoice, SelectedPatient, items, xmlPath);
                }

                if (OpenPdfAfterSaveInvoice)
                {
                    // UseShellExecute opens the PDF in the system's default program for the file
                    // type.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true });
                }
            }
            catch (IOException)
            {
                // An IOException here is reported as the file being open in another program. The
                // invoice is already saved, but its appointments stay unbilled and the form keeps
                // its data.
                _snackbarService.Show("Datei wird verwendet", $"Die Rechnung {SelectedInvoice.RechnungsNummer} ist noch in einem anderen Programm geöffnet. Bitte schließe sie.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24, 14), TimeSpan.FromSeconds(5));
                return; 
            }
            catch (Exception ex) 
            { 
                _snackbarService.Show("Fehler beim Erstellen", $"Das Dokument konnte nicht erstellt werden: {ex.Message}", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24, 14), TimeSpan.FromSeconds(5)); 
                return; 
            }

            // Appointments are marked billed only after the documents were created without error.
            foreach (var app in _appliedAppointments)
            {
                app.IsAbgerechnet = true;
                await _databaseService.SaveAppointmentAsync(app);
            }

            // Email is offered only when the patient has an address; otherwise only a success
            // snackbar is shown.
            if (!string.IsNullOrWhiteSpace(SelectedPatient.Email))
            {
                var askResult = AppDialog.Show($"Möchtest du diese Rechnung jetzt direkt per E-Mail an {SelectedPatient.Email} senden?\n\n(Das E-Mail Fenster öffnet sich, wo du die Verschlüsselung und den Text anpassen kannst)", "Rechnung versenden", MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                if (askResult == MessageBoxResult.Yes)
                {
                    // The preview window is a WPF window, so it is created and shown on the UI
                    // thread through the dispatcher.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => 
                    {
                        var settings = GetPraxisSettings();
                        var attachments = new List<string> { tempPath };
                        // The XML is attached only for B2B invoices whose file really exists.
                        bool hasXml = IsB2bInvoice && !string.IsNullOrWhiteSpace(xmlPath) && File.Exists(xmlPath);
                        if (hasXml) attachments.Add(xmlPath);

                        var (defaultSubject, defaultBody) = Helpers.InvoiceEmailTemplateHelper.BuildInvoiceEmail(settings, SelectedPatient, SelectedInvoice, hasXml, true);

                        try
                        {
                            var previewWindow = new EmailPreviewWindow(_databaseService, _pdfService, _emailService);
                            previewWindow.LoadDraft(SelectedPatient.Id, SelectedPatient.Email, defaultSubject, defaultBody, attachments, "", null);
                            previewWindow.Owner = System.Windows.Application.Current.MainWindow;
                            // ShowDialog blocks until the email window closes, so the form reset
                            // below comes after that.
                            previewWindow.ShowDialog();
                        }
                        catch (Exception ex)
                        {
                            AppDialog.Show("Das E-Mail Fenster konnte nicht geöffnet werden.\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    });
                }
                else
                {
                    _snackbarService.Show("Gespeichert", $"Rechnung {SelectedInvoice.RechnungsNummer} erfolgreich gespeichert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24, 14), TimeSpan.FromSeconds(3));
                }
            }
            else
            {
                 _snackbarService.Show("Gespeichert", $"Rechnung {SelectedInvoice.RechnungsNummer} erfolgreich in der Datenbank gespeichert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24, 14), TimeSpan.FromSeconds(3));
            }

            // A fresh invoice is started and the lists are reloaded; this runs only when every
            // step above succeeded.
            await CreateNewInvoiceAsync();
            await LoadDataAsync();
        }

        
        /// <summary>
        /// Copies the page state onto SelectedInvoice, freezes the practice data at this moment and
        /// stores the invoice with its items. SelectedInvoice and SelectedPatient must be set.
        /// </summary>
        private async Task SaveInvoiceInternalAsync()
        {
            SelectedInvoice.PatientId = SelectedPatient.Id;
            SelectedInvoice.EmpfaengerAnschrift = AnzeigeAnschrift;
            SelectedInvoice.ZusatzText = ZusatzText;
            // anrede is only the title with a trailing space. Example: "Dr." gives "Dr. Anna
            // Muster"; with no title the name is just trimmed.
            var anrede = !string.IsNullOrWhiteSpace(SelectedPatient.Titel) ? SelectedPatient.Titel + " " : "";
            SelectedInvoice.LeistungsempfaengerName = (anrede + SelectedPatient.Vorname + " " + SelectedPatient.Nachname).Trim();
            
            // Same date rule as in SaveInvoiceAsync, with an explicit notification so the UI shows
            // the new date.
            if (SelectedInvoice.IsZurueckgehalten || string.IsNullOrWhiteSpace(SelectedInvoice.RechnungsNummer) || SelectedInvoice.RechnungsNummer.StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase)) 
            { 
                SelectedInvoice.RechnungsDatum = System.DateTime.Today; 
                OnPropertyChanged(nameof(SelectedInvoice)); 
            }
            
            SelectedInvoice.SummeNetto = TotalNetto;
            SelectedInvoice.SummeMwSt = TotalVat;
            SelectedInvoice.SummeBrutto = TotalBrutto;
            
            // Euro and percent signs are stripped and the rest is parsed with the current culture.
            // "10 %" gives 10, and text that cannot be parsed gives 0. IsRabattProzent decides how
            // the value is read.
            decimal rawRabatt = decimal.TryParse(RabattEingabe.Replace("€", "").Replace("%", "").Trim(), out decimal r) ? r : 0;
            SelectedInvoice.RabattWert = rawRabatt;
            SelectedInvoice.IsRabattProzent = IsRabattProzent;
            
            SelectedInvoice.IsB2b = IsB2bInvoice; 
            SelectedInvoice.HideBehandlungsdatum = HideBehandlungsdatum;

            var allSettings = GetPraxisSettings();
            // This is null when there are no extra profiles or none matches the invoice's
            // ProfilId; then every snapshot field takes the practice default.
            var matchingProfile = allSettings.ZusatzProfile?.FirstOrDefault(p => p.Id == SelectedInvoice.ProfilId);

            // Each field takes the profile value only if the profile has different data and that
            // field is not blank; otherwise it takes the practice value. So one blank profile
            // field falls back alone.
            SelectedInvoice.Snapshot_PraxisName = matchingProfile != null && matchingProfile.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(matchingProfile.PraxisName) ? matchingProfile.PraxisName : allSettings.PraxisName;
            SelectedInvoice.Snapshot_PraxisZusatz = matchingProfile != null && matchingProfile.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(matchingProfile.PraxisZusatz) ? matchingProfile.PraxisZusatz : allSettings.PraxisZusatz;
            SelectedInvoice.Snapshot_Strasse = matchingProfile != null && matchingProfile.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(matchingProfile.Strasse) ? matchingProfile.Strasse : allSettings.Strasse;
            SelectedInvoice.Snapshot_PlzOrt = matchingProfile != null && matchingProfile.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(matchingProfile.PlzOrt) ? matchingProfile.PlzOrt : allSettings.PlzOrt;
            SelectedInvoice.Snapshot_Telefon = matchingProfile != null && matchingProfile.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(matchingProfile.Telefon) ? matchingProfile.Telefon : allSettings.Telefon;
            
            // The location check comes after the profile values, so a location that puts its
            // address on invoices wins over both, field by field, for non-blank values.
            if (!string.IsNullOrWhiteSpace(SelectedInvoice.LocationId) && allSettings.Locations != null)
            {
                var location = allSettings.Locations.FirstOrDefault(l => string.Equals(l.Id, SelectedInvoice.LocationId, StringComparison.OrdinalIgnoreCase));
                if (location != null && location.UseLocationAddressOnInvoice)
                {
                    if (!string.IsNullOrWhiteSpace(location.Strasse)) SelectedInvoice.Snapshot_Strasse = location.Strasse;
                    if (!string.IsNullOrWhiteSpace(location.PlzOrt)) SelectedInvoice.Snapshot_PlzOrt = location.PlzOrt;
                    if (!string.IsNullOrWhiteSpace(location.Telefon)) SelectedInvoice.Snapshot_Telefon = location.Telefon;
                }
            }
            // Bank and PayPal data come only from the profile or the practice, never from the
            // location.
            SelectedInvoice.Snapshot_Iban = matchingProfile != null && matchingProfile.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(matchingProfile.Iban) ? matchingProfile.Iban : allSettings.Iban;
            SelectedInvoice.Snapshot_Bic = matchingProfile != null && matchingProfile.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(matchingProfile.Bic) ? matchingProfile.Bic : allSettings.Bic;

            SelectedInvoice.Snapshot_PayPalMeName = matchingProfile != null && matchingProfile.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(matchingProfile.PayPalMeName) ? matchingProfile.PayPalMeName : allSettings.PayPalMeName;
            SelectedInvoice.Snapshot_Inhaber = allSettings.Inhaber;

            // Ultra-Status sperren (nur für berechtigte Ersteller!)
            if (PraxismanagerV2.Core.AppSession.IsUltra && PraxismanagerV2.Core.AppSession.CurrentUser != null)
            {
                // The role defaults to "Behandler", and the name uses the display name, or the
                // username if that is blank.
                SelectedInvoice.Snapshot_DocumentRole = PraxismanagerV2.Core.AppSession.CurrentUser.DocumentRole ?? "Behandler";
                SelectedInvoice.Snapshot_DocumentName = !string.IsNullOrWhiteSpace(PraxismanagerV2.Core.AppSession.CurrentUser.DisplayName) ? PraxismanagerV2.Core.AppSession.CurrentUser.DisplayName : PraxismanagerV2.Core.AppSession.CurrentUser.Username;
                SelectedInvoice.Snapshot_HideDocumentRole = PraxismanagerV2.Core.AppSession.CurrentUser.HideOnDocuments;
            }
            else
            {
                // Normale Benutzer (Free / Pro) sehen nichts
                SelectedInvoice.Snapshot_DocumentRole = string.Empty;
                // These fields are cleared so that values from an earlier save by another user do
                // not stay on the invoice.
                SelectedInvoice.Snapshot_DocumentName = string.Empty;
                SelectedInvoice.Snapshot_HideDocumentRole = false;
            }
            
            // === Dynamische Rechnungstexte ===
            SelectedInvoice.Snapshot_Einleitungstext = allSettings.RechnungstextEinleitung;
            
            // Closing text by payment type: PayPal gets its own text. Kreditkarte uses the
            // credit-card text when one is set, and other cards or a blank credit text use the EC
            // text. Every other payment type gets the transfer text.
            string applyPaymentText = "";
            if (string.Equals(SelectedInvoice.Zahlart, "PayPal", StringComparison.OrdinalIgnoreCase))
            {
                applyPaymentText = allSettings.RechnungstextPayPal;
            }
            else if (Helpers.InvoiceSnapshotHelper.IsCardPayment(SelectedInvoice.Zahlart))
            {
                applyPaymentText = (string.Equals(SelectedInvoice.Zahlart, "Kreditkarte", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(allSettings.RechnungstextCreditCard))
                    ? allSettings.RechnungstextCreditCard
                    : allSettings.RechnungstextEcCard;
            }
            else if (SelectedInvoice.Zahlart == "Rechnung" || SelectedInvoice.Zahlart == "Überweisung")
            {
                applyPaymentText = allSettings.RechnungstextUeberweisung;
            }
            else
            {
                applyPaymentText = allSettings.RechnungstextUeberweisung; // Default
            }

            // If the chosen text is blank, the general Rechnungstext is used.
            if (string.IsNullOrWhiteSpace(applyPaymentText))
                applyPaymentText = allSettings.Rechnungstext; // Fallback altes Feld

            SelectedInvoice.Snapshot_Schlusstext = applyPaymentText;

            SelectedInvoice.Snapshot_Kundennummer = SelectedPatient.Kundennummer;

            // Formal address is used when the practice standard is "Sie" or the patient is marked
            // always formal. Example: female, title "Dr.", surname Muster gives "Sehr geehrte Frau
            // Dr. Muster"; informal gives "Hallo" and the first name.
            bool useSie = allSettings.StandardAnsprache == "Sie" || SelectedPatient.AlwaysFormal;
            string anredeText = "";
            if (useSie)
            {
                if (SelectedPatient.Geschlecht == "Weiblich") anredeText = "Sehr geehrte Frau " + anrede + SelectedPatient.Nachname;
                else if (SelectedPatient.Geschlecht == "Männlich") anredeText = "Sehr geehrter Herr " + anrede + SelectedPatient.Nachname;
                else anredeText = "Sehr geehrte(r) " + anrede + SelectedPatient.Nachname;
            }
            else { anredeText = "Hallo " + SelectedPatient.Vorname; }
            SelectedInvoice.Snapshot_Anrede = anredeText;

            var itemsToSave = CurrentInvoiceItems.ToList();
            // The invoice and a copy of the current rows are stored together.
            await _databaseService.SaveInvoiceAsync(SelectedInvoice, itemsToSave);
        }

        /// <summary>
        /// Brings date-header texts in line with the tax exemption. A non-blank taxOverride wins
        /// over the invoice's UmsatzsteuerBefreiung, and with neither the empty string is used.
        /// </summary>
        public void UpdateTaxDependentTexts(string? taxOverride = null)
        {
            string activeTax = string.IsNullOrWhiteSpace(taxOverride) ? (SelectedInvoice?.UmsatzsteuerBefreiung ?? string.Empty) : taxOverride;

            foreach (var item in CurrentInvoiceItems)
            {
                // Only rows with the code TERMIN or a single space are date headers; all other
                // rows are left alone.
                if (item.Ziffer == "TERMIN" || item.Ziffer == " ")
                {
                    // ApplyVat wird als Trigger-Wert (1 oder 0) übergeben.
                    string cleanedText = Views.Windows.CreateSammelrechnungWindow.NormalizeDateHeaderText(item.LeistungText, activeTax, ApplyVat ? 1m : 0m);
                    // The text is written only when normalization changed it, so unchanged rows
                    // are not reassigned.
                    if (!string.Equals(item.LeistungText, cleanedText, StringComparison.Ordinal))
                    {
                        item.LeistungText = cleanedText;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(ZusatzText))
            {
                // ZusatzText gets the same normalization with the same tax value and VAT trigger
                // as the rows.
                string cleanedZusatz = Views.Windows.CreateSammelrechnungWindow.NormalizeDateHeaderText(ZusatzText, activeTax, ApplyVat ? 1m : 0m);
                if (!string.Equals(ZusatzText, cleanedZusatz, StringComparison.Ordinal))
                {
                    ZusatzText = cleanedZusatz;
                }
            }
        }
    }
}
