/*
 * Records microphone audio with NAudio as 16 kHz, 16-bit mono into a WAV file in the temp folder,
 * then transcribes it in German with Whisper.net and turns spoken commands into paragraphs and
 * punctuation. StartRecording and StopRecordingAndTranscribeAsync must be called in that order; a
 * non-null _waveIn is what marks a recording as running, and the RecordingStopped handler disposes
 * the writer and recorder and clears both fields. Missing models, missing native libraries and
 * other transcription errors are returned as bracketed text starting with a line break instead of
 * being thrown.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Whisper.net;
using NAudio.Wave;

namespace PraxismanagerV2.Services
{
    public class OfflineDictationService : IOfflineDictationService
    {
        private WaveInEvent? _waveIn;
        private WaveFileWriter? _writer;
        private string _tempAudioFilePath;

        public OfflineDictationService()
        {
            // Every instance uses the same file name, so each new recording overwrites the
            // previous one.
            _tempAudioFilePath = Path.Combine(Path.GetTempPath(), "dictation_temp.wav");
        }

        public void StartRecording()
        {
            // A second call while recording is ignored rather than opening a second recorder on
            // the same file.
            if (_waveIn != null) return;

            // 16 kHz mono is the sample rate whisper models work on, so the file needs no
            // conversion before transcription.
            _waveIn = new WaveInEvent
            {
                WaveFormat = new WaveFormat(16000, 16, 1)
            };

            _writer = new WaveFileWriter(_tempAudioFilePath, _waveIn.WaveFormat);
            _waveIn.DataAvailable += (s, a) =>
            {
                _writer!.Write(a.Buffer, 0, a.BytesRecorded);
            };
            _waveIn.RecordingStopped += (s, a) =>
            {
                // Disposing the writer completes the WAV file; clearing both fields lets the next
                // StartRecording begin a new recording.
                _writer?.Dispose();
                _writer = null;

                _waveIn?.Dispose();
                _waveIn = null;
            };

            _waveIn.StartRecording();
        }

        public async Task<string> StopRecordingAndTranscribeAsync()
        {
            // Without a running recording there is nothing to transcribe, and an empty string is
            // returned.
            if (_waveIn == null) return string.Empty;
            _waveIn.StopRecording();
            
            // wait briefly for file write to flush
            await Task.Delay(200);

            // Modell-Priorität (large v3 turbo > medium > small > base)
            string modelPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ggml-large-v3-turbo.bin");
            // Falls back from the largest to the smallest model. The first file found in the
            // application folder is used, else the first in the Models folder under the
            // application data, where the remote-support repair installs ggml-small.bin.
            if (!File.Exists(modelPath)) modelPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ggml-medium.bin");
            if (!File.Exists(modelPath)) modelPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ggml-small.bin");
            if (!File.Exists(modelPath)) modelPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ggml-base.bin");
            string appModels = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Models");
            foreach (var name in new[] { "ggml-large-v3-turbo.bin", "ggml-medium.bin", "ggml-small.bin", "ggml-base.bin" })
                if (!File.Exists(modelPath)) modelPath = Path.Combine(appModels, name);

            // When no candidate exists, modelPath ends as the last path tried and this check
            // fails.
            if (!File.Exists(modelPath))
            {
                return "\n[Fehler: Sprachmodell nicht gefunden. Bitte herunterladen.]";
            }

            var transcription = new System.Text.StringBuilder();

            try
            {
                // Uses half the logical processors, at least 1 and at most 8: 12 cores give 6, 2
                // give 1, 32 give 8.
                int threadCount = Math.Min(8, Math.Max(1, Environment.ProcessorCount / 2));
                using var whisperFactory = WhisperFactory.FromPath(modelPath);
                // The prompt steers recognition toward medical vocabulary used in findings and
                // prescriptions.
                using var processor = whisperFactory.CreateBuilder()
                    .WithLanguage("de")
                    .WithThreads(threadCount)
                    .WithPrompt("Medizinischer Befund, Anamnese, Diagnose. Der Patient hat Kniearthrose, Gonarthrose, ein Hämatom, Arthrose. Therapie, Rezept, Verordnung, Symptome.")
                    .Build();

                using var fileStream = File.OpenRead(_tempAudioFilePath);
                await foreach (var segment in processor.ProcessAsync(fileStream))
                {
                    transcription.Append(segment.Text).Append(" ");
                }
            }
            catch (Exception ex) when (ex.Message.Contains("native whisper library") || ex is System.DllNotFoundException)
            {
                // Dispatcher.Invoke runs the dialog on the UI thread and waits until it is
                // answered; a failure to open the download page is ignored.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var dialogResult = PraxismanagerV2.Views.Windows.AppDialog.Show(
                        "Für die lokale KI-Spracherkennung fehlt auf diesem Computer ein wichtiges Standard-Paket von Microsoft.\n\n" +
                        "Das betrifft häufig ganz neue Windows-Computer. Es handelt sich um das kostenlose 'Microsoft Visual C++ Redistributable' (x64).\n\n" +
                        "Möchtest du die offizielle Download-Seite von Microsoft jetzt öffnen, um das Paket herunterzuladen?",
                        "Fehlende Windows-Komponente",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Warning);

                    if (dialogResult == System.Windows.MessageBoxResult.Yes)
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = "https://aka.ms/vs/17/release/vc_redist.x64.exe",
                                UseShellExecute = true
                            });
                        }
                        catch { }
                    }
                });
                return "\n[Diktat abgebrochen: Fehlendes Windows-Paket.]";
            }
            catch (Exception ex)
            {
                // Any other error message is returned as text so it ends up in the dictated
                // result.
                return $"\n[Transkriptionsfehler: {ex.Message}]";
            }

            // Cleanup and format
            var result = transcription.ToString().Trim()
                .Replace(" Neuer Absatz.", "\n\n")
                .Replace(" neuer Absatz.", "\n\n")
                .Replace(" Neuer Absatz", "\n\n")
                .Replace(" neuer Absatz", "\n\n")
                .Replace(" neuer absatz", "\n\n");
            // After the paragraph phrases become blank lines, a spoken " Punkt" (with or without a
            // following period) becomes "." and " Komma" becomes ","; these matches are
            // case-sensitive, e.g. "Befund Punkt" gives "Befund.".
            result = Regex.Replace(result, @" Punkt\b\.?", ".");
            result = Regex.Replace(result, @" Komma\b", ",");

            return result;
        }
    }
}
