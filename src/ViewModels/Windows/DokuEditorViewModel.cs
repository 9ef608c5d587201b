/*
 * Backs an editor window for one patient's documentation note. It unpacks the stored note content
 * into bindable properties: either a JSON object with text, image file names, marker state, lock
 * flag and addenda, or plain text. The user can edit, dictate, attach files and apply body-map
 * results, and the note is written back as JSON with the note and every addendum locked. A JSON
 * snapshot taken right after parsing is the baseline that HasUnsavedChanges compares against.
 * Unsaved work is mirrored to a per-patient draft file that the constructor restores and a
 * successful save deletes, while images missing locally are fetched, decrypted and added in the
 * background.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Core.Interfaces;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows.Controls;
using System.Text;

namespace PraxismanagerV2.ViewModels.Windows;

public partial class DokuEditorViewModel : ObservableObject
{
    /// <summary>
    /// The services arrive as object and are held as dynamic, so their method calls are bound at
    /// run time and a mismatch only surfaces as an exception when the call is made.
    /// </summary>
    private readonly dynamic _databaseService;
    private readonly dynamic _dictationService;
    private readonly dynamic _snackbarService;
    /// <summary>
    /// Invoked with the saved entity after the database write succeeds, before the window closes.
    /// </summary>
    private readonly Action<PatientNoteEntity>? _onSavedCallback;
    /// <summary>
    /// Used only as the list offered in the attachment selection dialog; null becomes an empty list
    /// there.
    /// </summary>
    private readonly IEnumerable<PatientNoteEntity>? _patientDocuments;

    [ObservableProperty] private PatientNoteEntity _doku;
    [ObservableProperty] private PatientEntity _patient;
    [ObservableProperty] private string _windowTitle;
    [ObservableProperty] private string _patientNameDisplay;
    /// <summary>
    /// True once the main text is frozen; it also selects the draft file key and where dictation
    /// and body-map text go.
    /// </summary>
    [ObservableProperty] private bool _isReadOnly;
    [ObservableProperty] private DateTime _zeitraumVon;
    [ObservableProperty] private bool _isDictating;
    [ObservableProperty] private bool _isTranscribing;

    /// <summary>
    /// Set after a successful save; from then on HasUnsavedChanges returns false and
    /// SaveAutoRecoveryDraft does nothing.
    /// </summary>
    private bool _isSavedToDb = false;

    /// <summary>
    /// Computed from IsReadOnly, so every place that changes IsReadOnly raises its change
    /// notification by hand.
    /// </summary>
    public bool IsNotReadOnly => !IsReadOnly;

    [ObservableProperty] private string _text = string.Empty;
    [ObservableProperty] private ObservableCollection<string> _images = new();
    [ObservableProperty] private string _markerState = string.Empty;
    [ObservableProperty] private ObservableCollection<DokuNachtragItem> _nachtraege = new();

    [ObservableProperty] private string _transcriptionMessage = string.Empty;

    /// <summary>
    /// Status line set by draft restore, draft save and draft delete.
    /// </summary>
    public string AutoDraftStatusText { get; private set; } = string.Empty;

    /// <summary>
    /// JSON of the state right after parsing (or after a background image load), compared as a
    /// string in HasUnsavedChanges.
    /// </summary>
    private string _originalSnapshot = string.Empty;

    /// <summary>
    /// File names of images the stored note references but which were not found locally at open
    /// time; compared case-insensitively and consumed as each one is loaded.
    /// </summary>
    private readonly HashSet<string> _baselineCloudFiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Order matters: content is parsed before the snapshot so the baseline is the stored note, and
    /// the draft is restored after it so restored work counts as unsaved.
    /// </summary>
    public DokuEditorViewModel(
        PatientNoteEntity doku,
        PatientEntity patient,
        IEnumerable<PatientNoteEntity>? patientDocuments,
        object dbService,
        object dictService,
        object snackbarService,
        Action<PatientNoteEntity>? onSavedCallback)
    {
        _doku = doku;
        _patient = patient;
        _patientDocuments = patientDocuments;
        _databaseService = dbService;
        _dictationService = dictService;
        _snackbarService = snackbarService;
        _onSavedCallback = onSavedCallback;

        WindowTitle = "Dokumentation bearbeiten - " + patient.Vorname + " " + patient.Nachname;
        var geburtstag = patient.Geburtstag?.ToString("dd.MM.yyyy") ?? "Kein Datum";
        PatientNameDisplay = $"{patient.Vorname} {patient.Nachname} (* {geburtstag})";
        // A note without a period start defaults to today.
        ZeitraumVon = doku.ZeitraumVon ?? DateTime.Today;

        ParseDokuContent();
        UpdateSnapshot();

        TryRestoreAutoRecoveryDraft();
    }

    /// <summary>
    /// Builds the per-patient draft path under the roaming application data folder, creating the
    /// folder on demand.
    /// </summary>
    private string GetAutoDraftFilePath()
    {
        var appDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PraxismanagerV2",
            "DokuDrafts");

        if (!Directory.Exists(appDataRoot))
        {
            Directory.CreateDirectory(appDataRoot);
        }

        // Locked notes with an Id get their own draft; editable ones share one key per patient.
        // Example: patient "42", locked note "abc" gives draft_42_edit_abc.json, an editable note
        // gives draft_42_new.json.
        var draftKey = IsReadOnly && !string.IsNullOrWhiteSpace(Doku?.Id)
            ? $"edit_{Doku.Id}"
            : "new";

        return Path.Combine(appDataRoot, $"draft_{Patient.Id}_{draftKey}.json");
    }

    /// <summary>
    /// Merges a draft over the parsed state without replacing anything the stored note already
    /// holds as fixed; any error, including a corrupt file, leaves the editor as parsed.
    /// </summary>
    private void TryRestoreAutoRecoveryDraft()
    {
        try
        {
            var draftPath = GetAutoDraftFilePath();
            if (!File.Exists(draftPath)) return;

            var json = File.ReadAllText(draftPath);
            var draft = JsonSerializer.Deserialize<DokuAutoDraftDto>(json);
            // A draft for a different patient is ignored, compared case-insensitively.
            if (draft == null || !string.Equals(draft.PatientId, Patient.Id, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var hasRestored = false;

            // Main text and period are only restored while the note is editable, so a locked
            // note's text stays as stored.
            if (!IsReadOnly && !string.IsNullOrWhiteSpace(draft.Text) && !string.Equals(draft.Text, Text, StringComparison.Ordinal))
            {
                Text = draft.Text;
                hasRestored = true;
            }

            if (!IsReadOnly && draft.ZeitraumVon != DateTime.MinValue)
            {
                ZeitraumVon = draft.ZeitraumVon.Date;
            }

            // Marker state from the draft only fills an empty field and never overrides the stored
            // one.
            if (!string.IsNullOrWhiteSpace(draft.MarkerState) && string.IsNullOrWhiteSpace(MarkerState))
            {
                MarkerState = draft.MarkerState;
                hasRestored = true;
            }

            // Only image paths that still exist on disk and are not already listed are added back.
            if (draft.Images != null && draft.Images.Count > 0)
            {
                foreach (var img in draft.Images)
                {
                    if (!string.IsNullOrWhiteSpace(img) && File.Exists(img) && !Images.Contains(img))
                    {
                        Images.Add(img);
                        hasRestored = true;
                    }
                }
            }

            if (draft.Nachtraege != null && draft.Nachtraege.Count > 0)
            {
                foreach (var nDto in draft.Nachtraege)
                {
                    // Locked or blank addenda in the draft are skipped; an existing addendum is
                    // only overwritten while it is still unlocked, and unknown Ids are added as
                    // new unlocked entries.
                    if (!nDto.IsLocked && !string.IsNullOrWhiteSpace(nDto.Text))
                    {
                        var existing = Nachtraege.FirstOrDefault(x => x.Id == nDto.Id);
                        if (existing != null && !existing.IsLocked)
                        {
                            existing.Text = nDto.Text;
                            hasRestored = true;
                        }
                        else if (existing == null)
                        {
                            // Missing Id or creation time in the draft get a fresh Guid and the
                            // current time.
                            Nachtraege.Add(new DokuNachtragItem
                            {
                                Id = string.IsNullOrWhiteSpace(nDto.Id) ? Guid.NewGuid().ToString("N") : nDto.Id,
                                ErstelltAm = nDto.ErstelltAm == DateTime.MinValue ? DateTime.Now : nDto.ErstelltAm,
                                Text = nDto.Text,
                                IsLocked = false
                            });
                            hasRestored = true;
                        }
                    }
                }
            }

            // The status text only appears when something actually changed the editor state.
            if (hasRestored)
            {
                AutoDraftStatusText = $"💾 Ungespeicherter Entwurf ({draft.SavedAt:dd.MM. HH:mm} Uhr) wiederhergestellt";
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes the current editor state as a draft, or deletes the draft when nothing differs from
    /// the snapshot; errors are swallowed.
    /// </summary>
    public void SaveAutoRecoveryDraft()
    {
        if (_isSavedToDb) return;

        try
        {
            if (!HasUnsavedChanges())
            {
                DeleteAutoRecoveryDraft();
                return;
            }

            // Images keep their full paths here, unlike the snapshot and the saved note, so
            // restore can check that each file exists.
            var draft = new DokuAutoDraftDto
            {
                PatientId = Patient.Id,
                DokuId = Doku?.Id ?? string.Empty,
                ZeitraumVon = ZeitraumVon.Date,
                Text = Text ?? string.Empty,
                Images = Images.ToList(),
                MarkerState = MarkerState ?? string.Empty,
                Nachtraege = Nachtraege.Select(n => new DokuNachtragDraftDto
                {
                    Id = n.Id,
                    ErstelltAm = n.ErstelltAm,
                    Text = n.Text ?? string.Empty,
                    IsLocked = n.IsLocked
                }).ToList(),
                SavedAt = DateTime.Now
            };

            var json = JsonSerializer.Serialize(draft);
            // The path depends on IsReadOnly at call time, see GetAutoDraftFilePath.
            File.WriteAllText(GetAutoDraftFilePath(), json);
            AutoDraftStatusText = $"💾 Automatisch zwischengespeichert ({draft.SavedAt:HH:mm} Uhr)";
        }
        catch
        {
        }
    }

    /// <summary>
    /// Removes the draft at the path for the current lock state and clears the status line;
    /// failures are ignored.
    /// </summary>
    public void DeleteAutoRecoveryDraft()
    {
        try
        {
            var draftPath = GetAutoDraftFilePath();
            if (File.Exists(draftPath))
            {
                File.Delete(draftPath);
            }
            // Cleared even when no file existed.
            AutoDraftStatusText = string.Empty;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Serialization shape of the draft file; the defaults apply to fields missing in the JSON.
    /// </summary>
    private sealed class DokuAutoDraftDto
    {
        public string PatientId { get; set; } = string.Empty;
        public string DokuId { get; set; } = string.Empty;
        /// <summary>
        /// A missing period in the JSON therefore becomes today rather than MinValue, so the
        /// restore check only skips an explicit MinValue.
        /// </summary>
        public DateTime ZeitraumVon { get; set; } = DateTime.Today;
        public string Text { get; set; } = string.Empty;
        public List<string> Images { get; set; } = new();
        public string MarkerState { get; set; } = string.Empty;
        public List<DokuNachtragDraftDto> Nachtraege { get; set; } = new();
        public DateTime SavedAt { get; set; } = DateTime.Now;
    }

    private sealed class DokuNachtragDraftDto
    {
        public string Id { get; set; } = string.Empty;
        public DateTime ErstelltAm { get; set; } = DateTime.Now;
        public string Text { get; set; } = string.Empty;
        public bool IsLocked { get; set; }
    }

    /// <summary>
    /// Fills Text, MarkerState, IsReadOnly, Images and Nachtraege from Doku.Inhalt, and starts a
    /// background load for images not on disk.
    /// </summary>
    private void ParseDokuContent()
    {
        // Leading and trailing NUL, space, CR and LF are trimmed before the format check; null
        // content becomes empty.
        var content = Doku.Inhalt?.Trim('\0', ' ', '\r', '\n') ?? string.Empty;

        // Only content that looks like the JSON written by SaveAsync is parsed; anything else is
        // shown as plain text.
        if (content.StartsWith("{") && content.Contains("\"Text\""))
        {
            try
            {
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;

                Text = root.TryGetProperty("Text", out var textProp) && textProp.ValueKind == JsonValueKind.String
                    ? textProp.GetString() ?? ""
                    : "";

                MarkerState = root.TryGetProperty("MarkerState", out var markerProp) && markerProp.ValueKind == JsonValueKind.String
                    ? markerProp.GetString() ?? ""
                    : "";

                // Only a literal JSON true locks the note; a missing or non-boolean IsLocked
                // leaves it editable.
                IsReadOnly = root.TryGetProperty("IsLocked", out var lockProp) && lockProp.ValueKind == JsonValueKind.True;

                if (root.TryGetProperty("Images", out var imgsProp) && imgsProp.ValueKind == JsonValueKind.Array)
                {
                    // Stored names are resolved first in the writable patient folder, then in the
                    // application data folder for that patient.
                    var safeDocsFolder = GetSafePatientDocsFolder();
                    var appDataDocsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Dokumente", Patient.Id);

                    var missingCloudFiles = new List<string>();

                    foreach (var imgEl in imgsProp.EnumerateArray())
                    {
                        if (imgEl.ValueKind == JsonValueKind.String)
                        {
                            var fileName = imgEl.GetString() ?? "";
                            if (!string.IsNullOrWhiteSpace(fileName))
                            {
                                // Any directory part and one trailing .aes suffix are dropped.
                                // Example: "C:\x\scan.png.aes" becomes "scan.png".
                                var cleanFileName = Path.GetFileName(fileName);
                                if (cleanFileName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                                {
                                    cleanFileName = cleanFileName.Substring(0, cleanFileName.Length - 4);
                                }

                                var localSafePath = Path.Combine(safeDocsFolder, cleanFileName);
                                var localAppDataPath = Path.Combine(appDataDocsFolder, cleanFileName);

                                if (System.IO.File.Exists(localSafePath))
                                {
                                    Images.Add(localSafePath);
                                }
                                else if (System.IO.File.Exists(localAppDataPath))
                                {
                                    Images.Add(localAppDataPath);
                                }
                                else
                                {
                                    // Names found in neither folder are remembered so the
                                    // background load can add them without marking the note as
                                    // changed.
                                    missingCloudFiles.Add(cleanFileName);
                                }
                            }
                        }
                    }

                    // The load is not awaited; its images arrive on the UI thread after the
                    // constructor has taken the snapshot.
                    if (missingCloudFiles.Count > 0)
                    {
                        _baselineCloudFiles.UnionWith(missingCloudFiles);
                        _ = LoadEncryptedOrCloudDokuImagesAsync(missingCloudFiles, appDataDocsFolder);
                    }
                }

                if (root.TryGetProperty("Nachtraege", out var narrProp) && narrProp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var narrEl in narrProp.EnumerateArray())
                    {
                        // A missing Id gets a fresh Guid, and a missing Text becomes empty.
                        var nItem = new DokuNachtragItem
                        {
                            Id = narrEl.TryGetProperty("Id", out var idP) ? idP.GetString() ?? Guid.NewGuid().ToString() : Guid.NewGuid().ToString(),
                            Text = narrEl.TryGetProperty("Text", out var tP) ? tP.GetString() ?? "" : "",
                            IsLocked = narrEl.TryGetProperty("IsLocked", out var lP) && lP.ValueKind == JsonValueKind.True
                        };
                        // ErstelltAm is read with RoundtripKind to match the "o" format SaveAsync
                        // writes; an unparsable value keeps the item's own default.
                        if (narrEl.TryGetProperty("ErstelltAm", out var eP) && DateTime.TryParse(eP.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                        {
                            nItem.ErstelltAm = dt;
                        }
                        Nachtraege.Add(nItem);
                    }
                }
            }
            catch
            {
                // If the JSON cannot be parsed, the raw content is shown as text and locked unless
                // blank, the same as for non-JSON content.
                Text = content;
                IsReadOnly = !string.IsNullOrWhiteSpace(content);
            }
        }
        else
        {
            // Non-JSON content that is not blank opens locked; an empty note opens editable.
            Text = content;
            IsReadOnly = !string.IsNullOrWhiteSpace(content);
        }

        // Raised here because IsReadOnly may have changed in any of the branches above.
        OnPropertyChanged(nameof(IsNotReadOnly));
    }

    /// <summary>
    /// Serializes the current state in the same shape as UpdateSnapshot and compares the strings;
    /// the compared fields are text, image file names, marker state, lock flag and addenda.
    /// </summary>
    public bool HasUnsavedChanges()
    {
        // After a successful save nothing counts as unsaved.
        if (_isSavedToDb) return false;

        // Creation times use the round-trip "o" format so both sides serialize identically.
        var currentNachtraege = Nachtraege
            .Select(n => new { n.Id, ErstelltAm = n.ErstelltAm.ToString("o"), n.Text, n.IsLocked })
            .ToList();

        var currentState = new
        {
            Text = Text ?? "",
            Images = Images.Select(p => Path.GetFileName(p)).ToList(),
            MarkerState = MarkerState ?? "",
            IsLocked = IsReadOnly,
            Nachtraege = currentNachtraege
        };

        // Images are compared by file name only, so the same file under a temp or local path does
        // not count as a change.
        var serialized = JsonSerializer.Serialize(currentState);
        return serialized != _originalSnapshot;
    }

    /// <summary>
    /// Resets the baseline for HasUnsavedChanges; its shape must stay identical to the one built
    /// there.
    /// </summary>
    private void UpdateSnapshot()
    {
        var currentNachtraege = Nachtraege
            .Select(n => new { n.Id, ErstelltAm = n.ErstelltAm.ToString("o"), n.Text, n.IsLocked })
            .ToList();

        var currentState = new
        {
            Text = Text ?? "",
            Images = Images.Select(p => Path.GetFileName(p)).ToList(),
            MarkerState = MarkerState ?? "",
            IsLocked = IsReadOnly,
            Nachtraege = currentNachtraege
        };

        _originalSnapshot = JsonSerializer.Serialize(currentState);
    }

    /// <summary>
    /// Adds an empty, unlocked addendum stamped with the current time; SaveAsync drops it again if
    /// left blank.
    /// </summary>
    [RelayCommand]
    private void AddNachtrag()
    {
        Nachtraege.Add(new DokuNachtragItem
        {
            Id = Guid.NewGuid().ToString("N"),
            ErstelltAm = DateTime.Now,
            Text = "",
            IsLocked = false
        });
    }

    /// <summary>
    /// Freezes the note and all addenda, writes it through the database service, uploads images
    /// when AppSession.IsUltra is set, then removes drafts and closes the window.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync(System.Windows.Window window)
    {
        // Blank addenda are removed before locking so they are neither saved nor frozen.
        var emptyNachtraege = Nachtraege.Where(n => string.IsNullOrWhiteSpace(n.Text)).ToList();
        foreach (var en in emptyNachtraege)
        {
            Nachtraege.Remove(en);
        }

        // Taken before IsReadOnly becomes true, because the lock changes the draft key from "new"
        // to "edit_{Id}" and this older file must also be deleted.
        var draftPathBeforeLock = GetAutoDraftFilePath();
        var wasReadOnly = IsReadOnly;
        // The previous lock state and entity values are kept so a failed database write can be
        // rolled back.
        var lockedBefore = Nachtraege.Where(n => n.IsLocked).ToList();
        var previousInhalt = Doku.Inhalt;
        var previousZeitraumVon = Doku.ZeitraumVon;
        var previousModifiedAt = Doku.ModifiedAt;

        // Saving always locks the main text, even if it was editable before.
        IsReadOnly = true;
        OnPropertyChanged(nameof(IsNotReadOnly));

        foreach (var n in Nachtraege)
        {
            n.IsLocked = true;
        }
        
        // Same shape as the snapshot, so reopening a saved note starts without unsaved changes.
        var nachtraegeDtos = Nachtraege.Select(n => new
        {
            Id = n.Id,
            ErstelltAm = n.ErstelltAm.ToString("o"),
            Text = n.Text,
            IsLocked = n.IsLocked
        }).ToList();

        var docObj = new
        {
            Text = Text ?? "",
            Images = Images.Select(p => Path.GetFileName(p)).ToList(),
            MarkerState = MarkerState ?? "",
            IsLocked = IsReadOnly,
            Nachtraege = nachtraegeDtos
        };

        // The entity is modified before the write; the catch below restores these three fields.
        Doku.Inhalt = JsonSerializer.Serialize(docObj);
        Doku.ZeitraumVon = ZeitraumVon.Date;
        Doku.ModifiedAt = DateTime.Now;

        try
        {
            await _databaseService.SavePatientNoteAsync(Doku);
        }
        catch
        {
            // On failure the lock flags and entity fields are restored and the exception is
            // rethrown, so the window stays open and nothing after this point runs; removed blank
            // addenda stay removed.
            IsReadOnly = wasReadOnly;
            OnPropertyChanged(nameof(IsNotReadOnly));
            foreach (var n in Nachtraege)
            {
                n.IsLocked = lockedBefore.Contains(n);
            }
            Doku.Inhalt = previousInhalt;
            Doku.ZeitraumVon = previousZeitraumVon;
            Doku.ModifiedAt = previousModifiedAt;
            throw;
        }

        // Uploads run only after the note is stored; any upload or encryption error is swallowed
        // and does not undo the save.
        var isUltra = PraxismanagerV2.Core.AppSession.IsUltra;
        if (isUltra && Images != null && Images.Count > 0)
        {
            try
            {
                // Uses the registered crypto service if the service provider has one, otherwise a
                // new instance; without a key nothing is uploaded.
                var cryptoService = (PraxismanagerV2.Core.Interfaces.ICryptoService?)App.Services?.GetService(typeof(PraxismanagerV2.Core.Interfaces.ICryptoService)) ?? new PraxismanagerV2.Services.CryptoService();
                var key = cryptoService.RetrieveAndUnprotectDbKey();
                
                if (!string.IsNullOrEmpty(key))
                {
                    var appDataDocsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Dokumente", Patient.Id);
                    if (!Directory.Exists(appDataDocsFolder))
                    {
                        Directory.CreateDirectory(appDataDocsFolder);
                    }

                    // Iterates a copy of the list, and skips blank entries and files that no
                    // longer exist.
                    foreach (var img in Images.ToList())
                    {
                        if (string.IsNullOrWhiteSpace(img) || !System.IO.File.Exists(img)) continue;
                        var fName = Path.GetFileName(img);

                        // Files that already end in .aes are uploaded as they are, under their own
                        // name.
                        if (fName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                        {
                            await _databaseService.UploadCloudDocumentAsync(Patient.Id, fName, await System.IO.File.ReadAllBytesAsync(img));
                            continue;
                        }

                        // Other files are encrypted to "<name>.aes" in the application data folder
                        // and uploaded under the plain name, which is the name
                        // LoadEncryptedOrCloudDokuImagesAsync later downloads.
                        var encDestPath = Path.Combine(appDataDocsFolder, fName + ".aes");
                        await Helpers.FileSecurityHelper.EncryptFileAsync(img, encDestPath, key);
                        await _databaseService.UploadCloudDocumentAsync(Patient.Id, fName, await System.IO.File.ReadAllBytesAsync(encDestPath));
                    }
                }
            }
            catch
            {
            }
        }

        // Set first so the draft calls below and any later auto-save see the note as saved.
        _isSavedToDb = true;
        // IsReadOnly is now true, so this removes the draft at the locked key; the next block
        // removes the one from before the lock.
        DeleteAutoRecoveryDraft();
        try
        {
            if (File.Exists(draftPathBeforeLock))
            {
                File.Delete(draftPathBeforeLock);
            }
        }
        catch
        {
        }

        // The callback and the notice only run after a successful database write.
        _onSavedCallback?.Invoke(Doku);

        _snackbarService?.Show("Gespeichert", "Doku rechtssicher eingefroren.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Checkmark24), TimeSpan.FromSeconds(2));

        window?.Close();
    }

    [RelayCommand]
    private void Cancel(System.Windows.Window window)
    {
        window?.Close();
    }

    /// <summary>
    /// The first call starts recording; the second stops it, transcribes and inserts the text.
    /// Calls during transcription are ignored.
    /// </summary>
    [RelayCommand]
    private async Task ToggleDictationAsync()
    {
        if (IsTranscribing) return;

        if (!IsDictating)
        {
            IsDictating = true;
            _dictationService.StartRecording();
        }
        else
        {
            IsDictating = false;
            IsTranscribing = true;
            
            // The token only stops the status message loop; the loop task is not awaited.
            using var cts = new CancellationTokenSource();
            _ = CycleTranscriptionMessagesAsync(cts.Token);

            string transcribedText;
            try
            {
                transcribedText = await _dictationService.StopRecordingAndTranscribeAsync();
            }
            finally
            {
                // Runs even if transcription throws, so the busy flags and the message are always
                // reset.
                cts.Cancel();
                IsTranscribing = false;
                TranscriptionMessage = string.Empty;
            }

            // Blank results change nothing.
            if (!string.IsNullOrWhiteSpace(transcribedText))
            {
                // Dictation goes into the main text while it is editable, otherwise into the last
                // unlocked addendum, creating one if all are locked.
                if (!IsReadOnly)
                {
                    var oldRtf = Text;
                    string newRtf = AppendTextToRtf(oldRtf, transcribedText);
                    Text = newRtf;
                }
                else
                {
                    var lastNachtrag = Nachtraege.LastOrDefault(n => !n.IsLocked);
                    if (lastNachtrag == null)
                    {
                        lastNachtrag = new DokuNachtragItem
                        {
                            Id = Guid.NewGuid().ToString("N"),
                            ErstelltAm = DateTime.Now,
                            Text = "",
                            IsLocked = false
                        };
                        Nachtraege.Add(lastNachtrag);
                    }

                    var oldRtf = lastNachtrag.Text;
                    string newRtf = AppendTextToRtf(oldRtf, transcribedText);
                    lastNachtrag.Text = newRtf;
                }
            }
        }
    }

    /// <summary>
    /// Appends text on a new line, going through a WPF RichTextBox when the target is RTF so the
    /// result stays valid RTF.
    /// </summary>
    private string AppendTextToRtf(string rtf, string appendText)
    {
        // Non-RTF text is joined with a newline only when something is already there. Example: ""
        // and "Hallo" give "Hallo", "A" and "B" give "A\nB".
        if (string.IsNullOrWhiteSpace(rtf) || !rtf.StartsWith(@"{\rtf"))
        {
            return rtf + (string.IsNullOrWhiteSpace(rtf) ? "" : "\n") + appendText;
        }

        string resultRtf = rtf;
        // Dispatcher.Invoke runs this on the UI thread, which the RichTextBox needs, and blocks
        // the caller until the result is ready.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var rtb = new RichTextBox();
            var range = new System.Windows.Documents.TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
            try
            {
                // The RTF string is converted with Encoding.Default, and the saved result is read
                // back with the same encoding.
                byte[] bytes = Encoding.Default.GetBytes(rtf);
                using (var ms = new MemoryStream(bytes))
                {
                    range.Load(ms, System.Windows.DataFormats.Rtf);
                }
            }
            catch
            {
                // If the content cannot be loaded as RTF, it is inserted as literal text so
                // nothing is lost.
                rtb.AppendText(rtf);
            }

            rtb.AppendText("\n" + appendText);

            // A fresh range over the whole document is taken so the appended paragraph is part of
            // what gets saved.
            using (var ms = new MemoryStream())
            {
                range = new System.Windows.Documents.TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
                range.Save(ms, System.Windows.DataFormats.Rtf);
                ms.Position = 0;
                using (var sr = new StreamReader(ms, Encoding.Default))
                {
                    resultRtf = sr.ReadToEnd();
                }
            }
        });
        return resultRtf;
    }

    /// <summary>
    /// Rotates through three status messages at random intervals of 1.5 to 3 seconds until the
    /// token is cancelled.
    /// </summary>
    private async Task CycleTranscriptionMessagesAsync(CancellationToken token)
    {
        var messages = new[] { "Analysiere Sprache...", "Verarbeite Audio...", "Extrahiere Text..." };
        int index = 0;
        var rand = new Random();
        try
        {
            while (!token.IsCancellationRequested)
            {
                TranscriptionMessage = messages[index];
                index = (index + 1) % messages.Length;
                // Cancellation during the delay throws TaskCanceledException, which ends the loop
                // quietly.
                await Task.Delay(rand.Next(1500, 3000), token);
            }
        }
        catch (TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// Opens the body map dialog with the current markers and, on confirm, applies its markers,
    /// legend text and generated images to the note.
    /// </summary>
    [RelayCommand]
    private async Task OpenBodyMapAsync()
    {
        var dlg = new Views.Windows.BodyMapWindow(MarkerState, ZeitraumVon, Patient?.Geschlecht, Patient?.DisplayName);
        if (dlg.ShowDialog() == true)
        {
            // The marker state is replaced wholesale by the dialog result.
            MarkerState = dlg.ResultMarkerStateJson;

            var headerLine = "--- Body Map Notizen ---";
            if (!string.IsNullOrWhiteSpace(dlg.ResultLegendText))
            {
                // When editable, the legend is appended to the main text; without an existing
                // header, two extra blank lines go before it.
                if (!IsReadOnly)
                {
                    var combinedNewText = headerLine + "\n" + dlg.ResultLegendText;
                    string plainText = GetPlainTextFromRtf(Text);

                    if (plainText.Contains(headerLine))
                    {
                        Text = AppendTextToRtf(Text, combinedNewText);
                    }
                    else
                    {
                        Text = AppendTextToRtf(Text, "\n\n" + combinedNewText);
                    }
                }
                else
                {
                    // When locked, the main text and all addenda are flattened into plain text so
                    // that legend lines already written anywhere are not repeated.
                    string combinedPlain = GetPlainTextFromRtf(Text) + "\n" + string.Join("\n", Nachtraege.Select(n => GetPlainTextFromRtf(n.Text)));

                    var existingLines = new HashSet<string>(combinedPlain.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()));
                    // Lines are trimmed and compared exactly. Example: legend "Knie
                    // links\nSchulter" where "Knie links" already appears leaves only "Schulter".
                    var newLines = dlg.ResultLegendText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => !existingLines.Contains(l)).ToList();

                    if (newLines.Any())
                    {
                        var headerSupp = "--- Body Map (Ergänzung) ---";
                        // The new lines go under a supplement header into the last unlocked
                        // addendum, which is created if none exists.
                        var unlockedNachtrag = Nachtraege.LastOrDefault(n => !n.IsLocked);
                        if (unlockedNachtrag == null)
                        {
                            unlockedNachtrag = new DokuNachtragItem
                            {
                                Id = Guid.NewGuid().ToString("N"),
                                ErstelltAm = DateTime.Now,
                                Text = "",
                                IsLocked = false
                            };
                            Nachtraege.Add(unlockedNachtrag);
                        }

                        string currentRtf = unlockedNachtrag.Text;
                        var toAppend = headerSupp + "\n" + string.Join("\n", newLines);
                        string newNachtragRtf = AppendTextToRtf(currentRtf, toAppend);
                        unlockedNachtrag.Text = newNachtragRtf;
                    }
                }
            }

            if (dlg.GeneratedImages != null)
            {
                // Earlier body map images, recognized by the BodyMap_ prefix, are replaced by the
                // new set.
                foreach (var oldImg in Images.Where(p => Path.GetFileName(p).StartsWith("BodyMap_", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    Images.Remove(oldImg);
                }

                var safeDocsFolder = GetSafePatientDocsFolder();
                foreach (var tempImg in dlg.GeneratedImages)
                {
                    var targetPath = Path.Combine(safeDocsFolder, Path.GetFileName(tempImg));
                    // Each generated file is copied into the writable patient folder unless it is
                    // already there.
                    if (System.IO.File.Exists(tempImg) && !tempImg.Equals(targetPath, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            System.IO.File.WriteAllBytes(targetPath, System.IO.File.ReadAllBytes(tempImg));
                        }
                        catch
                        {
                            // If the copy fails, the temporary file itself is attached instead.
                            targetPath = tempImg;
                        }
                    }
                    if (!Images.Contains(targetPath)) Images.Add(targetPath);
                }
            }
        }
    }

    /// <summary>
    /// Returns the plain text of RTF content using the same RichTextBox approach as
    /// AppendTextToRtf; non-RTF input is returned unchanged.
    /// </summary>
    private string GetPlainTextFromRtf(string rtfText)
    {
        if (string.IsNullOrWhiteSpace(rtfText) || !rtfText.StartsWith(@"{\rtf")) return rtfText;
        
        string plainText = rtfText;
        Application.Current.Dispatcher.Invoke(() =>
        {
            var rtb = new RichTextBox();
            var range = new System.Windows.Documents.TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
            try
            {
                byte[] bytes = Encoding.Default.GetBytes(rtfText);
                using (var ms = new MemoryStream(bytes))
                {
                    range.Load(ms, System.Windows.DataFormats.Rtf);
                }
            }
            catch
            {
                rtb.AppendText(rtfText);
            }
            // Trailing line breaks that the document adds are trimmed.
            plainText = range.Text.TrimEnd('\r', '\n');
        });
        return plainText;
    }

    private string GetSafePatientDocsFolder()
    {
        return Helpers.SafeFile.GetWritablePatientDocFolder(Patient.Id);
    }

    /// <summary>
    /// Lets the user either pick files from disk or choose an existing patient document, and
    /// attaches the result.
    /// </summary>
    [RelayCommand]
    private void AddAttachment()
    {
        var existingDocs = _patientDocuments?.ToList() ?? new List<PatientNoteEntity>();
        var selectDlg = new Views.Windows.SelectPatientDocumentWindow(existingDocs);
        if (selectDlg.ShowDialog() == true)
        {
            var safeDocsFolder = GetSafePatientDocsFolder();

            // Chosen local files are copied, overwriting, into the writable patient folder; a
            // failure skips only that file.
            if (selectDlg.IsLocalBrowse)
            {
                Microsoft.Win32.OpenFileDialog dlg = new()
                {
                    Title = "Dokument / Bild anhängen",
                    Filter = "Bilder & PDFs|*.pdf;*.jpg;*.jpeg;*.png",
                    Multiselect = true
                };

                if (dlg.ShowDialog() == true)
                {
                    foreach (var file in dlg.FileNames)
                    {
                        var fName = Path.GetFileName(file);
                        var destPath = Path.Combine(safeDocsFolder, fName);
                        try
                        {
                            if (file != destPath)
                            {
                                System.IO.File.Copy(file, destPath, true);
                            }
                            // A file whose name is already attached is copied but not added a
                            // second time.
                            if (!Images.Any(p => Path.GetFileName(p).Equals(Path.GetFileName(file), StringComparison.OrdinalIgnoreCase)))
                            {
                                Images.Add(destPath);
                            }
                        }
                        catch { }
                    }
                }
            }
            else if (selectDlg.SelectedDocument != null)
            {
                // The selected document's Inhalt is treated as a file name here, with a trailing
                // .aes removed.
                var dbFileName = selectDlg.SelectedDocument.Inhalt;
                var cleanName = dbFileName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase)
                    ? dbFileName.Substring(0, dbFileName.Length - 4)
                    : dbFileName;

                var appDataDocsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Dokumente", Patient.Id);

                var localSafePath = Path.Combine(safeDocsFolder, cleanName);
                // An existing local copy is attached directly; otherwise it is loaded in the
                // background.
                if (System.IO.File.Exists(localSafePath))
                {
                    if (!Images.Any(p => Path.GetFileName(p).Equals(cleanName, StringComparison.OrdinalIgnoreCase)))
                    {
                        Images.Add(localSafePath);
                    }
                }
                else
                {
                    // This name is not in the baseline set, so once loaded it shows as an unsaved
                    // change.
                    _ = LoadEncryptedOrCloudDokuImagesAsync(new List<string> { cleanName }, appDataDocsFolder);
                }
            }
        }
    }

    /// <summary>
    /// For each name, uses or downloads "&lt;name&gt;.aes", decrypts it into a per-patient temp
    /// folder and adds it on the UI thread; the first exception ends the whole run silently.
    /// </summary>
    private async Task LoadEncryptedOrCloudDokuImagesAsync(List<string> fileNames, string appDataDocsFolder)
    {
        try
        {
            // The key is fetched once for all files; without one, nothing is decrypted or added.
            var cryptoService = (PraxismanagerV2.Core.Interfaces.ICryptoService?)App.Services?.GetService(typeof(PraxismanagerV2.Core.Interfaces.ICryptoService)) ?? new PraxismanagerV2.Services.CryptoService();
            var key = cryptoService.RetrieveAndUnprotectDbKey();
            
            if (!Directory.Exists(appDataDocsFolder))
            {
                Directory.CreateDirectory(appDataDocsFolder);
            }

            // Decrypted copies keep their original file name in this folder, so the file-name
            // comparisons elsewhere match.
            var tempSubFolder = Path.Combine(Path.GetTempPath(), "SolreTo_DokuEdit_" + Patient.Id);
            if (!Directory.Exists(tempSubFolder))
            {
                Directory.CreateDirectory(tempSubFolder);
            }

            foreach (var fName in fileNames)
            {
                var encryptedDownloadPath = Path.Combine(appDataDocsFolder, fName + ".aes");

                // A missing encrypted copy is downloaded only when AppSession.IsUltra is set, and
                // an empty download is not written.
                if (!System.IO.File.Exists(encryptedDownloadPath))
                {
                    if (PraxismanagerV2.Core.AppSession.IsUltra)
                    {
                        var cloudBytes = await _databaseService.DownloadCloudDocumentAsync(Patient.Id, fName);
                        if (cloudBytes != null && cloudBytes.Length > 0)
                        {
                            await File.WriteAllBytesAsync(encryptedDownloadPath, cloudBytes);
                        }
                    }
                }

                if (System.IO.File.Exists(encryptedDownloadPath) && !string.IsNullOrEmpty(key))
                {
                    // The helper's temp file is copied under the original name and then deleted; a
                    // failed delete is ignored.
                    var tempFilePath = await Helpers.FileSecurityHelper.DecryptToTempFileAsync(encryptedDownloadPath, key, Path.GetExtension(fName));
                    var finalTemp = Path.Combine(tempSubFolder, fName);

                    System.IO.File.Copy(tempFilePath, finalTemp, true);
                    try
                    {
                        System.IO.File.Delete(tempFilePath);
                    }
                    catch
                    {
                    }

                    // Images is bound to the UI, so the add and the snapshot check run on the
                    // dispatcher thread.
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        if (!Images.Any(p => Path.GetFileName(p).Equals(fName, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Checked before the add so that only a load into an otherwise
                            // unchanged editor resets the baseline.
                            var wasUnchanged = !HasUnsavedChanges();
                            Images.Add(finalTemp);
                            // The constructor's snapshot was taken before these background loads,
                            // so for images stored with the note the baseline is reset, while no
                            // other change is pending, to keep a decrypted image from showing as
                            // an unsaved change.
                            if (_baselineCloudFiles.Remove(fName) && wasUnchanged)
                            {
                                UpdateSnapshot();
                            }
                        }
                    });
                }
            }
        }
        catch
        {
        }
    }
}
