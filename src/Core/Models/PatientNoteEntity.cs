/*
 * Stores a dated note for a patient and exposes its color category to WPF bindings through
 * INotifyPropertyChanged. Inhalt and ColorTag raise change events from their setters. The derived
 * color properties are resolved through DocumentColorCategoryHelper on each read and are excluded
 * from both the database and JSON. When the tag does not resolve, they fall back to a neutral or
 * transparent brush.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using System.Windows.Media;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Core.Models
{
    [Table("PatientNotes")]
    public class PatientNoteEntity : INotifyPropertyChanged
    {
        [Key]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string PatientId { get; set; } = string.Empty;

        // Kategorie der Notiz
        public string Kategorie { get; set; } = string.Empty;

        private string _inhalt = string.Empty;
        public string Inhalt
        {
            get => _inhalt;
            // Null is stored as empty, and the event fires on every set, even when the value is
            // unchanged.
            set { _inhalt = value ?? string.Empty; OnPropertyChanged(nameof(Inhalt)); }
        }

        // Optional: Der Zeitraum (bleibt leer bei einfachen Notizen)
        public DateTime? ZeitraumVon { get; set; }
        public DateTime? ZeitraumBis { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime ModifiedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Read directly by the derived color properties, bypassing the ColorTag getter.
        /// </summary>
        private string _colorTag = string.Empty;

        /// <summary>
        /// Manuelle Farbkategorie (siehe <see cref="DocumentColorCategoryHelper"/>),
        /// leer = keine Auswahl.
        /// </summary>
        public string ColorTag
        {
            get => _colorTag ?? string.Empty;
            set
            {
                // Null becomes empty and surrounding spaces are dropped, so " x " and "x" count as
                // the same tag, and setting one after the other raises no events.
                var normalized = (value ?? string.Empty).Trim();
                if (_colorTag != normalized)
                {
                    _colorTag = normalized;
                    NotifyColorTagVisualsChanged();
                }
            }
        }

        /// <summary>
        /// False whenever the helper returns null for the tag; the brushes below then use their
        /// fallbacks.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public bool HasColorTag =>
            DocumentColorCategoryHelper.Resolve(_colorTag) != null;

        [NotMapped]
        [JsonIgnore]
        public string ColorTagLabel =>
            DocumentColorCategoryHelper.Resolve(_colorTag)?.Label ?? string.Empty;

        [NotMapped]
        [JsonIgnore]
        public Brush ColorTagDotBrush =>
            DocumentColorCategoryHelper.Resolve(_colorTag)?.DotBrush
            ?? DocumentColorCategoryHelper.GetNeutralDotBrush();

        [NotMapped]
        [JsonIgnore]
        public Brush ColorTagTintBrush =>
            DocumentColorCategoryHelper.Resolve(_colorTag)?.TintBrush
            ?? Brushes.Transparent;

        [NotMapped]
        [JsonIgnore]
        public Brush ColorTagBorderBrush =>
            DocumentColorCategoryHelper.Resolve(_colorTag)?.BorderBrush
            ?? Brushes.Transparent;

        /// <summary>
        /// Raises events for ColorTag and each of the five derived properties, which have no
        /// setters of their own; because it is public, it can also be called without a tag change.
        /// </summary>
        public void NotifyColorTagVisualsChanged()
        {
            OnPropertyChanged(nameof(ColorTag));
            OnPropertyChanged(nameof(HasColorTag));
            OnPropertyChanged(nameof(ColorTagLabel));
            OnPropertyChanged(nameof(ColorTagDotBrush));
            OnPropertyChanged(nameof(ColorTagTintBrush));
            OnPropertyChanged(nameof(ColorTagBorderBrush));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
