/*
 * Serves a small HTTP/1.1 endpoint over raw TCP so a tablet browser can mirror and edit the
 * treatment sheet, with one request handled per connection. HandleMirrorHttpClientAsync reads the
 * headers into a fixed buffer and reads any body only when the query parameter t matches
 * _mirrorToken. It then checks whether the session is closed and validates the token, and routes
 * by method and path to the HTML app, the state JSON, the sheet update or the conversion. The
 * socket thread and the WPF dispatcher share the cached sheet text, the cached date and two
 * version counters, which are read and changed through Interlocked. Every reply goes through
 * WriteHttpResponseAsync.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Npgsql;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public partial class TreatmentSessionWindow : FluentWindow
    {
        /// <summary>
        /// Reads one request from the client and writes at most one response before the using block
        /// disposes the connection.
        /// </summary>
        private async Task HandleMirrorHttpClientAsync(TcpClient client, CancellationToken ct)
        {
            using (client)
            {
                try
                {
                    // Both socket timeouts are set to 5000 ms.
                    client.ReceiveTimeout = 5000;
                    client.SendTimeout = 5000;

                    using var stream = client.GetStream();
                    // The request line and all headers must fit in these 64 KiB, or the request is
                    // dropped at the headerEndIndex check below.
                    var buffer = new byte[65536];
                    int totalRead = 0;
                    int headerEndIndex = -1;

                    while (totalRead < buffer.Length)
                    {
                        // The loop ends when the header terminator is found, the peer closes the
                        // connection (read of 0), or the buffer is full.
                        int read = await stream.ReadAsync(buffer.AsMemory(totalRead, buffer.Length - totalRead), ct);
                        if (read <= 0) break;
                        totalRead += read;
                        // Rescans the whole buffer each time, so a terminator split across two
                        // reads is still found.
                        headerEndIndex = FindHeaderEnd(buffer, totalRead);
                        if (headerEndIndex >= 0) break;
                    }

                    if (headerEndIndex < 0) return;

                    // headerEndIndex points at the first CR of the blank line, so headerText holds
                    // the request line and headers without the terminator.
                    string headerText = Encoding.UTF8.GetString(buffer, 0, headerEndIndex);
                    var lines = headerText.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length == 0) return;

                    var requestLine = lines[0].Split(' ');
                    if (requestLine.Length < 2) return;

                    string method = requestLine[0].ToUpperInvariant();
                    string rawTarget = requestLine[1];

                    int contentLength = 0;
                    string userAgent = "";
                    foreach (var header in lines.Skip(1))
                    {
                        if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        {
                            // 15 is the length of "Content-Length:". If the value does not parse,
                            // TryParse leaves contentLength at 0, so no body is read.
                            int.TryParse(header.Substring(15).Trim(), out contentLength);
                        }
                        else if (header.StartsWith("User-Agent:", StringComparison.OrdinalIgnoreCase))
                        {
                            userAgent = header.Substring(11).Trim();
                        }
                    }

                    int tokenQueryIndex = rawTarget.IndexOf('?');
                    // The token is checked before the body is read, so a request without the
                    // matching t value gets no body read from the socket.
                    string requestToken = ExtractQueryParam(tokenQueryIndex >= 0 ? rawTarget.Substring(tokenQueryIndex + 1) : string.Empty, "t");
                    if (string.IsNullOrWhiteSpace(requestToken) || !string.Equals(requestToken, _mirrorToken, StringComparison.Ordinal))
                    {
                        contentLength = 0;
                    }

                    // Skips the four terminator bytes. For example, headerEndIndex 100 and
                    // totalRead 150 give bodyStart 104 and 46 body bytes already buffered.
                    int bodyStart = headerEndIndex + 4;
                    int bodyReadInBuffer = Math.Max(0, totalRead - bodyStart);
                    // Max(0, …) keeps a negative Content-Length from producing a negative array
                    // size, and the contentLength > 0 check skips any reading.
                    byte[] bodyBytes = new byte[Math.Max(0, contentLength)];

                    if (contentLength > 0)
                    {
                        if (bodyReadInBuffer > 0)
                        {
                            // Bytes that arrived beyond contentLength are ignored.
                            Array.Copy(buffer, bodyStart, bodyBytes, 0, Math.Min(bodyReadInBuffer, contentLength));
                        }

                        // This can be negative when the first read already held more than the
                        // body. With contentLength 30 and 46 buffered bytes it is -16, and the
                        // read loop is skipped.
                        int remainingToRead = contentLength - bodyReadInBuffer;
                        int bodyOffset = bodyReadInBuffer;
                        while (remainingToRead > 0)
                        {
                            int read = await stream.ReadAsync(bodyBytes.AsMemory(bodyOffset, remainingToRead), ct);
                            // If the peer closes early, the unread tail of bodyBytes stays
                            // zero-filled.
                            if (read <= 0) break;
                            bodyOffset += read;
                            remainingToRead -= read;
                        }
                    }

                    string path = rawTarget;
                    string query = string.Empty;
                    // Splits the target again into path and query. The query is used for the
                    // routing and token checks below.
                    int queryIndex = rawTarget.IndexOf('?');
                    if (queryIndex >= 0)
                    {
                        path = rawTarget.Substring(0, queryIndex);
                        query = rawTarget.Substring(queryIndex + 1);
                    }

                    var tabletToken = ExtractQueryParam(query, "t");
                    // A closed session answers 410 to every request before the token is checked.
                    if (_isMirrorSessionClosed)
                    {
                        await WriteHttpResponseAsync(stream, 410, "application/json; charset=utf-8", Encoding.UTF8.GetBytes("{\"closed\":true}"));
                        return;
                    }

                    // A missing or mismatched t answers 403. Only requests that pass this check
                    // mark the tablet as connected.
                    if (string.IsNullOrWhiteSpace(tabletToken) || !string.Equals(tabletToken, _mirrorToken, StringComparison.Ordinal))
                    {
                        await WriteHttpResponseAsync(stream, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Zugriff verweigert: Ungültiger oder abgelaufener Einmal-Sitzungsschlüssel."));
                        return;
                    }

                    MarkTabletConnected(userAgent);

                    if (method == "GET" && (path == "/" || path == "/index.html"))
                    {
                        // The demo flag passed to the HTML builder is also set when
                        // AppSession.IsUltra is true.
                        var isTourDemo = AppSession.IsUltra || _isTourDemo;
                        var html = BuildTabletWebAppHtml(_mirrorToken, isTourDemo);
                        await WriteHttpResponseAsync(stream, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
                        return;
                    }

                    if (method == "GET" && path == "/api/state")
                    {
                        // dv is the data version the client last saw. A missing or unparsable
                        // value becomes 0, which never counts as unchanged and forces a full state
                        // build.
                        long.TryParse(ExtractQueryParam(query, "dv"), out long clientDv);
                        long currentDv = Interlocked.Read(ref _dataVersion);

                        string json;
                        // When the client is current, a short reply is built from the cached
                        // fields without going through the UI thread. It still carries the sheet
                        // text, the date and the save banner, so edits from the desktop arrive.
                        if (clientDv > 0 && clientDv == currentDv)
                        {
                            json = JsonSerializer.Serialize(new
                            {
                                unchanged = true,
                                sv = Interlocked.Read(ref _sheetVersion),
                                dv = currentDv,
                                sheetText = RtfHelper.ConvertQuoteMarkersToVisibleBars(RtfHelper.StripMarkdownMarkers(_cachedSheetText)),
                                treatmentDate = _cachedTreatmentDate,
                                saveFeedback = _lastSaveFeedbackBanner
                            });
                        }
                        else
                        {
                            // The full build reads WPF controls, so it must run on the dispatcher.
                            json = await Dispatcher.InvokeAsync(() => BuildMirrorStateJson());
                        }
                        await WriteHttpResponseAsync(stream, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
                        return;
                    }

                    if (method == "POST" && path == "/api/sheet")
                    {
                        // An empty or invalid JSON body makes Parse throw. The outer catch then
                        // ends the connection without a response.
                        var payloadText = Encoding.UTF8.GetString(bodyBytes);
                        using var doc = JsonDocument.Parse(payloadText);
                        var root = doc.RootElement;
                        string incomingText = root.TryGetProperty("text", out var textProp) ? (textProp.GetString() ?? "") : "";
                        string newText = RtfHelper.NormalizeQuoteMarkersForDesktop(incomingText);
                        string? dateStr = root.TryGetProperty("date", out var dateProp) ? dateProp.GetString() : null;

                        // The cache is updated before the UI so that a poll answered with the
                        // short unchanged reply already returns the new text.
                        _cachedSheetText = newText;
                        if (!string.IsNullOrWhiteSpace(dateStr))
                        {
                            _cachedTreatmentDate = dateStr;
                        }

                        var updatedVersion = await Dispatcher.InvokeAsync(() =>
                        {
                            // The flag stays raised while the sheet is changed programmatically,
                            // and finally resets it even if setting the text or date throws.
                            _suppressTextChangedSync = true;
                            try
                            {
                                // Compares plain text on both sides, so the sheet is rewritten
                                // only when the visible content actually differs.
                                if (GetSheetPlainText() != RtfHelper.StripMarkdownMarkers(newText))
                                {
                                    SetSheetText(newText);
                                }
                                // The picker changes only for an exact yyyy-MM-dd date. Any other
                                // non-blank string still replaced _cachedTreatmentDate above.
                                if (!string.IsNullOrWhiteSpace(dateStr) && System.DateTime.TryParseExact(dateStr, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
                                {
                                    TreatmentDatePicker.SelectedDate = parsed;
                                }
                                // The sheet version is bumped on the UI thread for every accepted
                                // post, even when the text was unchanged, and is returned to the
                                // tablet as sv.
                                return Interlocked.Increment(ref _sheetVersion);
                            }
                            finally
                            {
                                _suppressTextChangedSync = false;
                            }
                        });
                        // Each sheet post schedules a draft autosave on the dispatcher after the
                        // text and date are applied.
                        await Dispatcher.InvokeAsync(ScheduleAutoSaveDraft);

                        string resp = JsonSerializer.Serialize(new { ok = true, sv = updatedVersion });
                        await WriteHttpResponseAsync(stream, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(resp));
                        return;
                    }

                    if (method == "POST" && path == "/api/convert")
                    {
                        var payloadText = Encoding.UTF8.GetString(bodyBytes);
                        using var doc = JsonDocument.Parse(payloadText);
                        // A missing or null target defaults to "doku". Any other value converts
                        // with asDoku false.
                        string targetStr = doc.RootElement.TryGetProperty("target", out var targetProp) ? (targetProp.GetString() ?? "doku") : "doku";
                        bool asDoku = string.Equals(targetStr, "doku", StringComparison.OrdinalIgnoreCase);

                        // InvokeAsync yields an operation whose result is the conversion Task. The
                        // first await gets that Task and the second awaits its bool result, so the
                        // conversion starts on the UI thread.
                        bool success = await await Dispatcher.InvokeAsync(() => ConvertSheetAsync(asDoku, true, true));

                        // The banner and both versions are read after the conversion finishes, so
                        // they reflect its outcome.
                        string resp = JsonSerializer.Serialize(new
                        {
                            ok = success,
                            banner = _lastSaveFeedbackBanner,
                            sv = Interlocked.Read(ref _sheetVersion),
                            dv = Interlocked.Read(ref _dataVersion)
                        });
                        await WriteHttpResponseAsync(stream, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(resp));
                        return;
                    }

                    // Any other method and path combination, such as POST /, answers 404.
                    await WriteHttpResponseAsync(stream, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not found"));
                }
                catch
                {
                    // Any exception, including a cancelled read or a JSON parse error, ends the
                    // request silently. The using block still disposes the client.
                    return;
                }
            }
        }

        /// <summary>
        /// Records the time and user agent of the latest authorized request and updates the
        /// connection indicators to name the device type.
        /// </summary>
        private void MarkTabletConnected(string? userAgent)
        {
            _lastTabletPingUtc = DateTime.UtcNow;
            _lastTabletUserAgent = userAgent ?? string.Empty;

            string deviceLabel = "Tablet";
            // An iPad can send a desktop Macintosh user agent that still contains "Mobile", so
            // that combination also counts as iPad. iPad is tested before iPhone and Android.
            // Anything unmatched stays "Tablet".
            if (_lastTabletUserAgent.Contains("iPad", StringComparison.OrdinalIgnoreCase) ||
               (_lastTabletUserAgent.Contains("Macintosh", StringComparison.OrdinalIgnoreCase) && _lastTabletUserAgent.Contains("Mobile", StringComparison.OrdinalIgnoreCase)))
            {
                deviceLabel = "iPad";
            }
            else if (_lastTabletUserAgent.Contains("iPhone", StringComparison.OrdinalIgnoreCase))
            {
                deviceLabel = "iPhone";
            }
            else if (_lastTabletUserAgent.Contains("Android", StringComparison.OrdinalIgnoreCase))
            {
                deviceLabel = "Android-Tablet";
            }

            // BeginInvoke queues the UI update without waiting, so the HTTP handler is not blocked
            // by the dispatcher.
            _ = Dispatcher.BeginInvoke(() =>
            {
                MirrorStatusDot.Visibility = Visibility.Visible;
                MirrorStatusDot.Fill = CreateFrozenBrush("#10B981");
                MirrorButtonText.Text = deviceLabel + " verbunden (Live)";

                SheetLiveSyncBadge.Visibility = Visibility.Visible;
                SheetLiveSyncText.Text = "📱 Live-Sync mit " + deviceLabel + " aktiv";

                OverlayConnectionBadge.Background = CreateFrozenBrush("#1810B981");
                OverlayConnectionBadge.BorderBrush = CreateFrozenBrush("#5510B981");
                OverlayConnectionStatusText.Foreground = CreateFrozenBrush("#10B981");
                OverlayConnectionStatusText.Text = "✓ Verbunden mit " + deviceLabel + " im lokalen WLAN – Echtzeit-Synchronisation aktiv!";
            });
        }

        /// <summary>
        /// Must run on the UI thread because it reads controls and ItemsSource collections. As a
        /// side effect it refreshes the cached sheet text and date that the short unchanged reply
        /// uses.
        /// </summary>
        private string BuildMirrorStateJson()
        {
            // Without a selected date, today is used.
            var treatmentDate = (TreatmentDatePicker.SelectedDate ?? DateTime.Today).Date;
            _cachedSheetText = GetSheetMarkdownText();
            _cachedTreatmentDate = treatmentDate.ToString("yyyy-MM-dd");

            // Without a birthday the age is 0, and the birthday text below is empty.
            int currentAge = _patient.Geburtstag.HasValue ? CalculateAge(_patient.Geburtstag.Value, DateTime.Today) : 0;

            string colorAccent = "#5A8F69";
            string colorPrimary = "#3A5A40";
            // Theme brushes replace the default colors when present. The format writes only RGB
            // and drops alpha, so R=255, G=0, B=16 becomes "#FF0010".
            if (Application.Current?.Resources["NdAccentBrush"] is SolidColorBrush accBr)
                colorAccent = $"#{accBr.Color.R:X2}{accBr.Color.G:X2}{accBr.Color.B:X2}";
            if (Application.Current?.Resources["NdAccentPrimaryBrush"] is SolidColorBrush primBr)
                colorPrimary = $"#{primBr.Color.R:X2}{primBr.Color.G:X2}{primBr.Color.B:X2}";

            // maxAge is the larger of the patient age and the highest event SortAge, or 40 when
            // there are no events: age 35 with no events gives 40, and an event at 52 gives 52.
            // Begleiter trends and diary become null when the ItemsSource is not of the expected
            // type.
            return JsonSerializer.Serialize(new
            {
                unchanged = false,
                sv = Interlocked.Read(ref _sheetVersion),
                dv = Interlocked.Read(ref _dataVersion),
                colorAccent,
                colorPrimary,
                sheetText = RtfHelper.ConvertQuoteMarkersToVisibleBars(RtfHelper.StripMarkdownMarkers(_cachedSheetText)),
                treatmentDate = _cachedTreatmentDate,
                saveFeedback = _lastSaveFeedbackBanner,
                patientHeader = new 
                {
                    fullName = $"{_patient.Titel} {_patient.Vorname} {_patient.Nachname}".Trim(),
                    kn = _patient.Kundennummer > 0 ? $"KN: {_patient.Kundennummer}" : "KN: -",
                    insurance = _patient.InsuranceTextDisplay,
                    birthday = _patient.Geburtstag.HasValue ? $"* {_patient.Geburtstag.Value:dd.MM.yyyy} ({currentAge} J.)" : "",
                    importantInfo = _patient.WichtigeInfo ?? "",
                    mainComplaint = _patient.Hauptbeschwerde ?? "",
                    secondaryComplaint = _patient.Nebenbeschwerde ?? ""
                },
                spickzettel = new 
                {
                    cave = SpickzettelCaveBorder.Visibility == Visibility.Visible ? SpickzettelCaveText.Text : "",
                    mainComplaint = SpickzettelMainComplaintText.Text,
                    secondaryComplaint = SpickzettelSecComplaintText.Visibility == Visibility.Visible ? SpickzettelSecComplaintText.Text : "",
                    todos = _openTodos.Select(t => new { name = t.TaskName, due = t.DueDateText, done = t.IsCompleted }).ToList(),
                    meds = _activeMedItems.Select(m => new { title = m.Title, sub = m.Subtitle }).ToList(),
                    labs = _abnormalLabItems.Select(l => new { name = l.ParameterName, info = l.SubInfoText, value = l.ValueWithTrend }).ToList(),
                    lastDokuHeader = SpickzettelLastDokuHeader.Text,
                    lastDokuText = !string.IsNullOrWhiteSpace(_lastDokuFullText) ? _lastDokuFullText : SpickzettelLastDokuText.Text
                },
                anamnese = _currentAnamneseCats.Select(c => new
                {
                    title = c.Title,
                    colorHex = c.ColorHex,
                    note = c.Note,
                    questions = c.Questions.Select(q => new { q = q.Question, a = q.Answer }).ToList()
                }).ToList(),
                timeline = new
                {
                    maxAge = Math.Max(currentAge, _timelineEvents.Count > 0 ? _timelineEvents.Max(x => x.SortAge) : 40),
                    phases = _timelinePhases.Select(p => new { span = p.AgeSpanText, title = p.Title }).ToList(),
                    events = _timelineEvents.Select(e => new
                    {
                        sortAge = e.SortAge,
                        ageText = e.AgeText,
                        yearText = e.YearText,
                        category = e.Category,
                        categoryColor = e.CategoryColor,
                        flagPrefix = e.FlagPrefix,
                        eventText = e.EventText,
                        comment = e.CommentText
                    }).ToList()
                },
                dokuItems = _allDokuItems.Select(d => new { dateText = d.DateText, relativeTime = d.RelativeTimeText, text = d.CleanText }).ToList(),
                noteItems = _allNoteItems.Select(n => new { createdAt = n.CreatedAtText, content = n.ContentText }).ToList(),
                begleiter = new
                {
                    title = BegleiterTitleText.Text,
                    kpi = BegleiterKpiText.Text,
                    trends = (BegleiterTrendsItemsControl.ItemsSource as IEnumerable<TreatmentBegleiterTrendVm>)?.Select(t => new { name = t.CategoryName, score = t.LatestScoreText, trail = t.TrailText }).ToList(),
                    diary = (BegleiterDiaryItemsControl.ItemsSource as IEnumerable<TreatmentBegleiterDiaryVm>)?.Select(d => new { header = d.HeaderText, body = d.BodyText }).ToList()
                }
            });
        }

        /// <summary>
        /// Returns the index of the first CR of the first CRLFCRLF within length bytes, or -1. For
        /// "GET / HTTP/1.1\r\n\r\n" it returns 14. Fewer than four bytes always give -1.
        /// </summary>
        private static int FindHeaderEnd(byte[] buffer, int length)
        {
            for (int i = 0; i <= length - 4; i++)
            {
                if (buffer[i] == 13 && buffer[i + 1] == 10 && buffer[i + 2] == 13 && buffer[i + 3] == 10)
                {
                    return i;
                }
            }
            return -1;
        }

        private static string ExtractQueryParam(string query, string key)
        {
            if (string.IsNullOrWhiteSpace(query)) return string.Empty;
            // The first pair whose key matches without regard to case wins. Pairs without '=' are
            // skipped. Only the first '=' splits, so the value may contain '='.
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                if (parts.Length == 2 && string.Equals(parts[0], key, StringComparison.OrdinalIgnoreCase))
                {
                    // Percent-escapes are decoded, so "a=1&T=x%20y" with key "t" yields "x y". A
                    // '+' is not turned into a space.
                    return Uri.UnescapeDataString(parts[1]);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes a complete response with Content-Length set to the body's byte count.
        /// </summary>
        private static async Task WriteHttpResponseAsync(NetworkStream stream, int statusCode, string contentType, byte[] body)
        {
            string statusText = statusCode switch
            {
                200 => "OK",
                403 => "Forbidden",
                404 => "Not Found",
                410 => "Gone",
                _ => "OK"
            };

            // Connection: close matches the one-request-per-connection handling. The no-cache
            // headers keep browsers from serving stale state between polls.
            string headers = $"HTTP/1.1 {statusCode} {statusText}\r\n" +
                             $"Content-Type: {contentType}\r\n" +
                             $"Content-Length: {body.Length}\r\n" +
                             "Cache-Control: no-store, no-cache, must-revalidate, max-age=0\r\n" +
                             "Pragma: no-cache\r\n" +
                             "Connection: close\r\n\r\n";

            byte[] headerBytes = Encoding.UTF8.GetBytes(headers);
            await stream.WriteAsync(headerBytes);
            // An empty body sends only the headers.
            if (body.Length > 0)
            {
                await stream.WriteAsync(body);
            }
            await stream.FlushAsync();
        }
    }
}
