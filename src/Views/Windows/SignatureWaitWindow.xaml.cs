/*
 * Shows a contract together with a QR code that links to a signing web page for a fresh random id,
 * then polls a server until a signature for that id is ready. Every two seconds the loop calls the
 * check action. Once the status is ready, it downloads a base64 PNG, writes it to the temp folder,
 * stores the path in FinalSignatureImagePath and closes with a true result. Cancel, or any other
 * way of closing, clears _isPolling, which ends the loop at its next pass.
 */
using PraxismanagerV2.Helpers;
using QRCoder;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Controls;
using Drawing = System.Drawing;
using Imaging = System.Drawing.Imaging;
using Media = System.Windows.Media;

namespace PraxismanagerV2.Views.Windows
{
    public partial class SignatureWaitWindow : FluentWindow
    {
        /// <summary>
        /// Random 32-hex-digit id (Guid format N) that ties together the QR link, the check and
        /// download calls, and the temp file name.
        /// </summary>
        private string _signatureId;
        public string FinalSignatureImagePath { get; private set; } = string.Empty;
        /// <summary>
        /// Read by the poll loop before each round; set to false by Cancel and OnClosed to end the
        /// loop.
        /// </summary>
        private bool _isPolling = true;

        private readonly string _serverApiUrl = "https://signing-service.example/signatur/api.php";
        private readonly string _serverFrontendUrl = "https://signing-service.example/signatur/index.php";

        public SignatureWaitWindow(string contractTitle, string contractContent)
        {
            InitializeComponent();

            // The owner is set to the main window only when one exists and it is not this window,
            // which keeps the dialog in front of it.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
            {
                this.Owner = Application.Current.MainWindow;
            }

            txtContractTitle.Text = contractTitle;
            rtbContractContent.Document = ContractRichTextWpf.ToFlowDocument(contractContent);

            _signatureId = Guid.NewGuid().ToString("N");
            string fullUrl = $"{_serverFrontendUrl}?id={_signatureId}";

            GenerateQrCode(fullUrl);
            // Started without awaiting, so the constructor returns at once while polling goes on.
            PollForSignatureAsync();
        }

        private void GenerateQrCode(string url)
        {
            try
            {
                using var qrGenerator = new QRCodeGenerator();
                // ECC level Q lets the code still be read with about a quarter of it damaged or
                // covered.
                using var qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
                using var qrCode = new QRCoder.QRCode(qrCodeData);
                using Drawing.Bitmap bitmap = qrCode.GetGraphic(20);

                using MemoryStream ms = new MemoryStream();
                // The PNG is written to memory and rewound so BitmapImage reads it from the start.
                bitmap.Save(ms, Imaging.ImageFormat.Png);
                ms.Position = 0;

                var bitmapImage = new Media.Imaging.BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = ms;
                // OnLoad decodes the whole stream during EndInit, so the image stays valid after
                // the using block disposes the stream.
                bitmapImage.CacheOption = Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                // Freezing makes the image read-only and usable from any thread.
                bitmapImage.Freeze();

                QrCodeImage.Source = bitmapImage;
            }
            catch (Exception ex)
            {
                // A QR failure only shows a red status; polling is started afterwards regardless.
                txtStatus.Text = "Fehler beim QR-Code: " + ex.Message;
                txtStatus.Foreground = Media.Brushes.Red;
            }
        }

        private async Task PollForSignatureAsync()
        {
            // One client serves every check and the download, and it is disposed when the loop
            // ends.
            using var client = new HttpClient();

            while (_isPolling)
            {
                // The delay comes before each check, so the first request goes out about two
                // seconds after opening, and a cleared flag takes effect only after the current
                // wait.
                await Task.Delay(2000); // Alle 2 Sekunden abfragen

                try
                {
                    string checkUrl = $"{_serverApiUrl}?action=check&id={_signatureId}";
                    string resultStr = await client.GetStringAsync(checkUrl);

                    using var doc = JsonDocument.Parse(resultStr);
                    var root = doc.RootElement;

                    // Only success true with status "ready" leaves the loop; any other reply,
                    // network error or malformed JSON is swallowed and the next round starts.
                    if (root.GetProperty("success").GetBoolean())
                    {
                        string status = root.GetProperty("status").GetString() ?? "";
                        if (status == "ready")
                        {
                            // UI changes go through Dispatcher.Invoke so they run on the UI thread
                            // whatever thread the continuation resumed on.
                            Dispatcher.Invoke(() => {
                                txtStatus.Text = "Unterschrift wird geladen...";
                            });

                            // Bild herunterladen und im UI-Thread schließen
                            await DownloadSignatureAsync(client);
                            // The loop ends after the download attempt whether or not the download
                            // succeeded, so it is not repeated.
                            break; // Erfolgreich!
                        }
                    }
                }
                catch { /* Rauschen während des Pollings ignorieren */ }
            }
        }

        private async Task DownloadSignatureAsync(HttpClient client)
        {
            try
            {
                string downloadUrl = $"{_serverApiUrl}?action=download&id={_signatureId}";
                string resultStr = await client.GetStringAsync(downloadUrl);

                using var doc = JsonDocument.Parse(resultStr);
                var root = doc.RootElement;

                if (root.GetProperty("success").GetBoolean())
                {
                    string base64Data = root.GetProperty("image").GetString() ?? "";
                    // FromBase64String throws on malformed data, which lands in the catch below
                    // and shows the failure status.
                    byte[] imageBytes = Convert.FromBase64String(base64Data);

                    // Speichere das Bild in den Windows TEMP-Ordner
                    string tempFile = Path.Combine(Path.GetTempPath(), $"sign_{_signatureId}.png");
                    // The file name carries the signature id, so each dialog writes its own file.
                    await File.WriteAllBytesAsync(tempFile, imageBytes);

                    FinalSignatureImagePath = tempFile;

                    // Fenster automatisch mit Erfolg schließen!
                    Dispatcher.Invoke(() => {
                        DialogResult = true;
                        Close();
                    });
                }
            }
            catch (Exception)
            {
                Dispatcher.Invoke(() => {
                    txtStatus.Text = "Download fehlgeschlagen!";
                    txtStatus.Foreground = Media.Brushes.Red;
                });
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The stop flag is set before closing; OnClosed sets it again so that closing by any
            // other way also stops polling.
            _isPolling = false;
            DialogResult = false;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            _isPolling = false;
            base.OnClosed(e);
        }
    }
}
