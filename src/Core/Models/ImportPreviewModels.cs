/*
 * Models the preview step of a patient import. Each ImportPreviewItem holds one record parsed from
 * another system, an optional existing patient it may duplicate, and the user's choice to create,
 * merge or skip it. ImportProgress and ImportReport carry progress and results. The three choice
 * flags stay mutually exclusive through their setters and raise change notifications for binding,
 * and the constructor preselects merge when a match exists, otherwise create.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Core.Models
{
    public class ImportedNoteEntry
    {
        public DateTime Timestamp { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
    }

    public class ImportPreviewItem : INotifyPropertyChanged
    {
        public string ForeignId { get; set; } = string.Empty;
        public PatientEntity ParsedPatient { get; set; } = new();
        public string ArchivePath { get; set; } = string.Empty;
        /// <summary>
        /// HasMatch and MatchDisplay depend on this; the constructor's hasMatch argument is
        /// separate and is not derived from it.
        /// </summary>
        public PatientEntity? MatchedPatient { get; set; }
        public string SidebarNote { get; set; } = string.Empty;
        public List<ImportedNoteEntry> ExcelNotes { get; set; } = new();

        public bool HasArchive => !string.IsNullOrEmpty(ArchivePath);
        public bool HasMatch => MatchedPatient != null;

        public string DisplayName => ParsedPatient.DisplayName;
        public string DetailsDisplay =>
            ParsedPatient.Geburtstag.HasValue
                ? $"Geburtsdatum: {ParsedPatient.Geburtstag:dd.MM.yyyy} | ID im Fremdsystem: {ForeignId}"
                : $"Geburtsdatum: – | ID im Fremdsystem: {ForeignId}";

        /// <summary>
        /// The checks run in order, so an archive hides the sidebar-note mention: an archive with
        /// no Excel notes but a sidebar note shows only "gefunden", and an archive plus 3 notes
        /// shows the combined text with 3.
        /// </summary>
        public string ArchiveDisplay
        {
            get
            {
                bool hasExcelNotes = ExcelNotes != null && ExcelNotes.Count > 0;
                bool hasSidebarNote = !string.IsNullOrWhiteSpace(SidebarNote);
                if (HasArchive && hasExcelNotes) return $"📁 Akten-Daten (ZIP/Ordner) + 📝 {ExcelNotes!.Count} Behandlungsnotizen";
                if (HasArchive) return "📁 Akten-Daten (ZIP/Ordner) gefunden";
                if (hasExcelNotes && hasSidebarNote) return $"📝 {ExcelNotes!.Count} Behandlungsnotizen + Seitenleisten-Notiz";
                if (hasExcelNotes) return $"📝 {ExcelNotes!.Count} Behandlungsnotizen aus Excel";
                if (hasSidebarNote) return "📝 Stammdaten + Seitenleisten-Notiz";
                return "⚠️ Keine weiteren Akten-Daten (nur Stammdaten)";
            }
        }

        public string MatchDisplay =>
            HasMatch
                ? "⚡ Mögliches Duplikat in Datenbank: " + MatchedPatient!.DisplayName
                : "✨ Neuer Patient (Kein Duplikat gefunden)";

        private bool _isCreateNew;
        public bool IsCreateNew
        {
            get => _isCreateNew;
            // Setting true clears the other two flags through their setters, and each raises its
            // own PropertyChanged. Setting false clears nothing, so all three flags can end up
            // false. The cascade stops because the cleared setters receive false.
            set
            {
                _isCreateNew = value;
                if (value) { IsMerge = false; IsSkip = false; }
                OnPropertyChanged(nameof(IsCreateNew));
            }
        }

        private bool _isMerge;
        public bool IsMerge
        {
            get => _isMerge;
            // Same exclusivity rule as IsCreateNew.
            set
            {
                _isMerge = value;
                if (value) { IsCreateNew = false; IsSkip = false; }
                OnPropertyChanged(nameof(IsMerge));
            }
        }

        private bool _isSkip;
        public bool IsSkip
        {
            get => _isSkip;
            set
            {
                _isSkip = value;
                if (value) { IsCreateNew = false; IsMerge = false; }
                OnPropertyChanged(nameof(IsSkip));
            }
        }

        /// <summary>
        /// Sets the backing fields directly, so no PropertyChanged is raised; exactly one of merge
        /// or create starts selected, never skip.
        /// </summary>
        public ImportPreviewItem(bool hasMatch)
        {
            if (hasMatch)
            {
                _isMerge = true;
                _isCreateNew = false;
            }
            else
            {
                _isCreateNew = true;
                _isMerge = false;
            }
            _isSkip = false;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    /// <summary>Progress of the analysis and of the import: percent 0-100 and a status text.</summary>
    public class ImportProgress
    {
        public int Percentage { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>What an import created, and the errors it met on the way.</summary>
    public class ImportReport
    {
        public int PatientsCreated { get; set; }
        public int TreatmentsCreated { get; set; }
        public int PrescriptionsImported { get; set; }
        public int DocumentsImported { get; set; }
        public int AppointmentsImported { get; set; }
        public List<string> ErrorLogs { get; set; } = new();
        /// <summary>
        /// True as soon as any error line is logged, however many records were created.
        /// </summary>
        public bool HasErrors => ErrorLogs.Count > 0;
    }
}
