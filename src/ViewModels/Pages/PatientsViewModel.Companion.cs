/*
 * Turns companion data into patient record notes, stages a sample companion session for the guided
 * tour, and holds the treatment editor state. The two transfer commands format a diary or
 * nutrition entry as text, save it as a note and put it at the top of PatientNotes.
 * EnsureTourBegleiterDemo and CleanupTourBegleiterDemo are meant to be called as a pair and share
 * the _hasTourDemoBegleiter and _tourTemporarilyUnlockedBegleiter flags. For treatments, typing in
 * BehandlungSuchtext starts a fee-code search that merges the catalog database with the practice's
 * own services from settings, ranks the matches and fills GebuehSuchergebnisse. Chosen codes
 * become BehandlungPositionen, and stored treatment JSON can be turned back into printable text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel
{
    // ==========================================
    // PATIENTENBEGLEITER & PRAXIS-SYNC
    // ==========================================

    [RelayCommand]
    private async Task TransferDiaryEntryToDokuAsync(CompanionDiaryEntry entry)
    {
        // Does nothing when no patient is selected or CanSaveData refuses, so a note can never be
        // written without a PatientId.
        if (SelectedPatient == null || !CanSaveData()) return;
        // A null parameter, for example from a button with no bound item, falls back to the first
        // entry in BegleiterDiaryEntries; if that list is empty too, the command returns silently.
        var target = entry ?? BegleiterDiaryEntries.FirstOrDefault();
        if (target == null) return;

        // The header line holds the entry's display date and its score summary, and the patient's
        // note is added on a second line only when it has text.
        string summary = $"📱 Patienten-Begleiter Check-in ({target.DisplayDate}):\n{target.SummaryScoreText}";
        if (!string.IsNullOrWhiteSpace(target.Note))
        {
            summary += $"\nRückmeldung des Patienten: „{target.Note.Trim()}“";
        }

        // Each transfer creates a new note with a 32-character hex Guid ("N" format), so
        // transferring the same entry twice gives two separate notes.
        var note = new PatientNoteEntity
        {
            Id = Guid.NewGuid().ToString("N"),
            PatientId = SelectedPatient.Id,
            Kategorie = "Notiz",
            Inhalt = summary,
            CreatedAt = DateTime.Now
        };

        // The note is saved before it is added to the list; if saving throws, PatientNotes and the
        // snackbar are left unchanged.
        await _databaseService.SavePatientNoteAsync(note);
        // Inserting at index 0 puts the new note at the top of the visible notes.
        PatientNotes.Insert(0, note);

        // The snackbar service may be null, in which case the note is still saved but no
        // confirmation is shown.
        _snackbarService?.Show(
            "In Akte übernommen",
            "Der Check-in des Patienten wurde als Akten-Notiz gespeichert.",
            Wpf.Ui.Controls.ControlAppearance.Success,
            new SymbolIcon(SymbolRegular.Checkmark24),
            TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Works like the diary transfer but for nutrition entries; a null parameter falls back to the
    /// first entry in BegleiterNutritionEntries.
    /// </summary>
    [RelayCommand]
    private async Task TransferNutritionEntryToDokuAsync(CompanionNutritionEntry entry)
    {
        if (SelectedPatient == null || !CanSaveData()) return;
        var target = entry ?? BegleiterNutritionEntries.FirstOrDefault();
        if (target == null) return;

        // The header combines the date and the water display with the meal summary; the tolerance
        // note is added only when it is not blank.
        string summary = $"🥗 Ernährungs- & Trink-Tagebuch ({target.DisplayDate} · {target.WaterDisplay}):\n{target.MealsSummaryText}";
        if (!string.IsNullOrWhiteSpace(target.ToleranceNote))
        {
            summary += $"\n🌿 Bekömmlichkeit / Reaktion: „{target.ToleranceNote.Trim()}“";
        }

        var note = new PatientNoteEntity
        {
            Id = Guid.NewGuid().ToString("N"),
            PatientId = SelectedPatient.Id,
            Kategorie = "Notiz",
            Inhalt = summary,
            CreatedAt = DateTime.Now
        };

        await _databaseService.SavePatientNoteAsync(note);
        PatientNotes.Insert(0, note);

        _snackbarService?.Show(
            "In Akte übernommen",
            "Der Ernährungstagebuch-Eintrag wurde als Akten-Notiz gespeichert.",
            Wpf.Ui.Controls.ControlAppearance.Success,
            new SymbolIcon(SymbolRegular.Checkmark24),
            TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Instanziiert eine voll funktionale Beispiel-Session für die interaktive Tour.
    /// Der User kann dadurch ohne tatsächliche Registrierung / Code-Abruf die Begleiter-Ansicht mit Plan, Tagebuch und Fortschritt testen.
    /// </summary>
    public void EnsureTourBegleiterDemo()
    {
        // Unlocks only when the companion area is locked, and records this in a flag so
        // CleanupTourBegleiterDemo can undo exactly this change; both properties are raised so
        // bindings read them again.
        if (!IsBegleiterUnlocked)
        {
            _tourTemporarilyUnlockedBegleiter = true;
            OnPropertyChanged(nameof(IsBegleiterUnlocked));
            OnPropertyChanged(nameof(IsBegleiterLocked));
        }

        // Builds the sample only when no session with an id is loaded, so a real session stays
        // visible during the tour and cleanup will not reload it.
        if (_currentBegleiterSession == null || string.IsNullOrWhiteSpace(_currentBegleiterSession.SessionId))
        {
            _hasTourDemoBegleiter = true;

            var dailyChecks = new Dictionary<string, List<string>>();
            // Counts i from 13 down to 0 for the last 14 days up to today; day 9 is skipped, so
            // that day has no entry. Days 4 and 11 lack demo_2, so 13 days get checks and two of
            // them are partial.
            for (int i = 13; i >= 0; i--)
            {
                if (i == 9) continue;
                string d = DateTime.Today.AddDays(-i).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (i == 4 || i == 11)
                {
                    dailyChecks[d] = new List<string> { "demo_1", "demo_3" };
                }
                else
                {
                    dailyChecks[d] = new List<string> { "demo_1", "demo_2", "demo_3" };
                }
            }

            // The session starts 14 days ago and expires 76 days from today, which matches the 90
            // days in ExpiresInDays.
            var demoSession = new CompanionSessionInfo
            {
                SessionId = "TOUR_DEMO_SESSION",
                Pin = "482910",
                PlanTitle = "Darmsanierung & Mikronährstoff-Aufbau (Beispiel)",
                CreatedAt = DateTime.Today.AddDays(-14),
                UpdatedAt = DateTime.Now,
                LastSyncedAt = DateTime.Now.AddMinutes(-8),
                ExpiresInDays = 90,
                ExpiresAt = DateTime.Today.AddDays(76),
                TotalDailyItems = 3,
                Items = new List<CompanionPlanItemDto>
                {
                    new CompanionPlanItemDto { Id = "demo_1", TimeSlot = "Morgens", Title = "Vitamin D3 + K2 Tropfen (Beispiel)", DoseText = "5 Tropfen", HintText = "zum Frühstück" },
                    new CompanionPlanItemDto { Id = "demo_2", TimeSlot = "Mittags", Title = "Leber-Galle-Bittertinktur (Beispiel)", DoseText = "20 Tropfen", HintText = "15 Min. vor dem Essen in etwas Wasser" },
                    new CompanionPlanItemDto { Id = "demo_3", TimeSlot = "Abends", Title = "Magnesiumbisglycinat + Probiotikum (Beispiel)", DoseText = "2 Kapseln", HintText = "vor dem Schlafengehen" }
                },
                DiaryCategories = new List<string> { "⚡ Energie & Antrieb", "😴 Schlafqualität", "🌿 Bauchgefühl / Verdauung" },
                PendingUploads = new List<CompanionUploadMeta>
                {
                    new CompanionUploadMeta {
                        // Unlike the DateTime fields of the session, the upload time is a string
                        // written in the invariant "yyyy-MM-dd HH:mm:ss" format.
                        UploadId = "TOUR_DEMO_UPLOAD_1",
                        FileName = "Laborbefund_Kontrolle_VitD_Ferritin.pdf",
                        UploadType = "lab",
                        Comment = "Hallo, hier mein aktueller Kontrollbefund vom Hausarzt von gestern (Beispiel).",
                        SizeBytes = 428500,
                        CreatedAt = DateTime.Now.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    }
                },
                ArchivedPlans = new List<CompanionSessionInfo>
                {
                    new CompanionSessionInfo
                    {
                        // The archived plan has only the fields needed for the archive list and is
                        // flagged IsArchived with an ArchivedAt date.
                        SessionId = "TOUR_DEMO_ARCHIVED_1",
                        PlanTitle = "Phase 1: Entlastung & Ausleitung (Archiv-Beispiel)",
                        CreatedAt = DateTime.Today.AddDays(-45),
                        UpdatedAt = DateTime.Today.AddDays(-15),
                        ArchivedAt = DateTime.Today.AddDays(-15),
                        IsArchived = true,
                        TotalDailyItems = 2
                    }
                },
                State = new CompanionPatientState
                {
                    DailyChecks = dailyChecks,
                    Checkins = new List<CompanionDiaryEntry>
                    {
                        new CompanionDiaryEntry {
                            // Two check-ins, six days ago and today, with higher scores in the
                            // later one. Scores are keyed by the same labels as DiaryCategories.
                            Date = DateTime.Today.AddDays(-6).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            Energy = 5, Sleep = 6, Gut = 5,
                            Scores = new Dictionary<string, int> { ["⚡ Energie & Antrieb"] = 5, ["😴 Schlafqualität"] = 6, ["🌿 Bauchgefühl / Verdauung"] = 5 },
                            Note = "Erste Woche gut gestartet, Bittertinktur vor dem Essen klappt prima."
                        },
                        new CompanionDiaryEntry {
                            Date = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            Energy = 8, Sleep = 8, Gut = 9,
                            Scores = new Dictionary<string, int> { ["⚡ Energie & Antrieb"] = 8, ["😴 Schlafqualität"] = 8, ["🌿 Bauchgefühl / Verdauung"] = 9 },
                            Note = "Deutlich mehr Energie am Nachmittag, Verdauung viel ruhiger!"
                        }
                    },
                    NutritionLogs = new List<CompanionNutritionEntry>
                    {
                        new CompanionNutritionEntry {
                            // Nutrition logs for today and yesterday, dated in the same invariant
                            // format as the daily checks.
                            Date = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            WaterLiters = 2.25,
                            Breakfast = "Warmes Haferporridge mit Beeren & Leinsamen",
                            Lunch = "Gedünstetes Gemüse mit Quinoa & Olivenöl",
                            Dinner = "Kürbissuppe mit Ingwer",
                            Snacks = "1 Handvoll Walnüsse, Kräutertee",
                            ToleranceNote = "Sehr gut vertragen, kein Völlegefühl"
                        },
                        new CompanionNutritionEntry {
                            Date = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            WaterLiters = 2.0,
                            Breakfast = "Dinkelvollkornbrot mit Avocado",
                            Lunch = "Ofengemüse mit Lachs",
                            Dinner = "Gemüsebrühe & gedämpfter Fenchel",
                            Snacks = "Apfel",
                            ToleranceNote = "Gut vertragen"
                        }
                    }
                }
            };
            // The sample is only handed to ApplyBegleiterSessionToUi; nothing here writes it to
            // the database.
            ApplyBegleiterSessionToUi(demoSession);
        }

        // Medikations- und Adhärenz-Bereich für die Tour ausgeklappt anzeigen
        IsBegleiterMedicationsExpanded = true;
        // The medication and adherence sections are expanded even when a real session was already
        // shown.
        IsBegleiterAdherenceExpanded = true;
    }

    /// <summary>
    /// Undoes EnsureTourBegleiterDemo; each flag is checked on its own, so calling it without a
    /// prior demo changes nothing.
    /// </summary>
    public void CleanupTourBegleiterDemo()
    {
        // Only when the sample was shown are the section states reset; adherence stays expanded.
        // The view then returns to the stored companion note, or is emptied when none is loaded.
        if (_hasTourDemoBegleiter)
        {
            _hasTourDemoBegleiter = false;
            IsBegleiterMedicationsExpanded = false;
            IsBegleiterAdherenceExpanded = true;
            IsBegleiterCategoriesExpanded = false;

            if (_currentBegleiterNote != null)
            {
                // Lade ursprüngliche DB Notiz
                LoadBegleiterFromNote(_currentBegleiterNote);
            }
            else
            {
                ClearBegleiterView();
            }
        }

        // The temporary unlock is undone separately from the sample, because the unlock can happen
        // even when a real session was already loaded.
        if (_tourTemporarilyUnlockedBegleiter)
        {
            _tourTemporarilyUnlockedBegleiter = false;
            OnPropertyChanged(nameof(IsBegleiterUnlocked));
            OnPropertyChanged(nameof(IsBegleiterLocked));
        }
    }

    /// <summary>
    /// Replacing the collection notifies bindings, but BehandlungGesamt is not raised here.
    /// </summary>
    public ObservableCollection<BehandlungPosition> BehandlungPositionen
    {
        get => _behandlungPositionen;
        set => SetProperty(ref _behandlungPositionen, value);
    }

    public string BehandlungNotizen
    {
        get => _behandlungNotizen;
        set => SetProperty(ref _behandlungNotizen, value);
    }

    public string BehandlungDiagnose
    {
        get => _behandlungDiagnose;
        set => SetProperty(ref _behandlungDiagnose, value);
    }

    /// <summary>
    /// Created lazily on first access, so the selection handler is attached only once.
    /// </summary>
    public IcdSearchViewModel BehandlungDiagnoseSearch
    {
        get
        {
            if (_behandlungDiagnoseSearch == null)
            {
                _behandlungDiagnoseSearch = new IcdSearchViewModel();
                _behandlungDiagnoseSearch.PropertyChanged += (_, e) =>
                {
                    // Reacts only to a change of SelectedIcd; the reset further down sets it to
                    // null and fires this handler again, which the null check ignores.
                    if (e.PropertyName == nameof(IcdSearchViewModel.SelectedIcd))
                    {
                        var code = _behandlungDiagnoseSearch.SelectedIcd;
                        if (code != null)
                        {
                            // Builds "Code - Description", or only the code when there is no
                            // description.
                            var icdText = string.IsNullOrWhiteSpace(code.Description)
                                ? (code.Code ?? string.Empty).Trim()
                                : $"{code.Code} - {code.Description}".Trim();

                            if (!string.IsNullOrWhiteSpace(icdText))
                            {
                                // An empty diagnosis takes the text as is. Otherwise it is
                                // appended after "; " unless it already occurs (ignoring case).
                                // For example "A;" plus "B" gives "A; B", because trailing spaces
                                // and semicolons are trimmed first.
                                if (string.IsNullOrWhiteSpace(BehandlungDiagnose))
                                {
                                    BehandlungDiagnose = icdText;
                                }
                                else if (!BehandlungDiagnose.Contains(icdText, StringComparison.OrdinalIgnoreCase))
                                {
                                    BehandlungDiagnose = $"{BehandlungDiagnose.TrimEnd(' ', ';')}; {icdText}";
                                }
                            }

                            // Auswahl verzögert zurücksetzen, damit sich das Dropdown sauber ausblendet
                            _ = global::System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
                            {
                                // The search box is reset 50 ms later on the dispatcher, after the
                                // dropdown has closed on the selection. When Application.Current
                                // is null, no reset happens.
                                await Task.Delay(50);
                                _behandlungDiagnoseSearch.SearchText = string.Empty;
                                _behandlungDiagnoseSearch.SelectedIcd = null;
                            });
                        }
                    }
                };
            }

            return _behandlungDiagnoseSearch;
        }
    }

    /// <summary>
    /// Each change starts a search without waiting for it, so typing refreshes GebuehSuchergebnisse
    /// in the background.
    /// </summary>
    public string BehandlungSuchtext
    {
        get => _behandlungSuchtext;
        set
        {
            SetProperty(ref _behandlungSuchtext, value);
            _ = SearchGebuehCodesAsync(value);
        }
    }

    public ObservableCollection<GebuehCode> GebuehSuchergebnisse
    {
        get => _gebuehSuchergebnisse;
        set => SetProperty(ref _gebuehSuchergebnisse, value);
    }

    public bool IsBehandlungActive
    {
        get => _isBehandlungActive;
        set => SetProperty(ref _isBehandlungActive, value);
    }

    /// <summary>
    /// A computed sum with no change notification of its own; AddGebuehToBehandlung and
    /// RemoveBehandlungPosition raise it by hand.
    /// </summary>
    public decimal BehandlungGesamt => BehandlungPositionen.Sum(p => p.Gesamt);

    /// <summary>
    /// Formatiert einen BehandlungData-Datensatz in eine gut lesbare, druckfertige Textdarstellung.
    /// </summary>
    public static string FormatBehandlungData(BehandlungData data)
    {
        // Builds a text with date, optional diagnosis, one bullet plus price line per position,
        // the total, and optional notes.
        var sb = new StringBuilder();
        sb.AppendLine($"Behandlung am {data.Datum:dd.MM.yyyy}");

        if (!string.IsNullOrWhiteSpace(data.Diagnose))
        {
            sb.AppendLine($"Befund / Diagnose: {data.Diagnose.Trim()}");
        }

        sb.AppendLine();

        if (data.Positionen != null && data.Positionen.Any())
        {
            sb.AppendLine("Erbrachte Leistungen:");
            foreach (var pos in data.Positionen)
            {
                // The line total is computed here. With quantity 2, unit price 10.50 and factor
                // 2.3 the line reads "2 x 10,50 € x Faktor 2.3 = 48,30 €" (number format depends
                // on the current culture).
                var total = pos.Einzelpreis * pos.Menge * pos.Faktor;
                var ziffer = string.IsNullOrWhiteSpace(pos.Ziffer) ? string.Empty : $"[{pos.Ziffer.Trim()}] ";
                var leistung = (pos.LeistungText ?? string.Empty).Trim();
                // A factor of exactly 1 is left out of the line.
                var faktor = pos.Faktor != 1m ? $" x Faktor {pos.Faktor:0.##}" : string.Empty;
                sb.AppendLine($"• {ziffer}{leistung}");
                sb.AppendLine($"   {pos.Menge:0.##} x {pos.Einzelpreis:N2} €{faktor} = {total:N2} €");
            }

            sb.AppendLine();
            // The grand total is printed from data.GesamtBetrag as stored and is not recomputed
            // from the lines.
            sb.AppendLine($"Gesamtbetrag: {data.GesamtBetrag:N2} €");
        }

        if (!string.IsNullOrWhiteSpace(data.Notizen))
        {
            sb.AppendLine();
            sb.AppendLine("Notizen:");
            sb.AppendLine(data.Notizen.Trim());
        }

        // Trimming drops the trailing line break of the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Prüft, ob der Inhalt ein BehandlungData-JSON ist, und formatiert ihn gut lesbar.
    /// Gibt false zurück, falls der Inhalt kein gültiges Behandlungs-JSON ist.
    /// </summary>
    public static bool TryFormatBehandlungJson(string content, out string formatted)
    {
        formatted = string.Empty;
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        // Strips null characters, spaces and line breaks that may surround stored content before
        // checking it.
        var trimmed = content.Trim('\0', ' ', '\r', '\n');
        // A cheap check before parsing: the text must start with "{" and contain one of the two
        // quoted property names, otherwise it is treated as ordinary text.
        if (!trimmed.StartsWith("{") || (!trimmed.Contains("\"Positionen\"") && !trimmed.Contains("\"GesamtBetrag\"")))
        {
            return false;
        }

        try
        {
            // Uses default serializer options, so property names must match exactly. A parse error
            // is swallowed and gives false.
            var data = JsonSerializer.Deserialize<BehandlungData>(trimmed);
            // JSON with neither positions nor notes is rejected, even if it parses.
            if (data != null && ((data.Positionen != null && data.Positionen.Any()) || !string.IsNullOrWhiteSpace(data.Notizen)))
            {
                formatted = FormatBehandlungData(data);
                return true;
            }
        }
        catch
        {
            // Kein BehandlungData-Format
        }

        return false;
    }

    /// <summary>
    /// Sucht nach GebüH- und persönlichen Leistungen im Behandlungskatalog.
    /// Die Suche findet unabhängig von Groß-/Kleinschreibung sowohl den Leistungstext als auch den Ziffer-Code.
    /// </summary>
    public static async Task<List<GebuehCode>> QueryGebuehCodesAsync(string searchText, PracticeSettingsModel? praxisOverride = null, int maxResults = 18)
    {
        // Queries shorter than two characters return an empty list before any settings or database
        // access.
        var q = (searchText ?? string.Empty).Trim();
        if (q.Length < 2) return new List<GebuehCode>();

        // Settings come first from the ISettingsService in the DI container; any error there is
        // ignored.
        AppSettingsModel? loadedSettings = null;
        try
        {
            if (App.Services is { } services)
            {
                var settingsSvc = services.GetService<ISettingsService>();
                if (settingsSvc != null)
                {
                    loadedSettings = await settingsSvc.LoadSettingsAsync();
                }
            }
        }
        catch { }

        if (loadedSettings == null)
        {
            try
            {
                // If the service gave nothing, the settings JSON is read directly from the
                // PraxismanagerV2 folder under the roaming application data folder, with property
                // names matched case-insensitively.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
                if (File.Exists(path))
                {
                    var json = await File.ReadAllTextAsync(path);
                    loadedSettings = JsonSerializer.Deserialize<AppSettingsModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
            }
            catch { }
        }

        // Catalog visibility is taken from the override, then the loaded settings, then
        // GetPraxisSettings(), with "Alle" as default. Only "Nur Eigene" and "Nur GebüH" filter;
        // any other value shows everything.
        var source = (praxisOverride ?? loadedSettings?.Praxis ?? GetPraxisSettings()).KatalogSichtbarkeit?.Trim() ?? "Alle";
        var onlyCustom = source.Equals("Nur Eigene", StringComparison.OrdinalIgnoreCase);
        var onlyGebueh = source.Equals("Nur GebüH", StringComparison.OrdinalIgnoreCase);

        var candidates = new List<GebuehCode>();
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. GebüH- und eigene Codes aus der Katalog-Datenbank
        try
        {
            // A new context is opened per search, the database is created if missing, and the
            // whole table is loaded and filtered in memory. A database error is ignored and the
            // search continues with the settings services.
            using var db = new GebuehDbContext();
            await db.Database.EnsureCreatedAsync();
            var all = await db.GebuehCodes.AsNoTracking().ToListAsync();

            foreach (var code in all)
            {
                if (code == null) continue;
                if (onlyCustom && !code.IsCustom) continue;
                if (onlyGebueh && code.IsCustom) continue;

                var zRaw = (code.Ziffer ?? string.Empty).Trim();
                var lRaw = (code.Leistung ?? string.Empty).Trim();

                if (MatchesCatalogQuery(zRaw, lRaw, q))
                {
                    // Records Ziffer|Leistung, so a matching settings service with the same pair
                    // is not added again. Database rows are not checked against each other.
                    seenKeys.Add(zRaw + "|" + lRaw);
                    candidates.Add(new GebuehCode
                    {
                        Id = code.Id,
                        Ziffer = zRaw,
                        Leistung = lRaw,
                        Betrag = code.Betrag,
                        Faktor = code.Faktor > 0 ? code.Faktor : 1.0,
                        IsCustom = code.IsCustom,
                        Profil = code.Profil
                    });
                }
            }
        }
        catch { }

        // 2. Persönliche Praxisleistungen aus AppSettings
        if (!onlyGebueh)
        {
            // Settings services count as custom, so they are skipped entirely in "Nur GebüH" mode.
            if (loadedSettings?.Leistungen != null)
            {
                foreach (var l in loadedSettings.Leistungen)
                {
                    if (l == null || string.IsNullOrWhiteSpace(l.Name)) continue;

                    var z = (l.Ziffer ?? string.Empty).Trim();
                    var n = l.Name.Trim();

                    if (MatchesCatalogQuery(z, n, q))
                    {
                        if (seenKeys.Add(z + "|" + n))
                        {
                            candidates.Add(new GebuehCode
                            {
                                Ziffer = z,
                                Leistung = n,
                                Betrag = (double)l.Preis,
                                Faktor = l.Faktor > 0 ? (double)l.Faktor : 1.0,
                                IsCustom = true
                            });
                        }
                    }
                }
            }
        }

        // Orders by match score, then custom before catalog, then by code and text, and keeps at
        // most maxResults (18 by default).
        return candidates
            .OrderByDescending(c => ScoreCatalogMatch(c.Ziffer, c.Leistung, c.IsCustom, q))
            .ThenByDescending(c => c.IsCustom)
            .ThenBy(c => c.Ziffer)
            .ThenBy(c => c.Leistung)
            .Take(maxResults)
            .ToList();
    }

    private static bool MatchesCatalogQuery(string ziffer, string leistung, string query)
    {
        // A candidate matches when the query occurs, ignoring case, in either the code or the
        // text.
        return (!string.IsNullOrEmpty(ziffer) && ziffer.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
               (!string.IsNullOrEmpty(leistung) && leistung.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    private static int ScoreCatalogMatch(string ziffer, string leistung, bool isCustom, string query)
    {
        // For example, query "25" with custom code "250" and text "Infusion" scores 25 + 140 =
        // 165, while an exact catalog code "25" scores 200.
        int score = isCustom ? 25 : 0; // Kürzel/eigene Leistungen vom Praxisteam leicht priorisieren
        if (string.Equals(ziffer, query, StringComparison.OrdinalIgnoreCase)) score += 200;
        else if (ziffer.StartsWith(query, StringComparison.OrdinalIgnoreCase)) score += 140;

        // Among text matches, an exact text beats a prefix, which beats a match at a word start
        // (after a space), which beats any other substring.
        if (string.Equals(leistung, query, StringComparison.OrdinalIgnoreCase)) score += 160;
        else if (leistung.StartsWith(query, StringComparison.OrdinalIgnoreCase)) score += 100;
        else if (leistung.Contains(" " + query, StringComparison.OrdinalIgnoreCase)) score += 60;
        else if (leistung.Contains(query, StringComparison.OrdinalIgnoreCase)) score += 30;

        return score;
    }

    private async Task SearchGebuehCodesAsync(string searchText)
    {
        // Blank or too short text empties the result list on the UI thread instead of searching.
        if (string.IsNullOrWhiteSpace(searchText) || searchText.Trim().Length < 2)
        {
            global::System.Windows.Application.Current?.Dispatcher.Invoke(() => GebuehSuchergebnisse.Clear());
            return;
        }

        // Passes the view model's own practice settings as override, so their visibility choice
        // wins over the loaded settings.
        var combinedResults = await QueryGebuehCodesAsync(searchText, GetPraxisSettings());

        // Results are moved onto the UI thread before the bound collection is replaced.
        global::System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            GebuehSuchergebnisse.Clear();
            foreach (var c in combinedResults)
            {
                GebuehSuchergebnisse.Add(c);
            }
        });
    }

    [RelayCommand]
    private void StartBehandlung()
    {
        // Resets every part of the editor; emptying BehandlungSuchtext also starts a search that
        // clears the result list.
        BehandlungPositionen.Clear();
        BehandlungNotizen = string.Empty;
        BehandlungDiagnose = string.Empty;
        BehandlungSuchtext = string.Empty;
        IsBehandlungActive = true;
    }

    [RelayCommand]
    private void AddGebuehToBehandlung(GebuehCode code)
    {
        // A null code is ignored.
        if (code == null) return;

        // Each pick adds a new position with quantity 1, even if the same code is already listed;
        // a factor of zero or less becomes 1.
        BehandlungPositionen.Add(new BehandlungPosition
        {
            Ziffer = code.Ziffer ?? string.Empty,
            LeistungText = code.Leistung ?? string.Empty,
            Einzelpreis = (decimal)code.Betrag,
            Faktor = code.Faktor > 0 ? (decimal)code.Faktor : 1.0m,
            Menge = 1.0m
        });

        // Resets the search so the dropdown closes, and raises BehandlungGesamt because adding to
        // the collection does not.
        BehandlungSuchtext = string.Empty;
        GebuehSuchergebnisse.Clear();
        OnPropertyChanged(nameof(BehandlungGesamt));
    }

    [RelayCommand]
    private void RemoveBehandlungPosition(BehandlungPosition pos)
    {
        // A null position is ignored; removing it raises BehandlungGesamt so the shown total is
        // updated.
        if (pos == null) return;
        BehandlungPositionen.Remove(pos);
        OnPropertyChanged(nameof(BehandlungGesamt));
    }
}
