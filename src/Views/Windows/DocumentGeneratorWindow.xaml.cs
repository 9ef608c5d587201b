/*
 * Fills a document template with a patient's data, shows it as a preview, and turns it into a PDF
 * that is saved in the patient's document folder, recorded as a patient note and opened with the
 * shell. On opening, the window reloads the template and practice details from the JSON settings
 * file. It then shows a QR code for a link carrying a fresh random id and polls a web API every
 * two seconds for a signature under that id. Once the API reports the signature ready and returns
 * an image, polling stops and the PDF is generated with the signature embedded; the buttons
 * produce it without one, optionally with a blank signature line. Every generation ends by
 * stopping the timer and closing the window, and when AppSession.IsUltra is set and a key is
 * available, an encrypted copy is also stored locally and uploaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;
using QRCoder;

namespace PraxismanagerV2.Views.Windows
{
    public partial class DocumentGeneratorWindow : FluentWindow
    {
        private PatientEntity _patient;
        private DocumentTemplateItem _template;
        private IDatabaseService _db;
        /// <summary>
        /// Drives the two-second signature poll; created in SetupSignaturePolling and stopped after
        /// a successful download, after generation and on close.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _pollTimer;
        /// <summary>
        /// Signature image text as returned by the API, possibly with a comma-separated prefix;
        /// stays null until a download succeeds.
        /// </summary>
        private string _base64Signature;
        /// <summary>
        /// Template content with placeholders already replaced; the preview and the PDF both render
        /// from this one string.
        /// </summary>
        private string _documentContent = "";
        private PracticeSettingsModel _praxisSettings;
        /// <summary>
        /// Random 32-hex-digit id (format "N" has no hyphens) that links the QR code to the check
        /// and download requests.
        /// </summary>
        private string _signatureId = "";
        /// <summary>
        /// Set for the duration of one API check so that overlapping timer ticks don't start
        /// parallel requests.
        /// </summary>
        private bool _checkRunning;

        public DocumentGeneratorWindow(PatientEntity patient, DocumentTemplateItem template, IDatabaseService db)
        {
            InitializeComponent();
            // The owner is set only when a main window exists and isn't this window itself.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
            {
                this.Owner = Application.Current.MainWindow;
            }
            
            _patient = patient;
            _template = template;
            _db = db;
            // Passed by ref so a fresher template from the settings file can replace the given
            // one; this must run before placeholders are filled from _template.Content.
            _praxisSettings = LoadPraxisSettings(ref _template);

            // Missing names become empty strings, while street and place are joined with a space,
            // so "Hauptstr." and "5" give "Hauptstr. 5" and null parts leave just the space.
            _documentContent = PraxismanagerV2.Services.ContractRichText.FillPlaceholders(_template.Content, new System.Collections.Generic.Dictionary<string, string>
            {
                ["[VORNAME]"] = patient.Vorname ?? "",
                ["[NACHNAME]"] = patient.Nachname ?? "",
                ["[HEUTE]"] = DateTime.Today.ToString("dd.MM.yyyy"),
                ["[STRASSE]"] = patient.Strasse + " " + patient.Hausnummer,
                ["[PLZ_ORT]"] = patient.PLZ + " " + patient.Ort,
                ["[GEBURTSTAG]"] = patient.Geburtstag?.ToString("dd.MM.yyyy") ?? ""
            });

            this.txtPreviewTitle.Text = _template.Title;
            this.txtPreviewDate.Text = $"Datum: {DateTime.Now:dd.MM.yyyy}";
            
            var preview = PraxismanagerV2.Helpers.ContractRichTextWpf.ToFlowDocument(this._documentContent);
            // Same dark grey (#333333) as the PDF body text, so the preview matches the output.
            preview.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x33));
            rtbPreview.Document = preview;

            // Polling starts only after the preview is built.
            SetupSignaturePolling();
        }

        /// <summary>
        /// Looks the template up by non-empty Id first, then by case-insensitive title; if neither
        /// matches, the caller's template is kept. A missing file, a read or parse failure, or a
        /// missing Praxis section all yield a default PracticeSettingsModel.
        /// </summary>
        private PracticeSettingsModel LoadPraxisSettings(ref DocumentTemplateItem template)
        {
            var sPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
            if (File.Exists(sPath))
            {
                try
                {
                    var s = JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(sPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (s?.DocumentTemplates != null && template != null)
                    {
                        string tplId = template.Id;
                        string tplTitle = template.Title;
                        var fresh = s.DocumentTemplates.Find(t => !string.IsNullOrEmpty(t.Id) && t.Id == tplId)
                            ?? s.DocumentTemplates.Find(t => string.Equals(t.Title, tplTitle, StringComparison.OrdinalIgnoreCase));
                        if (fresh != null) template = fresh;
                    }
                    return s?.Praxis ?? new PracticeSettingsModel();
                }
                catch { }
            }
            return new PracticeSettingsModel();
        }

        private void SetupSignaturePolling()
        {
            // A new id per window, so each open window waits only for its own signature.
            _signatureId = Guid.NewGuid().ToString("N");
            string url = $"https://signatur.example/signatur/index.php?id={_signatureId}";
            GenerateQrCode(url);

            _pollTimer = new System.Windows.Threading.DispatcherTimer();
            _pollTimer.Interval = TimeSpan.FromSeconds(2);
            // The async handler returns to the dispatcher at its first await, so further ticks can
            // fire while a request is pending; _checkRunning covers that.
            _pollTimer.Tick += async (s, e) => await CheckForSignatureViaApi();
            _pollTimer.Start();
        }

        private async Task CheckForSignatureViaApi()
        {
            // A tick that fires while a check is still awaiting does nothing.
            if (_checkRunning) return;
            _checkRunning = true;
            try
            {
                // Each request may take at most two seconds, the same as the poll interval.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
                // Two-step exchange: the check action returns JSON with "status", and only "ready"
                // leads to the download action, whose JSON carries "image". A failed status code,
                // another status or a missing property simply waits for the next tick.
                var response = await client.GetAsync($"https://signatur.example/signatur/api.php?action=check&id={_signatureId}");
                
                if (response.IsSuccessStatusCode)
                {
                    var jsonStr = await response.Content.ReadAsStringAsync();
                    var obj = JsonDocument.Parse(jsonStr).RootElement;
                    if (obj.TryGetProperty("status", out var statusProp) && statusProp.GetString() == "ready")
                    {
                        var dlResponse = await client.GetAsync($"https://signatur.example/signatur/api.php?action=download&id={_signatureId}");
                        if (dlResponse.IsSuccessStatusCode)
                        {
                            var dlJson = await dlResponse.Content.ReadAsStringAsync();
                            var dlObj = JsonDocument.Parse(dlJson).RootElement;
                            if (dlObj.TryGetProperty("image", out var imgProp))
                            {
                                _base64Signature = imgProp.GetString();
                                // The timer is stopped before generating so no further ticks
                                // arrive; the UI then switches from the waiting text to the
                                // success badge.
                                _pollTimer.Stop();
                                WaitText.Visibility = Visibility.Collapsed;
                                SuccessBadge.Visibility = Visibility.Visible;
                                btnGenerateSigned.IsEnabled = true;
                                // GenerateDocument ends by closing the window, so a successful
                                // download finishes the whole flow without further input.
                                GenerateDocument(true);
                            }
                        }
                    }
                }
            }
            catch { }
            finally { _checkRunning = false; }
        }

        /// <summary>
        /// Renders the URL through QRCoder (error correction level Q, 20 pixels per module) as PNG
        /// and loads it into a WPF image. Any failure leaves the QR image empty, while polling
        /// still starts.
        /// </summary>
        private void GenerateQrCode(string url)
        {
            try
            {
                using var qrGenerator = new QRCodeGenerator();
                using var qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
                using var qrCode = new QRCode(qrCodeData);
                using var bitmap = qrCode.GetGraphic(20);
                
                using var memory = new MemoryStream();
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                // Rewinds after Save; otherwise BitmapImage would start reading at the end of the
                // stream.
                memory.Position = 0;
                
                var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed when the method ends; Freeze makes the image immutable.
                bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
                imgQrCode.Source = bitmapImage;
            }
            catch { }
        }

        private void BtnGeneratePdf_Click(object sender, RoutedEventArgs e) => GenerateDocument(false);
        private void BtnGeneratePdfWithSignature_Click(object sender, RoutedEventArgs e) => GenerateDocument(true);

        private async void GenerateDocument(bool includeSignature)
        {
            try
            {
                // The license must be set before QuestPDF generates anything.
                QuestPDF.Settings.License = LicenseType.Community;

                // The checkbox only counts for the unsigned path; with includeSignature true it is
                // ignored.
                bool addManualSignature = !includeSignature && (chkAddManualSignature.IsChecked ?? false);

                // Characters invalid in file names split the text and are rejoined as underscores,
                // and slashes are replaced too, so a title "A/B" becomes "A_B".
                string safeTitle = string.Join("_", _template.Title.Split(Path.GetInvalidFileNameChars())).Replace("\\", "_").Replace("/", "_");
                string safeNachname = string.Join("_", _patient.Nachname.Split(Path.GetInvalidFileNameChars())).Replace("\\", "_").Replace("/", "_");
                // The timestamp goes down to seconds, giving names of the form
                // Title_Nachname_yyyyMMdd_HHmmss.pdf.
                string fileName = $"{safeTitle}_{safeNachname}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                string folder = PraxismanagerV2.Helpers.SafeFile.GetWritablePatientDocFolder(_patient.Id); string pdfPath = Path.Combine(folder, fileName);

                var pdfDocument = Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Margin(1.8f, Unit.Centimetre);
                        page.PageColor(QuestPDF.Helpers.Colors.White);
                        page.DefaultTextStyle(x => x.FontSize(10.5f).FontFamily("Segoe UI").FontColor("#333333")); 
                        
                        page.Header().PaddingBottom(20).Column(col => 
                        {
                            byte[] logoBytes = null;
                            // The logo is optional; an empty path, a missing file or a read error
                            // leave the header without it.
                            if (!string.IsNullOrWhiteSpace(_praxisSettings.LogoPath) && File.Exists(_praxisSettings.LogoPath))
                            {
                                try
                                {
                                    logoBytes = File.ReadAllBytes(_praxisSettings.LogoPath);
                                }
                                catch { }
                            }

                            if (logoBytes != null)
                            {
                                // A non-positive scale falls back to 1; a scale of 1.5 gives a
                                // width of 200 × 1.5 = 300 points.
                                float scale = (float)_praxisSettings.LogoScale > 0 ? (float)_praxisSettings.LogoScale : 1.0f;
                                float defaultWidth = 200f; 
                                float finalWidth = defaultWidth * scale;
                                
                                float ox = (float)_praxisSettings.LogoOffsetX;
                                float oy = (float)_praxisSettings.LogoOffsetY;
                                // NaN or infinite offsets become 0 so the padding values stay
                                // valid.
                                float offsetX = float.IsNaN(ox) || float.IsInfinity(ox) ? 0 : ox;
                                float offsetY = float.IsNaN(oy) || float.IsInfinity(oy) ? 0 : oy;
                                
                                // The header item has a fixed height, and the logo sits in an
                                // unconstrained layer shifted by fixed negative amounts, so it can
                                // reach past the header box without changing the layout; the user
                                // offsets apply as padding inside that layer.
                                col.Item().Height(103.14955f).Layers(layers => {
                                    // The primary layer fills the item so the full header height
                                    // is reserved even though the logo layer takes no space.
                                    layers.PrimaryLayer().ExtendHorizontal().ExtendVertical();
                                    layers.Layer().Unconstrained().TranslateX(-22.6772f).TranslateY(-36.85045f).Element(c => {
                                        c.PaddingLeft(offsetX).PaddingTop(offsetY).Width(finalWidth).Image(logoBytes);
                                    });
                                });
                            }
                        });

                        page.Content().Column(col =>
                        {
                            col.Item().PaddingBottom(4).Text(_template.Title).FontSize(15).FontFamily("Segoe UI").Bold().FontColor("#3A5A40"); 
                            col.Item().PaddingBottom(15).Row(row => {
                                row.RelativeItem().Text($"Datum: {DateTime.Now:dd.MM.yyyy}").FontSize(10).FontColor("#666666"); 
                            });
                            col.Item().PaddingBottom(15).LineHorizontal(1).LineColor("#EAE6DF"); 

                            PraxismanagerV2.Services.ContractRichText.Render(col, this._documentContent, "#333333");

                            // With includeSignature true but no image received yet, the PDF gets
                            // neither a signature block nor a manual line, since
                            // addManualSignature is false on that path.
                            if (includeSignature && !string.IsNullOrWhiteSpace(_base64Signature))
                            {
                                try 
                                {
                                    // Keeps only the text after the first comma, so
                                    // "data:image/png;base64,AAAA" yields "AAAA". Decoding runs
                                    // before the heading is added, so invalid base64 skips the
                                    // whole signature block.
                                    byte[] imageBytes = Convert.FromBase64String(_base64Signature.Contains(",") ? _base64Signature.Split(',')[1] : _base64Signature);
                                    col.Item().PaddingTop(35).Text("Digitale Unterschrift (Patient/in):").FontSize(11).FontColor("#3A5A40").SemiBold(); 
                                    col.Item().PaddingTop(10).Width(160).Image(imageBytes);
                                    col.Item().PaddingTop(5).Text($"{_patient.DisplayName}, unterschrieben am {DateTime.Now:dd.MM.yyyy HH:mm} Uhr").FontSize(9).FontColor("#666666"); 
                                }
                                catch { }
                            }
                            else if (addManualSignature)
                            {
                                col.Item().PaddingTop(40).Row(row =>
                                {
                                    row.RelativeItem().Column(sigCol =>
                                    {
                                        string ort = _praxisSettings.PlzOrt;
                                        // Drops the first word (the postal code): "12345
                                        // Musterstadt" becomes "Musterstadt". A value without a
                                        // space is kept whole, and an empty one becomes a blank
                                        // underline.
                                        if (!string.IsNullOrWhiteSpace(ort) && ort.Contains(" ")) ort = ort.Substring(ort.IndexOf(" ") + 1).Trim();
                                        if (string.IsNullOrWhiteSpace(ort)) ort = "___________________";
                                        sigCol.Item().Text($"{ort}, den {DateTime.Today:dd.MM.yyyy}").FontSize(10.5f).FontColor("#333333");
                                        // A thin filled box serves as the line to sign on.
                                        sigCol.Item().PaddingTop(30).Height(0.5f).Background("#666666");
                                        sigCol.Item().PaddingTop(4).Text("Unterschrift: " + _patient.Vorname + " " + _patient.Nachname).FontSize(9).FontColor("#666666");
                                    });
                                    // The empty right half keeps the signature block to the left
                                    // half of the page.
                                    row.RelativeItem().PaddingLeft(50);
                                });
                            }
                        });

                        page.Footer().PaddingTop(15).BorderTop(1).BorderColor("#EAE6DF").PaddingTop(10).Row(row =>
                        {
                            // Falls back to the owner's name when the practice name is blank; the
                            // addition gets a leading space only when present.
                            var primaryName = string.IsNullOrWhiteSpace(_praxisSettings.PraxisName) ? _praxisSettings.Inhaber : _praxisSettings.PraxisName;
                            var zusatz = !string.IsNullOrWhiteSpace(_praxisSettings.PraxisZusatz) ? $" {_praxisSettings.PraxisZusatz}" : "";
                            row.RelativeItem(3).Column(c => c.Item().Text($"{primaryName}{zusatz} | {_praxisSettings.Strasse} - {_praxisSettings.PlzOrt}").FontSize(9).FontColor("#666666")); 
                            // Renders "Seite X von Y" with QuestPDF's page-number placeholders.
                            row.RelativeItem(1).AlignRight().Text(x => {
                                x.Span("Seite ").FontSize(9).FontColor("#666666");
                                x.CurrentPageNumber().FontSize(9).FontColor("#666666");
                                x.Span(" von ").FontSize(9).FontColor("#666666");
                                x.TotalPages().FontSize(9).FontColor("#666666");
                            });
                        });
                    });
                });

                // The returned path replaces pdfPath, and that path is what gets encrypted and
                // opened later.
                pdfPath = PraxismanagerV2.Helpers.SafeFile.WritePdfBytesSafe(pdfPath, pdfDocument.GeneratePdf());
                // The note stores only the file name, not the folder.
                await _db.SavePatientNoteAsync(new PatientNoteEntity { PatientId = _patient.Id, Kategorie = "Dokument", Inhalt = fileName, CreatedAt = DateTime.Now });

                // Zero-Knowledge Cloud Upload falls Ultra
                if (AppSession.IsUltra)
                {
                    try
                    {
                        var cryptoSvc = App.Services?.GetService(typeof(PraxismanagerV2.Core.Interfaces.ICryptoService)) as PraxismanagerV2.Core.Interfaces.ICryptoService ?? new PraxismanagerV2.Services.CryptoService();
                        // Without a key the encryption and upload are skipped, and errors in this
                        // block are not shown to the user.
                        string dbKey = cryptoSvc.RetrieveAndUnprotectDbKey();
                        
                        if (!string.IsNullOrEmpty(dbKey))
                        {
                            // Verschlüsselte Datei physisch im lokalen Ordner ablegen
                            string localAppData = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
                            string aesFolder = System.IO.Path.Combine(localAppData, "Dokumente", _patient.Id);
                            if (!System.IO.Directory.Exists(aesFolder)) System.IO.Directory.CreateDirectory(aesFolder);
                            
                            string encryptedPath = System.IO.Path.Combine(aesFolder, fileName + ".aes");
                            // The saved PDF is encrypted into a ".aes" file beside other patient
                            // documents, and those encrypted bytes are uploaded under the plain
                            // file name.
                            await PraxismanagerV2.Helpers.FileSecurityHelper.EncryptFileAsync(pdfPath, encryptedPath, dbKey);
                            
                            // Hochladen!
                            await _db.UploadCloudDocumentAsync(_patient.Id, fileName, await File.ReadAllBytesAsync(encryptedPath));
                        }
                    }
                    catch { /* Cloud-Upload Fehler nicht an den User weitergeben */ }
                }

                // UseShellExecute opens the PDF with the system's default viewer.
                Process.Start(new ProcessStartInfo(pdfPath) { UseShellExecute = true });
            }
            catch (Exception ex) { AppDialog.Show("Fehler bei der PDF Generierung:\n" + ex.Message, "Fehler", System.Windows.MessageBoxButton.OK, MessageBoxImage.Error); }
            // Runs after both success and the error dialog, so the window closes either way.
            _pollTimer?.Stop(); this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops the timer so no tick runs against a closed window.
            _pollTimer?.Stop(); base.OnClosed(e);
        }
    }
}
