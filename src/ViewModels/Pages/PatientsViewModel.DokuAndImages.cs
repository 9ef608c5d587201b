/*
 * Converts the stored content of a patient's Doku notes between RTF, Markdown and plain text,
 * exports notes to PDF and passes a Therapiebericht on to an email preview. It also builds a
 * read-only history with decrypted images and body maps, runs a fullscreen image viewer with
 * wrap-around navigation, and starts new notes from appointments. Note content is parsed as a JSON
 * object with Text, Nachtraege and Images keys, and its RTF is handled in throwaway RichTextBox
 * controls on the UI dispatcher. The viewer shares _currentFullscreenImageList and
 * _currentFullscreenImageIndex. OpenFullscreenImage must fill them before Next or Prev can move,
 * and CloseFullscreenImage empties them again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using PraxismanagerV2.Core.Helpers;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Threading;
using Velopack;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        #region Anti-Crash Werkplaatze & Locking Gebundelde Bestandserkenning
        /// <summary>
        /// Probes a file by opening it for writing with FileShare.None. If another handle holds it,
        /// the open throws an IOException and the file counts as locked. Only IOException is
        /// caught, so other failures such as denied access reach the caller.
        /// </summary>
        private bool IsFileLocked(string filePath)
        {
            // A missing file is reported as not locked rather than as an error.
            if (!File.Exists(filePath)) return false;

            try
            {
                using FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Write, FileShare.None);
                stream.Close();
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }
        #endregion

        // ======================================================================
        // MIJN TECHNISCHE WERK: Der Perfekte Rich-Text zu Markdown Rekonstruktor (mit WPF-Visual Emulator)
        // ======================================================================
        private string ExtractRunsFromInlines(InlineCollection inlines)
        {
            // Writes inline content to Markdown-style text run by run, in document order.
            // GetMarkdownFromRtf calls it once for each paragraph or list item.
            var sb = new StringBuilder();
            foreach (var inline in inlines)
            {
                if (inline is Run run)
                {
                    var text = run.Text;
                    // Empty runs are skipped, so no bare marker pairs such as **** are emitted.
                    if (string.IsNullOrEmpty(text)) continue;

                    // FontWeight and FontStyle are inherited properties, so bold or italic set on
                    // an enclosing span is seen on the run itself. Any weight from SemiBold (600)
                    // upward counts as bold.
                    bool isBold = run.FontWeight >= FontWeights.SemiBold;
                    bool isItalic = run.FontStyle == FontStyles.Italic;
                    // Any decoration at all, not only underline, is written as an underline
                    // marker.
                    bool isUnderline = run.TextDecorations != null && run.TextDecorations.Count > 0;

                    // A bold and italic run gives ***text***, bold alone gives **text**, and
                    // italic alone gives *text*.
                    string marker = isBold && isItalic ? "***" : isBold ? "**" : isItalic ? "*" : string.Empty;

                    // Underline markers go outside the emphasis markers, so an underlined bold run
                    // becomes __**text**__.
                    if (isUnderline) sb.Append("__");
                    sb.Append(marker);
                    sb.Append(text);
                    sb.Append(marker);
                    if (isUnderline) sb.Append("__");
                }
                else if (inline is Span span)
                {
                    // Span and its subclasses, such as Hyperlink, are recursed into, so their
                    // inner runs are written in place.
                    sb.Append(ExtractRunsFromInlines(span.Inlines));
                }
                else if (inline is LineBreak)
                {
                    // Other inline kinds, such as embedded UI containers, match no branch and add
                    // nothing.
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }

        // ======================================================================
        // MIJN TECHNISCHE HELFER-METHODE: Wandelt RTF in Anzeige-Markdown
        // ======================================================================
        private string GetMarkdownFromRtf(string rtfText)
        {
            // Empty or whitespace input yields an empty string. Text without the RTF header is
            // treated as already plain and only goes through the quote-marker helper.
            if (string.IsNullOrWhiteSpace(rtfText)) return string.Empty;
            if (!rtfText.StartsWith("{\\rtf")) return PraxismanagerV2.Views.Windows.RtfHelper.ConvertQuoteMarkersToVisibleBars(rtfText);

            string markdown = string.Empty;
            // A RichTextBox has to be created and used on the UI thread, so the work runs through
            // Dispatcher.Invoke. Invoke waits for the delegate to finish, which is why markdown is
            // filled in before the return below.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var rtb = new System.Windows.Controls.RichTextBox();
                var range = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
                try
                {
                    // The RTF string is turned into bytes with Encoding.Default for the loader. If
                    // loading throws, the raw RTF source is inserted as plain text instead.
                    using var ms = new MemoryStream(Encoding.Default.GetBytes(rtfText));
                    range.Load(ms, DataFormats.Rtf);
                }
                catch
                {
                    rtb.AppendText(rtfText);
                }

                var sb = new StringBuilder();
                // Only top-level Paragraph and List blocks are converted. Tables, sections and
                // other block kinds are left out.
                foreach (var block in rtb.Document.Blocks)
                {
                    if (block is Paragraph paragraph)
                    {
                        sb.AppendLine(ExtractRunsFromInlines(paragraph.Inlines));
                    }
                    else if (block is System.Windows.Documents.List list)
                    {
                        // Each paragraph in a list item gets a "- " bullet whatever the list's
                        // marker style. Non-paragraph blocks inside an item, such as sub-lists,
                        // are dropped.
                        foreach (var listItem in list.ListItems)
                        {
                            foreach (var itemBlock in listItem.Blocks)
                            {
                                if (itemBlock is Paragraph itemParagraph)
                                {
                                    sb.AppendLine("- " + ExtractRunsFromInlines(itemParagraph.Inlines));
                                }
                            }
                        }
                    }
                }
                // The trailing line break left by the last AppendLine is trimmed, so callers can
                // add their own separators.
                markdown = sb.ToString().TrimEnd('\r', '\n');
            });
            // Both branches end in the same quote-marker helper, so RTF and plain input get the
            // same final treatment.
            return PraxismanagerV2.Views.Windows.RtfHelper.ConvertQuoteMarkersToVisibleBars(markdown);
        }

        // ======================================================================
        // MIJN PERFEKTE MATHEMATIK: Mixt editierbarem Nachtrag und tiefgefrorener Akte (RTF & Plain Text Emulator für die Vorschau)
        // ======================================================================
        private string CombineRtfAndPlain(string baseRtf, string plainHeader, string appendRtf)
        {
            // Builds one RTF document from three parts in this order: the base text, a bold
            // dark-orange header paragraph, then the appended text. OpenDokuHistoryAsync calls it
            // once per Nachtrag and feeds each result back in as baseRtf, so the entries pile up.
            // The output is RTF even when every input was plain.
            string result = string.Empty;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var rtb = new System.Windows.Controls.RichTextBox();
                // Base text in RTF is loaded with its formatting. Plain base text, or RTF that
                // fails to load, is inserted as plain text.
                if (!string.IsNullOrWhiteSpace(baseRtf) && baseRtf.StartsWith("{\\rtf"))
                {
                    var baseRange = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
                    try
                    {
                        using var ms = new MemoryStream(Encoding.Default.GetBytes(baseRtf));
                        baseRange.Load(ms, DataFormats.Rtf);
                    }
                    catch
                    {
                        rtb.AppendText(baseRtf);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(baseRtf))
                {
                    rtb.AppendText(baseRtf);
                }

                // The header is built in code as a Run rather than parsed, so it is always plain
                // text styled here. An empty or whitespace header adds no paragraph.
                if (!string.IsNullOrWhiteSpace(plainHeader))
                {
                    var headerRun = new Run(plainHeader)
                    {
                        FontWeight = FontWeights.Bold,
                        Foreground = Brushes.DarkOrange
                    };
                    rtb.Document.Blocks.Add(new Paragraph(headerRun));
                }

                // Appended RTF is parsed in a second RichTextBox so its blocks keep their
                // formatting and can then be moved across.
                if (!string.IsNullOrWhiteSpace(appendRtf) && appendRtf.StartsWith("{\\rtf"))
                {
                    var appendBox = new System.Windows.Controls.RichTextBox();
                    var appendRange = new TextRange(appendBox.Document.ContentStart, appendBox.Document.ContentEnd);
                    try
                    {
                        using var ms = new MemoryStream(Encoding.Default.GetBytes(appendRtf));
                        appendRange.Load(ms, DataFormats.Rtf);
                    }
                    catch
                    {
                        appendBox.AppendText(appendRtf);
                    }

                    // A block can belong to only one document. The blocks are therefore copied to
                    // a list and detached from appendBox before being added, and the copy also
                    // avoids changing a collection while it is being enumerated.
                    var appendBlocks = appendBox.Document.Blocks.ToList();
                    appendBox.Document.Blocks.Clear();
                    foreach (var block in appendBlocks)
                    {
                        rtb.Document.Blocks.Add(block);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(appendRtf))
                {
                    // Plain appended text gets a leading line break so it starts below the header.
                    rtb.AppendText("\n" + appendRtf);
                }

                // The merged document is saved back out as RTF and read with the same
                // Encoding.Default the loaders use. Invoke again ensures result is set before it
                // is returned.
                var fullRange = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
                using var output = new MemoryStream();
                fullRange.Save(output, DataFormats.Rtf);
                output.Position = 0;
                using var reader = new StreamReader(output, Encoding.Default);
                result = reader.ReadToEnd();
            });
            return result;
        }

        private string GetPlainTextFromRtf(string rtfText)
        {
            // Returns the input unchanged, null and whitespace included, when it is not RTF.
            // Otherwise it strips all formatting with a RichTextBox on the UI thread. The
            // fullscreen caption and ExtractTextFromDokuJson use it.
            if (string.IsNullOrWhiteSpace(rtfText) || !rtfText.StartsWith("{\\rtf")) return rtfText;

            string plainText = rtfText;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var rtb = new System.Windows.Controls.RichTextBox();
                var range = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
                try
                {
                    using var ms = new MemoryStream(Encoding.Default.GetBytes(rtfText));
                    range.Load(ms, DataFormats.Rtf);
                }
                catch
                {
                    rtb.AppendText(rtfText);
                }
                // The line break that TextRange.Text adds after the last paragraph is removed.
                plainText = range.Text.TrimEnd('\r', '\n');
            });
            return plainText;
        }

        // ======================================================================
        // MIJN ADMLER PDF EXPORT: Therapiebericht als PDF speichern und per eMail versenden
        // ======================================================================
        [RelayCommand]
        private async Task CreateTherapieberichtAsync(PatientNoteEntity doku)
        {
            // A null note ends the command before any dialog is shown.
            if (doku == null) return;

            // The suggested name carries ZeitraumBis in yyyy_MM_dd form. Without an end date it
            // becomes Therapiebericht_Export.pdf.
            var save = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"Therapiebericht_{doku.ZeitraumBis?.ToString("yyyy_MM_dd") ?? "Export"}.pdf",
                Filter = "PDF Dokument|*.pdf"
            };

            // Cancelling the save dialog ends the command with no PDF and no email.
            if (save.ShowDialog() != true) return;

            string pdfPath = save.FileName;

            // The PDF is built from a converted copy, so the note's stored Inhalt stays as it was.
            var tempDoku = CreatePdfReadyDoku(doku);

            // The service receives a one-item list, so the PDF holds only this note, with its
            // Nachtraege already merged into the text.
            await _pdfService.GeneratePatientenaktePdfAsync(SelectedPatient, new List<PatientNoteEntity> { tempDoku }, pdfPath);

            PraxismanagerV2.Views.Windows.InputDialog inputDialog = new PraxismanagerV2.Views.Windows.InputDialog("Paar Worte dazu:", "e-Mail senden", "Im Anhang finden Sie den PDF Therapiebericht zu Ihrem Patienten.");
            inputDialog.Owner = System.Windows.Application.Current.MainWindow;

            // MIJN ADMLER WERK: Öffnet den Dialog auf dem Mainwindow Dispatcher Thread
            if (System.Windows.Application.Current.Dispatcher.Invoke(() => inputDialog.ShowDialog() == true))
            {
                // The text entered in the dialog becomes the email body. Cancelling the dialog
                // leaves the saved PDF on disk and opens no preview.
                string initialBody = inputDialog.InputText;
                // A patient without an email address gets an empty recipient string rather than
                // null.
                string receiverEmail = SelectedPatient?.Email ?? "";

                // I_WillSenden is resolved from the service container on each call and receives
                // the patient id, the recipient, the subject, the body and the PDF path as its
                // only attachment.
                var I_WillSenden = App.Services.GetRequiredService<PraxismanagerV2.Views.Windows.EmailPreviewWindow>();
                I_WillSenden.LoadDraft(SelectedPatient?.Id ?? string.Empty, receiverEmail, "Therapiebericht", initialBody, new List<string> { pdfPath });
                I_WillSenden.Owner = System.Windows.Application.Current.MainWindow;
                I_WillSenden.ShowDialog();
            }
        }

        // ======================================================================
        // MIJN ADLER WERK: Therapiebericht für einen einzigen Eintrag als PDF exportieren
        // ======================================================================
        private PatientNoteEntity CreatePdfReadyDoku(PatientNoteEntity original)
        {
            // Copies the note so the stored record is not altered. If Inhalt is not JSON with a
            // Text key, or parsing fails, the copy keeps the original Inhalt.
            var clone = new PatientNoteEntity
            {
                Id = original.Id,
                PatientId = original.PatientId,
                Kategorie = original.Kategorie,
                ZeitraumVon = original.ZeitraumVon,
                ZeitraumBis = original.ZeitraumBis,
                CreatedAt = original.CreatedAt,
                ModifiedAt = original.ModifiedAt,
                Inhalt = original.Inhalt
            };

            // Null bytes, spaces and line breaks around the content are trimmed first. The test
            // that follows is only a quick string check, and the parse below decides for real.
            var raw = original.Inhalt?.Trim('\0', ' ', '\r', '\n') ?? string.Empty;
            if (raw.StartsWith("{") && raw.Contains("\"Text\""))
            {
                try
                {
                    using var doc = JsonDocument.Parse(raw);
                    var root = doc.RootElement;
                    // A missing or non-string Text gives an empty main text.
                    string textContent = root.TryGetProperty("Text", out var tEl) && tEl.ValueKind == JsonValueKind.String ? tEl.GetString() ?? "" : "";

                    // The main text is converted to Markdown here and stays Markdown in the
                    // rewritten JSON.
                    var combinedBuilder = new StringBuilder(GetMarkdownFromRtf(textContent));

                    if (root.TryGetProperty("Nachtraege", out var nEl) && nEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var n in nEl.EnumerateArray())
                        {
                            // A Text or ErstelltAm that is not a string makes GetString throw.
                            // That lands in the catch below and abandons the whole conversion.
                            string nText = n.TryGetProperty("Text", out var txEl) ? txEl.GetString() ?? "" : "";
                            // ErstelltAm is parsed round-trip and shown as dd.MM.yyyy HH:mm. A
                            // missing or unparseable value leaves the date blank in the header,
                            // giving "Nachtrag vom  Uhr".
                            string nDateStr = n.TryGetProperty("ErstelltAm", out var dtEl) && DateTime.TryParse(dtEl.GetString(), null, DateTimeStyles.RoundtripKind, out var dt) ? dt.ToString("dd.MM.yyyy HH:mm") : "";
                            // A Nachtrag with empty text is skipped entirely, header included.
                            if (!string.IsNullOrWhiteSpace(nText))
                            {
                                // The two line breaks end the previous text and leave a blank
                                // line. The header is wrapped in ** so it shows bold.
                                combinedBuilder.AppendLine();
                                combinedBuilder.AppendLine();
                                combinedBuilder.AppendLine($"**--- Nachtrag vom {nDateStr} Uhr ---**");
                                combinedBuilder.AppendLine(GetMarkdownFromRtf(nText));
                            }
                        }
                    }

                    // Only string entries of Images are kept.
                    var imgList = new List<string>();
                    if (root.TryGetProperty("Images", out var imgEl) && imgEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var img in imgEl.EnumerateArray()) { if (img.ValueKind == JsonValueKind.String) imgList.Add(img.GetString() ?? ""); }
                    }

                    // The rewritten Inhalt holds just Text and Images, because Nachtraege now live
                    // inside Text and the other keys are dropped. For example, main text A with
                    // one Nachtrag B becomes A, a blank line, the bold header, then B.
                    var newJson = System.Text.Json.JsonSerializer.Serialize(new { Text = combinedBuilder.ToString().TrimEnd(), Images = imgList });
                    clone.Inhalt = newJson;
                }
                catch { }
            }

            return clone;
        }

// ======================================================================
// MIJN ULTIMATIVE EYES-ONLY EXTENDED-AKTEN AUSLESER
// ======================================================================
        [RelayCommand]
        private async Task ExportPatientenakteAsync()
        {
            // Nothing is exported when no patient is selected or the patient has no notes, and a
            // warning box says so.
            if (SelectedPatient == null || PatientDokus == null || PatientDokus.Count == 0)
            {
                System.Windows.MessageBox.Show("Es liegen keine Dokumentationen für den Export vor.", "Eye-Bill Gamma", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The suggested name joins Nachname and Vorname.
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"Patientenakte_{SelectedPatient.Nachname}_{SelectedPatient.Vorname}.pdf",
                Filter = "PDF Dokument|*.pdf"
            };

            if (saveDialog.ShowDialog() != true) return;

            // All notes go to the service as stored, without the CreatePdfReadyDoku conversion
            // used for a single Therapiebericht. ToList hands over a snapshot of PatientDokus.
            try
            {
                // MIJN ADMLER TRICK: Übergibt die Akten direkt im RAM, ohne auf fehlbare Datei-Sperren zu hoffen
                await _pdfService.GeneratePatientenaktePdfAsync(SelectedPatient, PatientDokus.ToList(), saveDialog.FileName);
            }
            catch (Exception ex)
            {
                // Any exception from generation is shown in a message box instead of ending the
                // command.
                System.Windows.MessageBox.Show($"Fehler beim Zusammenführen der PDF-Akte: {ex.Message}", "Kritischer Renderfehler", System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Hilfsmethode zum Extrahieren des reinen Datenpakets aus der Akte
        private string ExtractTextFromDokuJson(PatientNoteEntity doku)
        {
            // Builds plain text from a note: the main text, then one "[Nachtrag]: " line for each
            // Nachtrag with a Text key, all stripped of RTF. Content not recognised as JSON, or
            // failing to parse, comes back trimmed but otherwise as stored.
            var raw = doku.Inhalt?.Trim('\0', ' ', '\r', '\n') ?? string.Empty;
            if (raw.StartsWith("{") && raw.Contains("\"Text\""))
            {
                try
                {
                    using var jsonDoc = JsonDocument.Parse(raw);
                    var sb = new StringBuilder();
                    if (jsonDoc.RootElement.TryGetProperty("Text", out var tEl) && tEl.ValueKind == JsonValueKind.String)
                    {
                        sb.AppendLine(GetPlainTextFromRtf(tEl.GetString() ?? ""));
                    }
                    if (jsonDoc.RootElement.TryGetProperty("Nachtraege", out var nEl) && nEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var n in nEl.EnumerateArray())
                        {
                            // Here, a Nachtrag with empty text still gets its own line.
                            if (n.TryGetProperty("Text", out var ntEl))
                            {
                                sb.AppendLine($"[Nachtrag]: {GetPlainTextFromRtf(ntEl.GetString() ?? "")}");
                            }
                        }
                    }
                    // Surrounding whitespace, including the final line break, is trimmed from the
                    // result.
                    return sb.ToString().Trim();
                }
                catch { return raw; }
            }
            return raw;
        }

        // ======================================================================
        // MIJN ADLER HISTORY: Öffnet den Lesemodus-Dialog
        // ======================================================================
        [RelayCommand]
        private async Task OpenDokuHistoryAsync()
        {
            // Builds the read-only history for the selected patient. Each item holds a note's text
            // with its Nachtraege merged in, its inline images decrypted where needed, and the
            // body maps filed under its date.
            if (SelectedPatient == null) return;

            // The panel is shown and emptied before loading starts, so it is already open while
            // items are prepared.
            IsDokuHistoryVisible = true;
            DokuHistoryItems.Clear();

            var cryptoService = App.Services.GetRequiredService<ICryptoService>();
            // The database key is fetched once and reused for every .aes file decrypted below.
            var dbKey = cryptoService.RetrieveAndUnprotectDbKey();
            
            // Files are looked up under two roots, the ApplicationData folder and MyDocuments.
            // Each root has Dokumente, Bilder and BodyMaps subfolders per patient id.
            var localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            var documentsApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2");

            var docsMyDocs = Path.Combine(documentsApp, "Dokumente", SelectedPatient.Id);
            var docsAppData = Path.Combine(localAppData, "Dokumente", SelectedPatient.Id);
            var picsMyDocs = Path.Combine(documentsApp, "Bilder", SelectedPatient.Id);
            var picsAppData = Path.Combine(localAppData, "Bilder", SelectedPatient.Id);
            var bodyMapDirs = new[] {
                Path.Combine(documentsApp, "BodyMaps", SelectedPatient.Id),
                Path.Combine(localAppData, "BodyMaps", SelectedPatient.Id)
            };

            var historyItems = new List<DokuHistoryItem>();
            // Newest first, by ZeitraumVon where it is set and by CreatedAt otherwise. The same
            // value becomes the item's Date.
            var sortedDokus = PatientDokus.OrderByDescending(d => d.ZeitraumVon ?? d.CreatedAt).ToList();

            foreach (var doku in sortedDokus)
            {
                var historyItem = new DokuHistoryItem { Date = doku.ZeitraumVon ?? doku.CreatedAt };
                var raw = doku.Inhalt?.Trim('\0', ' ', '\r', '\n') ?? string.Empty;
                var inlineImages = new List<string>();

                // Content that is not JSON, or fails to parse, is shown as raw text with no inline
                // images.
                if (raw.StartsWith("{") && raw.Contains("\"Text\""))
                {
                    try
                    {
                        using var jsonDoc = JsonDocument.Parse(raw);
                        if (jsonDoc.RootElement.TryGetProperty("Text", out var tEl) && tEl.ValueKind == JsonValueKind.String)
                        {
                            historyItem.Text = tEl.GetString() ?? string.Empty;
                        }
                        if (jsonDoc.RootElement.TryGetProperty("Nachtraege", out var nEl) && nEl.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var n in nEl.EnumerateArray())
                            {
                                string nText = n.TryGetProperty("Text", out var txEl) ? txEl.GetString() ?? "" : "";
                                string nDateStr = n.TryGetProperty("ErstelltAm", out var dtEl) && DateTime.TryParse(dtEl.GetString(), null, DateTimeStyles.RoundtripKind, out var dt) ? dt.ToString("dd.MM.yyyy HH:mm") : "";
                                if (!string.IsNullOrWhiteSpace(nText))
                                {
                                    // Each Nachtrag is merged onto the text so far, with its date
                                    // header, in array order. After the first merge the text is
                                    // RTF.
                                    historyItem.Text = CombineRtfAndPlain(historyItem.Text, $"--- Nachtrag vom {nDateStr} Uhr ---", nText);
                                }
                            }
                        }
                        if (jsonDoc.RootElement.TryGetProperty("Images", out var imgEl) && imgEl.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var img in imgEl.EnumerateArray())
                            {
                                if (img.ValueKind == JsonValueKind.String) inlineImages.Add(img.GetString() ?? "");
                            }
                        }
                    }
                    catch { historyItem.Text = raw; }
                }
                else { historyItem.Text = raw; }

                foreach (var imgPath in inlineImages)
                {
                    if (string.IsNullOrWhiteSpace(imgPath)) continue;
                    // Only the file name of the stored path is used. The file is searched for in
                    // the patient's own folders, whatever directory was stored.
                    var fName = Path.GetFileName(imgPath);
                    
                    // Candidate order is MyDocuments Dokumente, MyDocuments Bilder, AppData
                    // Dokumente, then AppData Bilder, with the .aes name tried before the plain
                    // name in each.
                    var checkPaths = new[] {
                        Path.Combine(docsMyDocs, fName + ".aes"),
                        Path.Combine(docsMyDocs, fName),
                        Path.Combine(picsMyDocs, fName + ".aes"),
                        Path.Combine(picsMyDocs, fName),
                        Path.Combine(docsAppData, fName + ".aes"),
                        Path.Combine(docsAppData, fName),
                        Path.Combine(picsAppData, fName + ".aes"),
                        Path.Combine(picsAppData, fName)
                    };

                    // The helper receives every candidate plus the AppData Dokumente folder. Only
                    // a returned path that exists on disk is used, so an image found nowhere is
                    // left out.
                    var p = await EnsureDokuImageLocalAsync(SelectedPatient.Id, fName, checkPaths, docsAppData);
                    if (!string.IsNullOrEmpty(p) && File.Exists(p))
                    {
                        if (p.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // Decrypted copies are moved to a temp name PraxisView_ plus a
                                // GUID with the image's own extension. A failed decryption drops
                                // only that image.
                                var tempPath = Path.Combine(Path.GetTempPath(), $"PraxisView_{Guid.NewGuid():N}{Path.GetExtension(fName)}");
                                var tempFile = await PraxismanagerV2.Helpers.FileSecurityHelper.DecryptToTempFileAsync(p, dbKey, Path.GetExtension(fName));
                                File.Move(tempFile, tempPath, true);
                                historyItem.Images.Add(tempPath);
                            }
                            catch { continue; }
                        }
                        else { historyItem.Images.Add(p); }
                    }
                }

                // MIJN KUMPEL: Bodymaps dem exakten Tag zuordnen oder entschlüsseln
                string dateStr = historyItem.Date.ToString("yyyyMMdd");
                // Every file in either BodyMaps folder whose name contains the item's date as
                // yyyyMMdd is attached. All notes sharing a date therefore show the same body
                // maps.
                foreach (var dir in bodyMapDirs)
                {
                    if (Directory.Exists(dir))
                    {
                        var bms = Directory.GetFiles(dir).Where(f => Path.GetFileName(f).Contains(dateStr)).ToList();
                        foreach (var bm in bms)
                        {
                            if (bm.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    // Encrypted body maps are always written out with a .png
                                    // extension.
                                    var tempPath = Path.Combine(Path.GetTempPath(), $"PraxisView_{Guid.NewGuid():N}.png");
                                    var tempFile = await PraxismanagerV2.Helpers.FileSecurityHelper.DecryptToTempFileAsync(bm, dbKey, ".png");
                                    File.Move(tempFile, tempPath, true);
                                    historyItem.Images.Add(tempPath);
                                }
                                catch { continue; }
                            }
                            else { historyItem.Images.Add(bm); }
                        }
                    }
                }

                // Notes with neither text nor images are left out of the history.
                if (!string.IsNullOrWhiteSpace(historyItem.Text) || historyItem.Images.Any())
                {
                    historyItems.Add(historyItem);
                }
            }

            // The observable collection is filled only after all decryption is done, in
            // newest-first order.
            foreach (var item in historyItems) DokuHistoryItems.Add(item);
        }

        // ======================================================================
        // MIJN ADLER HISTORY: Schließt den Lesemodus-Dialog
        // ======================================================================
        [RelayCommand]
        private void CloseDokuHistory()
        {
            // Only hides the panel. DokuHistoryItems keeps its items until the next
            // OpenDokuHistoryAsync clears it.
            IsDokuHistoryVisible = false;
        }

        // ======================================================================
        // MIJN ADLER VOLLBILD-ZUCHT: Öffnet ein Bild im Lightbox-Fenster
        // ======================================================================
        [RelayCommand]
        private void OpenFullscreenImage(string imageUrl)
        {
            // PDF attachments go to the shell's default viewer and the lightbox is not opened. A
            // failure to start the viewer is ignored.
            if (!string.IsNullOrWhiteSpace(imageUrl) && imageUrl.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(imageUrl) { UseShellExecute = true });
                }
                catch { }
                return;
            }

            // The image is shown first, and the gallery list and caption are worked out
            // afterwards.
            FullscreenImageUrl = imageUrl;
            OnPropertyChanged(nameof(SelectedDokuFullText));
            IsFullscreenImageVisible = true;

            // Resets the gallery. With the history panel closed, the source is the current note's
            // images. Otherwise it is the first history item containing this image, whose plain
            // text also becomes the override caption.
            _currentFullscreenImageList = new List<string>();
            _fullscreenOverrideText = null;
            if (!IsDokuHistoryVisible && SelectedDokuImages != null && SelectedDokuImages.Contains(imageUrl))
            {
                _currentFullscreenImageList = SelectedDokuImages.ToList();
            }
            else if (DokuHistoryItems != null)
            {
                foreach (var hItem in DokuHistoryItems)
                {
                    if (hItem.Images != null && hItem.Images.Contains(imageUrl))
                    {
                        _currentFullscreenImageList = hItem.Images.ToList();
                        _fullscreenOverrideText = GetPlainTextFromRtf(hItem.Text);
                        break;
                    }
                }
            }

            // If the history search found nothing, the current note's images are tried even while
            // the history panel is open.
            if (_currentFullscreenImageList.Count == 0 && SelectedDokuImages != null && SelectedDokuImages.Contains(imageUrl))
            {
                _currentFullscreenImageList = SelectedDokuImages.ToList();
            }

            // Raised a second time because _fullscreenOverrideText may have changed since the
            // first notification.
            OnPropertyChanged(nameof(SelectedDokuFullText));

            // An image that appears in no known list is shown on its own.
            if (!_currentFullscreenImageList.Contains(imageUrl))
            {
                _currentFullscreenImageList = new List<string> { imageUrl };
            }

            // PDFs are removed so Next and Prev skip them. PDF urls already returned at the top,
            // so a non-null imageUrl stays and IndexOf finds it. For example, [a.png, b.pdf,
            // c.png] opened on c.png gives [a.png, c.png] at index 1.
            _currentFullscreenImageList = _currentFullscreenImageList.Where(img => !img.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();

            _currentFullscreenImageIndex = _currentFullscreenImageList.IndexOf(imageUrl);
            // The navigation controls only matter when more than one image remains.
            HasMultipleFullscreenImages = _currentFullscreenImageList.Count > 1;
        }

        [RelayCommand]
        private void NextFullscreenImage()
        {
            // With no gallery open, the command does nothing.
            if (_currentFullscreenImageList.Count == 0) return;
            // Wraps around at the end: with 3 images, index 2 goes to 0.
            _currentFullscreenImageIndex = (_currentFullscreenImageIndex + 1) % _currentFullscreenImageList.Count;
            FullscreenImageUrl = _currentFullscreenImageList[_currentFullscreenImageIndex];
        }

        [RelayCommand]
        private void PrevFullscreenImage()
        {
            if (_currentFullscreenImageList.Count == 0) return;
            // Adding Count before the modulo keeps the index non-negative: with 3 images, index 0
            // gives (0 - 1 + 3) % 3 = 2.
            _currentFullscreenImageIndex = (_currentFullscreenImageIndex - 1 + _currentFullscreenImageList.Count) % _currentFullscreenImageList.Count;
            FullscreenImageUrl = _currentFullscreenImageList[_currentFullscreenImageIndex];
        }


        // ======================================================================
        // MIJN ADLER VOLLBILD-ZUCHT: Schließt die Lightbox
        // ======================================================================
        /// <summary>
        /// True for an attachment whose content type is image/* or whose file name ends in an image
        /// extension (jpg, jpeg, png, bmp, gif, webp, tif, tiff).
        /// </summary>
        public static bool IsImageAttachment(string? fileName, string? contentType)
        {
            if (!string.IsNullOrWhiteSpace(contentType) && contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return true;
            // A null file name is treated as empty. ToLowerInvariant makes the extension match
            // case-insensitive, so PHOTO.JPG counts.
            string ext = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
            return ext is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif" or ".webp" or ".tif" or ".tiff";
        }

        /// <summary>
        /// Decodes image bytes fully into memory (OnLoad), so the result does not depend on a file
        /// or stream staying open.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource DecodeImageSafe(byte[] data, System.Windows.Media.Imaging.BitmapCreateOptions createOptions)
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // CacheOption and CreateOptions must be set between BeginInit and EndInit. With
            // OnLoad, EndInit reads the whole stream at once.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.CreateOptions = createOptions;
            image.StreamSource = new MemoryStream(data);
            image.EndInit();
            return image;
        }

        [RelayCommand]
        private void CloseFullscreenImage()
        {
            // Resets the gallery state, so NextFullscreenImage and PrevFullscreenImage do nothing
            // until an image is opened again.
            IsFullscreenImageVisible = false;
            FullscreenImageUrl = string.Empty;
            _fullscreenOverrideText = null;
            // The list is a copy made in OpenFullscreenImage, so clearing it leaves
            // SelectedDokuImages and the history items untouched.
            _currentFullscreenImageList.Clear();
            HasMultipleFullscreenImages = false;
        }

// ======================================================================
// MIJN TERMIN ZU DOKU SCHNITTSTELLEN: Öffnet Akteneditor vorbelegt mit Terminnotizen
// ======================================================================
        public async Task PrepareDokuFromAppointmentAsync(string patientId, DateTime apptDate)
        {
            // Opens the patient, reloads the patient's data, then opens the editor on a new
            // unsaved note dated to the appointment day with empty text.
            if (string.IsNullOrWhiteSpace(patientId)) return;

            await OpenPatientDirectlyByIdAsync(patientId, 8); // Tab 8 = Patientenakte (Dokumentation)
            // If the patient could not be opened, no note is created.
            if (SelectedPatient == null) return;

            await LoadPatientDataAsync(SelectedPatient.Id);
            
            // The Inhalt skeleton has the keys this file's readers look for (Text, Images and
            // Nachtraege) plus Hash and IsLocked.
            var newDoku = new PatientNoteEntity
            {
                PatientId = SelectedPatient.Id,
                Kategorie = "Dokumentation",
                Inhalt = System.Text.Json.JsonSerializer.Serialize(new { Text = "", Images = new List<string>(), Hash = "", IsLocked = false, Nachtraege = new List<object>() }),
                ZeitraumVon = apptDate.Date
            };

            OpenDokuEditor(newDoku);
        }

        public async Task PrepareDokuFromAppointmentAsync(AppointmentEntity appointment)
        {
            // Follows the same flow as the overload above, but the note's text is prefilled from
            // the appointment.
            if (appointment == null || string.IsNullOrWhiteSpace(appointment.PatientId)) return;

            await OpenPatientDirectlyByIdAsync(appointment.PatientId, 8);
            if (SelectedPatient == null) return;

            await LoadPatientDataAsync(SelectedPatient.Id);
            
            // The prefill is plain text, not RTF, so the converters above take their non-RTF path.
            // A null Titel or Notizen becomes empty in the interpolation.
            var newDoku = new PatientNoteEntity
            {
                PatientId = SelectedPatient.Id,
                Kategorie = "Dokumentation",
                Inhalt = System.Text.Json.JsonSerializer.Serialize(new { Text = $"Behandlung: {appointment.Titel}\n\nNotizen:\n{appointment.Notizen}", Images = new List<string>(), Hash = "", IsLocked = false, Nachtraege = new List<object>() }),
                ZeitraumVon = appointment.StartTime.Date
            };

            OpenDokuEditor(newDoku);
        }

        // Hilfsmethode für den Klick auf die Parallel-Karte im Kalender
        [RelayCommand]
        private void CreateDokuFromAppointment(PatientAppointmentDisplayModel model)
        {
            // Uses the patient already selected, not the appointment's PatientId, and does not
            // reload patient data. It only switches the tab and opens the editor.
            if (model?.Appointment == null || SelectedPatient == null) return;
            
            SelectedTabIndex = 8; // MIJN PERFEKTER TAB-INDEX
            
            // Uses the same empty skeleton as the date overload, dated to the appointment's start
            // day.
            var newDoku = new PatientNoteEntity
            {
                PatientId = SelectedPatient.Id,
                Kategorie = "Dokumentation",
                Inhalt = System.Text.Json.JsonSerializer.Serialize(new { Text = "", Images = new List<string>(), Hash = "", IsLocked = false, Nachtraege = new List<object>() }),
                ZeitraumVon = model.Appointment.StartTime.Date // MIJN PERFEKTER TERMIN-DATUM
            };
            
            OpenDokuEditor(newDoku);
        }
    }
}
