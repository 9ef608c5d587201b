/*
 * Resolves a pending online booking. The constructor parses the appointment's notes and title into
 * read-only fields, then scores every known patient against the submitted name, e-mail, birth date
 * and phone to preselect a likely match. The user links an existing patient from a filterable
 * combo box, creates a new one, or deletes the booking, and the caller reads Result and
 * SelectedPatient after the dialog closes. _allPatients is sorted once and serves as the combo's
 * items, as the input to matching and as the lookup for typed names. Rb_Changed keeps the combo's
 * enabled state in step with the radio buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Views.Windows
{
    /// <summary>
    /// Beantwortung einer frischen Online-Buchungsanfrage: existierenden Patienten verknüpfen oder einen neuen
    /// anlegen. Passen der eingereichte Name / die E-Mail / das Geburtsdatum auf einen schon vorhandenen Patienten
    /// (die Telefonnummer zählt ergänzend), wird dieser vorausgewählt (Patientenabgleich).
    /// </summary>
    public partial class BookingAssignWindow : Wpf.Ui.Controls.FluentWindow
    {
        public enum BookingAssignResult { Cancel, CreateNew, AssignExisting, Delete }

        /// <summary>
        /// Starts as Cancel and only the button handlers change it, so closing the window any other
        /// way also reports Cancel.
        /// </summary>
        public BookingAssignResult Result { get; private set; } = BookingAssignResult.Cancel;
        /// <summary>
        /// Set only when Result is AssignExisting and null for every other outcome.
        /// </summary>
        public PatientEntity? SelectedPatient { get; private set; }

        private readonly List<PatientEntity> _allPatients;

        public BookingAssignWindow(AppointmentDisplayModel model, IEnumerable<PatientEntity> patients)
        {
            InitializeComponent();

            // The main window is skipped as owner when this dialog is itself the main window,
            // because WPF does not let a window own itself.
            if (System.Windows.Application.Current?.MainWindow != null && System.Windows.Application.Current.MainWindow != this)
            {
                this.Owner = System.Windows.Application.Current.MainWindow;
            }

            // A null collection becomes an empty list, which makes matching return at once.
            // Non-archived patients sort first because false orders before true, then by last name
            // and first name.
            _allPatients = (patients ?? Enumerable.Empty<PatientEntity>()).OrderBy(p => p.IsArchived).ThenBy(p => p.Nachname).ThenBy(p => p.Vorname).ToList();
            cmbPatients.ItemsSource = _allPatients;

            var a = model.Appointment;

            // Buchungsdetails aus den hinterlegten Notizen extrahieren
            string pName = "", pEmail = "", pPhone = "", pBirthdate = "", pWhy = "", pLog = "";
            // Each known prefix fills one field, and unknown lines are ignored. The Substring
            // length equals the prefix length, and Trim also strips the \r left over from
            // splitting on \n. A missing line leaves its field empty.
            if (!string.IsNullOrEmpty(a.Notizen))
            {
                var lines = a.Notizen.Split('\n');
                foreach (var line in lines)
                {
                    if      (line.StartsWith("Patient:"))       pName      = line.Substring(8).Trim();
                    else if (line.StartsWith("E-Mail:"))        pEmail     = line.Substring(7).Trim();
                    else if (line.StartsWith("Tel:"))           pPhone     = line.Substring(4).Trim();
                    else if (line.StartsWith("Geburtsdatum:"))  pBirthdate = line.Substring(13).Trim();
                    else if (line.StartsWith("Grund:"))         pWhy       = line.Substring(6).Trim();
                    else if (line.StartsWith("--- LOG ---"))    pLog       = string.Join("\n", lines.SkipWhile(l => !l.StartsWith("--- LOG ---")).Skip(1));
                }
            }

            // Vorgangsnummer & sauberer Titel
            string vorgangNr = "";
            // Example: the title "[#A7] Online: Massage" gives idxHash 0 and idxBrack 4, so
            // vorgangNr is Substring(2, 2) = "A7". idxOnline is 6, so cleanTitle is Substring(14)
            // = "Massage". If there is no "]" after "[#", the number stays empty and the field
            // shows only "#".
            string cleanTitle = a.Titel ?? "";
            int idxHash = a.Titel?.IndexOf("[#") ?? -1;
            int idxBrack = a.Titel?.IndexOf("]") ?? -1;
            if (idxHash >= 0 && idxBrack > idxHash)
            {
                vorgangNr = a.Titel.Substring(idxHash + 2, idxBrack - idxHash - 2);
            }
            int idxOnline = a.Titel?.IndexOf("Online: ") ?? -1;
            if (idxOnline >= 0)
            {
                cleanTitle = a.Titel.Substring(idxOnline + 8);
            }

            txtVorgangNr.Text  = "#" + vorgangNr;
            // Day and month names come from the current culture, because no format provider is
            // passed.
            txtDate.Text       = a.StartTime.ToString("dddd, dd. MMMM yyyy – HH:mm 'Uhr'");
            txtService.Text    = cleanTitle;
            txtPatientName.Text= pName;
            txtEmail.Text      = pEmail;
            txtPhone.Text      = pPhone;
            txtBirthdate.Text  = pBirthdate;
            txtGrund.Text      = pWhy;
            
            // The reason panel is shown only when a non-blank reason was submitted.
            pnlGrund.Visibility = string.IsNullOrWhiteSpace(pWhy) ? Visibility.Collapsed : Visibility.Visible;
            
            txtCreatedAt.Text  = a.CreatedAt.ToString("dd.MM.yyyy HH:mm");
            
            // Log aufbereiten (Marker [MSEVT:...] entfernen)
            txtLog.Text        = Regex.Replace(pLog, @"^[ \t]*\[MSEVT:[^\]]*\][ \t]*\r?\n?", string.Empty, RegexOptions.Multiline);

            // The handlers are attached after the fields are filled, so checking rbExistingPatient
            // during matching already goes through Rb_Changed.
            rbNewPatient.Checked += Rb_Changed;
            rbExistingPatient.Checked += Rb_Changed;

            // Runs last because it sets the combo selection, the radio button and the banner
            // texts.
            ApplySmartPatientSuggestion(pName, pEmail, pPhone, pBirthdate);
        }

        /// <summary>
        /// Patientenabgleich: sucht einen vorhandenen Patienten, der zu Name / E-Mail / Geburtsdatum / Telefonnummer aus
        /// der Online-Buchung passt, und wählt ihn vorab aus (man kann gezielt auf einen anderen Patienten wechseln — z. B.
        /// bei gleichem Namen oder derselben E-Mail (Familienmitglied).
        /// </summary>
        private void ApplySmartPatientSuggestion(string patientName, string email, string phone, string birthdate)
        {
            if (_allPatients.Count == 0)
            {
                return;
            }

            // Collapses runs of spaces, so "  Anna   Muster " becomes "Anna Muster" and extra
            // spacing does not block a match.
            static string NormName(string s) => string.Join(" ", (s ?? string.Empty).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
            // Keeps digits only and turns a German country prefix into a leading 0. Example: "+49
            // 171 2345678" gives the digits "491712345678", which have length 12 (more than 8), so
            // the result is "01712345678".
            static string NormPhone(string s)
            {
                if (string.IsNullOrWhiteSpace(s)) return string.Empty;
                var d = new string(s.Where(char.IsDigit).ToArray());
                if (d.StartsWith("0049") && d.Length > 8) d = "0" + d.Substring(4);
                else if (d.StartsWith("49") && d.Length > 8) d = "0" + d.Substring(2);
                return d;
            }

            var subName     = NormName(patientName);
            var subEmail    = (email ?? string.Empty).Trim();
            var subPhone    = NormPhone(phone);
            DateTime? subBirthdate = null;
            // Tries the fixed formats first, then general de-DE parsing. An unparsable date leaves
            // subBirthdate null, so the birth date can neither match nor conflict.
            if (!string.IsNullOrWhiteSpace(birthdate))
            {
                var culture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
                if (DateTime.TryParseExact(birthdate.Trim(), new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd" }, culture, System.Globalization.DateTimeStyles.None, out var dt))
                {
                    subBirthdate = dt.Date;
                }
                else if (DateTime.TryParse(birthdate.Trim(), culture, System.Globalization.DateTimeStyles.None, out var dt2))
                {
                    subBirthdate = dt2.Date;
                }
            }

            PatientEntity? best = null;
            int bestScore = 0;
            // Records whether the current best is an accepted match rather than a hint based on
            // e-mail alone.
            bool nameEmailPhoneOrBdMatch = false;
            var bestReasons = new List<string>();

            foreach (var p in _allPatients)
            {
                var pName = NormName(p.Vorname + " " + p.Nachname);
                var pNameSwapped = NormName(p.Nachname + " " + p.Vorname);
                var nameMatch = !string.IsNullOrWhiteSpace(subName) && (
                    string.Equals(pName, subName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(pNameSwapped, subName, StringComparison.OrdinalIgnoreCase));

                var emailMatch = !string.IsNullOrWhiteSpace(subEmail) && !string.IsNullOrWhiteSpace(p.Email)
                    && string.Equals(p.Email.Trim(), subEmail, StringComparison.OrdinalIgnoreCase);

                var birthdateMatch = subBirthdate.HasValue && p.Geburtstag.HasValue && p.Geburtstag.Value.Date == subBirthdate.Value.Date;
                // A conflict exists only when both dates are known and differ. If either date is
                // missing, there is neither a match nor a conflict.
                var wrongBirthdateMatch = subBirthdate.HasValue && p.Geburtstag.HasValue && p.Geburtstag.Value.Date != subBirthdate.Value.Date;

                var pPhone = NormPhone(!string.IsNullOrWhiteSpace(p.Mobiltelefon) ? p.Mobiltelefon : p.KontaktInfo);
                // The patient's number comes from Mobiltelefon, or from KontaktInfo when that is
                // blank. Fewer than 6 submitted digits never match, so short fragments cannot link
                // patients.
                var phoneMatch = subPhone.Length >= 6 && subPhone == pPhone;

                // Gewichtung: E-Mail ist eindeutig (4), Name (4), Geburtsdatum (4), Telefon (1).
                int score = (emailMatch ? 4 : 0) + (nameMatch ? 4 : 0) + (birthdateMatch ? 4 : 0) + (phoneMatch ? 1 : 0);

                // Skips patients who share nothing with the submission, including a patient whose
                // only shared detail is a phone that fails the length check.
                if (score == 0) continue;

                // Akzeptanzkriterium: 
                // 1. Zwei der Schlüssel Name, E-Mail und Geburtsdatum stimmen überein.
                // 2. Name stimmt überein und das Geburtsdatum widerspricht nicht.
                // 3. Nur die E-Mail stimmt überein und es wurde kein Name angegeben.
                // NICHT: Name stimmt, aber Geburtsdatum stimmt NICHT (ohne gleiche E-Mail) -> neuen Patienten anlegen!
                // Stimmt nur die E-Mail, wird der Patient lediglich als Hinweis vorgeschlagen.
                if (!(nameMatch && wrongBirthdateMatch && !birthdateMatch && !emailMatch))
                {
                    bool acceptable = (nameMatch && birthdateMatch) || (nameMatch && emailMatch) || (emailMatch && birthdateMatch);
                    
                    if (!acceptable)
                    {
                        // The name alone is accepted only when a birth date is missing on one
                        // side. The e-mail alone is accepted only when no name was submitted;
                        // otherwise it remains a hint.
                        if (nameMatch && !wrongBirthdateMatch) acceptable = true;
                        else if (emailMatch) acceptable = string.IsNullOrWhiteSpace(subName);
                    }

                    if (acceptable || emailMatch)
                    {
                        // Sichere Treffer vor reinen E-Mail-Hinweisen; sonst höheren Score bevorzugen; bei gleichen Punkten einen nicht-archivierten Patienten.
                        if ((acceptable && !nameEmailPhoneOrBdMatch) ||
                            (acceptable == nameEmailPhoneOrBdMatch && (score > bestScore || (score == bestScore && best != null && best.IsArchived && !p.IsArchived))))
                        {
                            best = p;
                            bestScore = score;
                            nameEmailPhoneOrBdMatch = acceptable;
                            // The reasons are rebuilt for each new best, so the banner lists only
                            // why the final choice matched.
                            bestReasons = new List<string>();
                            if (nameMatch) bestReasons.Add("Name");
                            if (emailMatch) bestReasons.Add("E-Mail");
                            if (birthdateMatch) bestReasons.Add("Geburtsdatum");
                            if (phoneMatch) bestReasons.Add("Telefon");
                        }
                    }
                }
            }

            // With no candidate, the banner, selection and radio buttons keep their initial state.
            if (best is null)
            {
                return;
            }

            // The customer number is added to the banner text only when it is positive.
            string kdNrText = best.Kundennummer > 0 ? $" (Kd.-Nr. {best.Kundennummer})" : "";
            var match = best;

            bdrMatchBanner.Visibility = Visibility.Visible;
            // The combo is preselected in both cases. Only an accepted match also switches the
            // radio button to the existing patient.
            cmbPatients.SelectedItem = match;

            if (nameEmailPhoneOrBdMatch)
            {
                txtMatchTitle.Text = "Diesen Patienten gibt es schon in deiner Kartei!";
                txtMatchDetails.Text = match.DisplayName + kdNrText + " — Übereinstimmung: " + string.Join(", ", bestReasons);
                
                // Zusätzliche Absicherung: Verknüpfung an erster Position anzeigen
                if (pnlAssignOptions.Children.Contains(bdrExistingPatientCard))
                {
                    pnlAssignOptions.Children.Remove(bdrExistingPatientCard);
                    pnlAssignOptions.Children.Insert(0, bdrExistingPatientCard);
                }
                
                // Gruene Hervorhebung bei sicherem Treffer
                bdrExistingPatientCard.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#22C55E"));
                bdrExistingPatientCard.BorderThickness = new Thickness(1.5);
                
                rbExistingPatient.IsChecked = true;
                cmbPatients.IsEnabled = true;
            }
            else
            {
                // Blaue Hervorhebung bei indirektem Treffer (nur gleiche E-Mail)
                bdrMatchBanner.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#140EA5E9"));
                bdrMatchBanner.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#660EA5E9"));
                
                var mutedPrimary = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0284C7"));
                icoMatchBanner.Symbol = Wpf.Ui.Controls.SymbolRegular.AlertOn24;
                icoMatchBanner.Foreground = mutedPrimary;
                txtMatchTitle.Foreground = mutedPrimary;
                
                txtMatchTitle.Text = "Hinweis: Gleiche E-Mail-Adresse bereits vorhanden";
                txtMatchDetails.Text = match.DisplayName + kdNrText + " nutzt dieselbe E-Mail-Adresse (bitte kurz prüfen, ob dieselbe Person oder z. B. Familienmitglied).";
                
                // rbNewPatient bleibt standardmäßig aktiv!
            }
        }

        private void Rb_Changed(object sender, RoutedEventArgs e)
        {
            if (cmbPatients != null)
            {
                cmbPatients.IsEnabled = rbExistingPatient.IsChecked == true;
            }
        }

        internal void CmbPatients_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignores text changes made while the combo lacks keyboard focus, such as the
            // SelectedItem assignment made during matching.
            if (sender is not ComboBox combo || !combo.IsKeyboardFocusWithin)
            {
                return;
            }

            // The editable text box is looked up by its template part name. Without it, there is
            // no text or caret to work with.
            if (combo.Template?.FindName("PART_EditableTextBox", combo) is not TextBox editableTextBox)
            {
                return;
            }

            // Text and caret are captured before the filter is set, because refreshing the view
            // can change the combo's text and cursor.
            string searchText = editableTextBox.Text;
            int caretIndex = editableTextBox.CaretIndex;

            var view = CollectionViewSource.GetDefaultView(combo.ItemsSource);
            // Replaces the filter on every keystroke. A patient passes if the search text appears
            // in "first last" or in the e-mail address, ignoring case. Blank text and items that
            // are not patients always pass.
            view.Filter = (object o) =>
            {
                if (string.IsNullOrWhiteSpace(searchText)) return true;
                if (o is not PatientEntity p) return true;
                return (p.Vorname + " " + p.Nachname).Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                       (p.Email ?? string.Empty).Contains(searchText, StringComparison.OrdinalIgnoreCase);
            };

            if (!combo.IsDropDownOpen && !string.IsNullOrWhiteSpace(searchText))
            {
                combo.IsDropDownOpen = true;
            }

            if (editableTextBox.Text != searchText)
            {
                // Hack: Wenn der ItemsSource-Filter den Text löscht, stellen wir ihn sofort wieder her
                editableTextBox.Text = searchText;
            }
            // Clears any auto-selected text so the next keystroke does not overwrite it, then puts
            // the caret back where the user was typing.
            editableTextBox.SelectionLength = 0;
            editableTextBox.CaretIndex = caretIndex;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (rbExistingPatient.IsChecked == true)
            {
                // SelectedItem is null when typed text did not settle on a list item.
                SelectedPatient = cmbPatients.SelectedItem as PatientEntity;
                
                // Prüfen, ob der Nutzer manuell Text eingegeben hat, der exakt auf einen Patienten passt
                if (SelectedPatient == null && !string.IsNullOrWhiteSpace(cmbPatients.Text))
                {
                    // Accepts the display name, "first last" or "last, first", ignoring case. The
                    // first hit in the sorted list wins, so a non-archived patient is chosen
                    // before an archived one with the same name.
                    var typedText = cmbPatients.Text.Trim();
                    SelectedPatient = _allPatients.FirstOrDefault(p => 
                        (p.DisplayName ?? "").Equals(typedText, StringComparison.OrdinalIgnoreCase) ||
                        (p.Vorname + " " + p.Nachname).Equals(typedText, StringComparison.OrdinalIgnoreCase) ||
                        (p.Nachname + ", " + p.Vorname).Equals(typedText, StringComparison.OrdinalIgnoreCase));
                }

                // The dialog stays open and Result is unchanged, so the user can still pick a
                // patient or switch options.
                if (SelectedPatient == null)
                {
                    AppDialog.Show("Bitte wähle einen Patienten aus der Liste aus.", "Fehlende Auswahl", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                Result = BookingAssignResult.AssignExisting;
            }
            else
            {
                Result = BookingAssignResult.CreateNew;
            }
            // DialogResult is true for both AssignExisting and CreateNew, so the caller must tell
            // them apart by Result.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = BookingAssignResult.Cancel;
            DialogResult = false;
            Close();
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Only Yes closes the window with Delete. On No, the dialog stays open and nothing
            // changes.
            var box = AppDialog.Show("Buchung wirklich löschen? Der Termin wird aus dem Kalender entfernt.", "Buchung löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (box == MessageBoxResult.Yes)
            {
                Result = BookingAssignResult.Delete;
                DialogResult = true;
                Close();
            }
        }
    }
}
