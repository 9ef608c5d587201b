/*
 * Provides the anamnesis inbox's question lookup and profile snapshot helpers, plus small display
 * models for the overview lists: contract requests, colour presets, pending anamnesis requests and
 * open treatment drafts. The snapshot flattens a form profile into a nested tuple of plain values.
 * For the active profile, that data comes from the live FormConfig rather than the profile object.
 * The overview items mostly forward properties from an info object and turn them into German
 * display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AnamneseInboxViewModel : ObservableObject
    {
        /// <summary>
        /// Ids are compared case-insensitively, so "Q1" finds "q1". The result is null when the
        /// category is null or no question matches.
        /// </summary>
        internal static FormQuestionModel FindQuestionById(FormCategoryModel? cat, string qId) => cat?.Questions.FirstOrDefault(q => string.Equals(q.Id, qId, StringComparison.OrdinalIgnoreCase));
        private (string, bool, string, string, bool, List<(string Id, string Title, bool IsActive, bool IsCore, bool IsCustom, List<(string Id, string Title, string QuestionType, bool IsActive, bool IsCore, bool IsCustom, List<string> Options)> Questions)>) BuildProfileSnapshot(AnamneseFormProfileModel p)
        {
            // Only the active profile is compared by reference. Its intro texts, timeline flag and
            // categories are read from FormConfig instead of the profile's own fields.
            var isActive = p == _activeProfileBacking;
            var iTitle = isActive ? FormConfig.Texts?.IntroTitle ?? "" : p.IntroTitle;
            var iDesc = isActive ? FormConfig.Texts?.IntroDescription ?? "" : p.IntroDescription;
            // If the active config has no settings, the timeline counts as shown.
            var timeline = isActive ? (FormConfig.Settings?.ShowTimeline ?? true) : p.ShowTimeline;
            IEnumerable<FormCategoryModel> cats = isActive ? FormConfig.Categories : p.Categories;

            return (
                p.ProfileKey,
                string.Equals(p.ProfileKey, "Allgemein", StringComparison.OrdinalIgnoreCase) || p.IsEnabled,
                (iTitle ?? "").Trim(),
                (iDesc ?? "").Trim(),
                timeline,
                cats.Select(c => (
                    c.Id,
                    WebAnamneseDto.NormalizeTitle(c.Title),
                    c.IsActive,
                    c.IsCore,
                    c.IsCustom,
                    c.Questions.Select(q => (
                        q.Id,
                        WebAnamneseDto.NormalizeTitle(q.Title),
                        q.QuestionType,
                        q.IsActive,
                        q.IsCore,
                        q.IsCustom,
                        q.OptionsList.Select(o => o.Value?.Trim())
                          .Where(v => !string.IsNullOrWhiteSpace(v)).ToList()
                    )).ToList()
                )).ToList()
            );
        }

        /// <summary>
        /// Each member has an explicit number, starting with Cancel at zero.
        /// </summary>
        private enum MasterDataMismatchDecision
        {
            Cancel = 0,
            CreateNewOrMatchExactRecord = 1,
            KeepExistingMasterData = 2,
            ReviewAndAllowOverwrite = 3
        }
    }

    public class ContractOverviewItem
    {
        public ContractRequestInfo Info { get; set; } = new();
        public string Title => Info.Title;
        public DateTime SentAt => Info.SentAt;
        public string StatusText => Info.StatusText;
        public string StatusColor => Info.StatusColor;
        public bool IsOpen => Info.HasLink;
        public string PatientId { get; set; } = string.Empty;
        public string PatientName { get; set; } = string.Empty;
    }

    public class FormColorPreset
    {
        public string Name { get; set; } = string.Empty;
        public string Hex { get; set; } = string.Empty;
    }

    public class PendingAnamneseModel
    {
        /// <summary>
        /// Each new request gets a GUID in "N" format: 32 hex digits with no hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string PatientId { get; set; } = string.Empty;
        public string PatientName { get; set; } = string.Empty;
        public DateTime RequestedAt { get; set; } = DateTime.Now;
        public string Link { get; set; } = string.Empty;
        public string SentBy { get; set; } = string.Empty;
        /// <summary>
        /// The note stays on the in-memory object and is left out of JSON serialization.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore] public PatientNoteEntity? Note { get; set; }
    }

    public class OpenTreatmentOverviewItem
    {
        public int Kundennummer { get; set; } = 0;
        /// <summary>
        /// A customer number of zero or below is shown as a dash.
        /// </summary>
        public string KundennummerDisplay => Kundennummer > 0 ? $"KN: {Kundennummer}" : "–";
        public PatientNoteEntity? Note { get; set; }
        public TreatmentDraftInfo Info { get; set; } = new();
        public DateTime TreatmentDate => Info.TreatmentDate;
        public DateTime SavedAt => Info.SavedAt;
        public string PatientId { get; set; } = string.Empty;
        public string PatientName { get; set; } = string.Empty;
        public string PreviewText
        {
            get
            {
                var raw = PraxismanagerV2.Views.Windows.RtfHelper.StripMarkdownMarkers(Info.Text ?? string.Empty);
                // Zero-width spaces are removed and every kind of line break becomes a space. The
                // next line then collapses whitespace runs into a single space.
                var text = raw.Replace("\u200B", "").Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Trim();
                text = System.Text.RegularExpressions.Regex.Replace(text, @"\s{2,}", " ");
                // Empty text shows a body-map marker when images exist, or "(Kein Text)"
                // otherwise.
                if (string.IsNullOrWhiteSpace(text)) return (Info.BodyMapImages != null && Info.BodyMapImages.Count > 0) ? "📍 Körperkarte erfasst" : "(Kein Text)";
                // A 200-character text becomes its first 140 characters plus an ellipsis.
                return text.Length <= 140 ? text : text.Substring(0, 140) + "…";
            }
        }
        public string WordCountText
        {
            get
            {
                var raw = PraxismanagerV2.Views.Windows.RtfHelper.StripMarkdownMarkers(Info.Text ?? string.Empty);
                var text = raw.Replace("\u200B", "").Trim();
                // Words are runs of non-whitespace, so "Hallo  Welt" counts as 2. Only exactly 1
                // uses the singular "Wort".
                var words = string.IsNullOrWhiteSpace(text) ? 0 : System.Text.RegularExpressions.Regex.Matches(text, @"\S+").Count;
                return $"{words} {(words == 1 ? "Wort" : "Wörter")}";
            }
        }
        public string StatusText
        {
            get
            {
                // Calendar dates are compared, not elapsed hours. A draft saved yesterday at 23:59
                // reads "gestern" even a minute after midnight.
                var diff = (DateTime.Today - SavedAt.Date).Days;
                string when = diff == 0 ? $"heute um {SavedAt:HH:mm} Uhr" : diff == 1 ? $"gestern um {SavedAt:HH:mm} Uhr" : $"vor {diff} Tagen ({SavedAt:dd.MM.yyyy})";
                return "🟠 Offen · Zwischengespeichert " + when;
            }
        }
        /// <summary>
        /// Open drafts always use this fixed amber colour, matching the orange marker in
        /// StatusText.
        /// </summary>
        public string StatusColor => "#F59E0B";
    }
}
