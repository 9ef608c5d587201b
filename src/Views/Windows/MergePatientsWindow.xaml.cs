/*
 * Lets the user merge one patient record (the source) into another chosen from a list (the
 * target). Picking a target rebuilds the list of fields whose values differ between the two, and
 * the user chooses per field which value to keep. On confirmed merge the kept values and the union
 * of both tag lists are written onto the target object, and the window closes with DialogResult
 * true. Nothing is saved or deleted here; the caller reads TargetPatient and acts on it.
 */
using PraxismanagerV2.Core.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public partial class MergePatientsWindow : FluentWindow
    {
        public PatientEntity SourcePatient { get; }
        /// <summary>
        /// Assigned only in BtnMerge_Click after confirmation, so it is meaningful only when the
        /// dialog returned true.
        /// </summary>
        public PatientEntity TargetPatient { get; private set; } = null!;
        public ObservableCollection<PatientEntity> AvailablePatients { get; }
        /// <summary>
        /// Rebuilt on each target selection and bound through DataContext = this.
        /// </summary>
        public ObservableCollection<ConflictField> Conflicts { get; } = new();

        public MergePatientsWindow(PatientEntity sourcePatient, List<PatientEntity> otherPatients, PatientEntity? initialTarget = null)
        {
            SourcePatient = sourcePatient;
            AvailablePatients = new ObservableCollection<PatientEntity>(otherPatients.OrderBy(p => p.Nachname));
            
            InitializeComponent();
            // A window cannot own itself, so Owner is set only when a different main window
            // exists.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
            {
                Owner = Application.Current.MainWindow;
            }
            DataContext = this;

            if (initialTarget != null)
            {
                // Matching is by Id, so the passed-in instance need not be the same object as the
                // list entry; if no Id matches, FirstOrDefault yields null and nothing is
                // preselected.
                cmbExisting.SelectedItem = AvailablePatients.FirstOrDefault(p => p.Id == initialTarget.Id);
            }
        }

        private void CmbExisting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbExisting.SelectedItem is PatientEntity target)
            {
                BuildConflicts(target);
            }
            else
            {
                // An empty selection leaves no stale rows from a previous target.
                Conflicts.Clear();
            }
        }

        private void BuildConflicts(PatientEntity target)
        {
            // Adds a row only when the values differ and at least one is non-blank, e.g. null
            // versus "" differ but are both blank and give no row. Blank values are shown as
            // "(Leer)".
            void AddConflict(string name, string v1, string v2, Action<PatientEntity, string> apply)
            {
                if (v1 != v2) // If they differ
                {
                    if (!string.IsNullOrWhiteSpace(v1) || !string.IsNullOrWhiteSpace(v2)) // Exclude empty vs empty
                    {
                        Conflicts.Add(new ConflictField
                        {
                            FieldName = name.ToUpper(),
                            Value1 = string.IsNullOrWhiteSpace(v1) ? "(Leer)" : v1,
                            Value2 = string.IsNullOrWhiteSpace(v2) ? "(Leer)" : v2,
                            ApplyAction = apply
                        });
                    }
                }
            }

            // Clearing first keeps rows from a previously selected target from piling up.
            Conflicts.Clear();
            var s = SourcePatient;
            var t = target;

            // Each apply action turns the "(Leer)" placeholder back into an empty string before
            // writing it onto the patient.
            AddConflict("Vorname", s.Vorname, t.Vorname, (p, v) => p.Vorname = v == "(Leer)" ? "" : v);
            AddConflict("Nachname", s.Nachname, t.Nachname, (p, v) => p.Nachname = v == "(Leer)" ? "" : v);
            AddConflict("Straße", s.Strasse, t.Strasse, (p, v) => p.Strasse = v == "(Leer)" ? "" : v);
            AddConflict("Hausnummer", s.Hausnummer, t.Hausnummer, (p, v) => p.Hausnummer = v == "(Leer)" ? "" : v);
            AddConflict("PLZ", s.PLZ, t.PLZ, (p, v) => p.PLZ = v == "(Leer)" ? "" : v);
            AddConflict("Ort", s.Ort, t.Ort, (p, v) => p.Ort = v == "(Leer)" ? "" : v);
            AddConflict("Telefon / Mobil", s.KontaktInfo, t.KontaktInfo, (p, v) => p.KontaktInfo = v == "(Leer)" ? "" : v);
            AddConflict("E-Mail Adresse", s.Email, t.Email, (p, v) => p.Email = v == "(Leer)" ? "" : v);
            AddConflict("Wichtige Info (CAVE)", s.WichtigeInfo, t.WichtigeInfo, (p, v) => p.WichtigeInfo = v == "(Leer)" ? "" : v);

            // Birthdays are compared as invariant dd.MM.yyyy strings, with a missing date shown as
            // "(Leer)".
            string s1 = s.Geburtstag?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "(Leer)";
            string s2 = t.Geburtstag?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "(Leer)";
            AddConflict("Geburtstag", s1, s2, (p, v) => {
                // "(Leer)" fails to parse and clears the birthday; "05.03.1980" becomes 5 March
                // 1980.
                if (DateTime.TryParseExact(v, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) p.Geburtstag = dt; else p.Geburtstag = null;
            });
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnMerge_Click(object sender, RoutedEventArgs e)
        {
            var target = cmbExisting.SelectedItem as PatientEntity;
            if (target == null)
            {
                AppDialog.Show("Bitte wähle den zweiten Patienten (Ziel) aus der Liste aus.", "Fehlende Auswahl", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var confirm = AppDialog.Show($"Möchtest du die Akte von '{SourcePatient.DisplayName}' wirklich mit '{target.DisplayName}' verschmelzen?\n\nDer ursprüngliche Datensatz von '{SourcePatient.DisplayName}' wird nach erfolgreicher Übertragung restlos gelöscht.", "Zusammenführen bestätigen", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            // Set only after the user confirms, so a declined merge leaves the target untouched.
            TargetPatient = target;

            // Apply Conflict Resolutions
            foreach (var conflict in Conflicts)
            {
                // Writing the target's own Value2 back only changes a blank field into an empty
                // string.
                var keepVal = conflict.Keep1 ? conflict.Value1 : conflict.Value2;
                conflict.ApplyAction(TargetPatient, keepVal);
            }

            // Merge Tags
            var t1 = (SourcePatient.Tags ?? "").Split(',').Select(t => t.Trim()).Where(t => !string.IsNullOrEmpty(t));
            var t2 = (TargetPatient.Tags ?? "").Split(',').Select(t => t.Trim()).Where(t => !string.IsNullOrEmpty(t));
            // Tags are split on commas, trimmed and stripped of empties before the union, e.g. "A,
            // B" and "B,C" give "A,B,C"; the comparison is case-sensitive.
            TargetPatient.Tags = string.Join(",", t1.Union(t2).Distinct());

            // The caller is expected to persist TargetPatient and handle the source record itself.
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// One field whose value differs between the source (Value1) and the target (Value2). Keep1
    /// takes the source's value; ApplyAction writes the kept value into the target.
    /// </summary>
    public class ConflictField
    {
        public string FieldName { get; set; } = string.Empty;
        public string Value1 { get; set; } = string.Empty;
        public string Value2 { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to false, so unless the user picks the source value, the target's value is
        /// kept.
        /// </summary>
        public bool Keep1 { get; set; }
        public Action<PatientEntity, string> ApplyAction { get; set; } = (_, _) => { };
    }
}
