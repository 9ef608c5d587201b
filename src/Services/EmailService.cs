/*
 * Sends one email through one of three transports chosen on each call: a vendor HTTPS mail
 * endpoint, Microsoft Graph, or SMTP via MailKit. System messages, recognised by recipient or
 * subject phrases, go to the HTTPS endpoint first and never reach the other routes. Otherwise an
 * Ultra session user with personal mail enabled uses their own Graph account or SMTP box, and if
 * that does not apply the practice's Graph connection or practice SMTP settings are used. Settings
 * are reloaded from ISettingsService on every call, and one static HttpClient is shared by the API
 * and Graph routes. Failures are rethrown as plain Exceptions carrying German messages meant for
 * the user.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Http;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Services
{
    public class EmailService : IEmailService
    {
        /// <summary>
        /// Source of the practice settings; queried on every send, so settings changes take effect
        /// without recreating the service.
        /// </summary>
        private readonly ISettingsService _settingsService;
        
        /// <summary>
        /// One client shared by all instances and threads for the API and Graph calls; per-request
        /// data such as the bearer token must go on the request, not on its default headers.
        /// </summary>
        private static readonly HttpClient _httpClient = CreateHttpClient();
        
        private static HttpClient CreateHttpClient()
        {
            // Requests that take longer than 20 seconds are cancelled, and that exception
            // propagates to the caller.
            return new HttpClient 
            { 
                Timeout = TimeSpan.FromSeconds(20),
                DefaultRequestHeaders = { { "User-Agent", "SolreTo-App/1.0" } }
            };
        }

        public EmailService(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        /// <summary>
        /// Stabil für alle Arbeitsplätze desselben Benutzers: Lizenzschlüssel, wenn vorhanden – sonst fester App-Standard-Schlüssel.
        /// </summary>
        public static string ResolvePersonalMailCryptoKey(PracticeSettingsModel praxis)
        {
            // A null praxis or a blank key falls back to a fixed built-in key. Otherwise the key
            // is trimmed, so " ABC-123 " and "ABC-123" give the same key and decrypt the same
            // stored password.
            if (string.IsNullOrWhiteSpace(praxis?.LicenseKey))
                return "YOUR_PERSONAL_MAIL_CRYPTO_KEY";
            return praxis.LicenseKey.Trim();
        }

        public async Task SendEmailAsync(string toEmail, string subject, string body, List<string>? attachmentPaths)
        {
            // Loaded before routing even though the system-mail route does not use it, so a
            // failing settings load stops every kind of send.
            var praxis = await _settingsService.GetPraxisSettingsAsync();

            // --- API-ROUTING FÜR SYSTEM-NACHRICHTEN ---
            // System-Nachrichten (z.B. Passwort-Reset, Feedback) werden über die Web-API versendet.
            bool isSystemMail = false;
            // Case-insensitive substring match, so any recipient string that contains the fixed
            // feedback address counts as system mail.
            if (!string.IsNullOrWhiteSpace(toEmail) && toEmail.ToLower().Contains("feedback@support.example"))
            {
                isSystemMail = true;
            }
            // Subjects are lowercased before matching, so "Dein NEUES Passwort" is also routed to
            // the API.
            if (!string.IsNullOrWhiteSpace(subject) && 
                (subject.ToLower().Contains("neues passwort") || 
                 subject.ToLower().Contains("eingangsbestätigung: dein solreto feedback")))
            {
                isSystemMail = true;
            }

            if (isSystemMail)
            {
                try
                {
                    await SendSystemMessageViaApiAsync(toEmail, subject, body, attachmentPaths);
                    return;
                }
                catch (Exception ex)
                {
                    // Only the original message is kept, behind a fixed prefix; the original
                    // exception type is not passed on.
                    throw new Exception("SolreTo Server Fehler: " + ex.Message);
                }
            }
            // -------------------------------------------

            var ultraUser = AppSession.IsUltra ? AppSession.CurrentUser : null;
            bool usePersonalMail = false;
            var personalPassword = string.Empty;

            // Personal routes need an Ultra session with a current user who has switched personal
            // email on; otherwise ultraUser is null and the practice routes below apply.
            if (ultraUser != null && ultraUser.PersonalEmailEnabled && !isSystemMail)
            {
                // Personal Microsoft mail takes precedence over personal SMTP and returns
                // directly. A missing token throws instead of falling back to the practice
                // settings.
                if (ultraUser.PersonalEnableMicrosoftEmail)
                {
                    var ptoken = await MicrosoftGraphService.GetAccessTokenSilentAsync();
                    if (string.IsNullOrEmpty(ptoken))
                        throw new Exception("Microsoft 365 E-Mail-Fehler (persönliches Postfach): Bitte verknüpfe dein Microsoft-365-Konto unter 'Mein Profil' oder 'E-Mail & Kalender' erneut.");
                    await SendViaMicrosoftGraphAsync(ptoken, praxis, toEmail, subject, body, attachmentPaths);
                    return;
                }
                // All three of server, sender address and stored password must be present; if any
                // is blank the call drops through to the practice routes.
                if (!string.IsNullOrWhiteSpace(ultraUser.PersonalSmtpServer) && !string.IsNullOrWhiteSpace(ultraUser.PersonalSenderEmail) && !string.IsNullOrWhiteSpace(ultraUser.PersonalDesktopSmtpPasswordEnc))
                {
                    // The stored password is decrypted with the key from
                    // ResolvePersonalMailCryptoKey, which is based on the practice license key.
                    personalPassword = CloudSecretProtector.DecryptOrPlain(
                        ultraUser.PersonalDesktopSmtpPasswordEnc,
                        ResolvePersonalMailCryptoKey(praxis));
                    // An empty decryption result leaves usePersonalMail false, so the practice
                    // configuration is used instead.
                    if (!string.IsNullOrWhiteSpace(personalPassword))
                        usePersonalMail = true;
                }
            }

            // Practice Graph sending needs both the connection flag and the email toggle; if
            // either is off, the practice SMTP settings are used.
            if (!usePersonalMail && praxis.MicrosoftConnected && praxis.EnableMicrosoftEmail && !isSystemMail)
            {
                var token = await MicrosoftGraphService.GetAccessTokenSilentAsync();
                if (string.IsNullOrEmpty(token))
                    throw new Exception("Microsoft 365 E-Mail-Fehler: SolreTo ist mit Microsoft verbunden, konnte sich aber im Hintergrund nicht authentifizieren (Token abgelaufen oder Passwort geändert). Bitte gehe in SolreTo auf Einstellungen -> Microsoft -> 'Verbindung trennen' und logge dich neu ein.");

                await SendViaMicrosoftGraphAsync(token, praxis, toEmail, subject, body, attachmentPaths);
                return;
            }

            // From here each value comes from the user or the practice depending on
            // usePersonalMail. ultraUser is non-null whenever that flag is true, because it is
            // only set inside the ultraUser branch.
            var smtpServer = usePersonalMail ? ultraUser!.PersonalSmtpServer.Trim() : praxis.SmtpServer?.Trim();
            // A missing or non-numeric port falls back to 587; for example "2525" gives 2525,
            // while null or "abc" gives 587.
            var smtpPort = int.TryParse(usePersonalMail ? ultraUser!.PersonalSmtpPort?.Trim() : praxis.SmtpPort?.Trim(), out int port) ? port : 587;
            // The personal SMTP login defaults to the sender address when no separate user name is
            // stored.
            var smtpUser = usePersonalMail ? (string.IsNullOrWhiteSpace(ultraUser.PersonalSmtpUser) ? ultraUser.PersonalSenderEmail.Trim() : ultraUser.PersonalSmtpUser.Trim()) : praxis.SmtpUser?.Trim();
            var smtpPassword = usePersonalMail ? personalPassword.Trim() : praxis.SmtpPassword?.Trim();

            // For personal mail the display name joins the user and practice names, e.g. "Anna"
            // and " Praxis Mitte " give "Anna – Praxis Mitte". Practice mail uses the owner name.
            var fromName = usePersonalMail
                ? (!string.IsNullOrWhiteSpace(praxis.PraxisName)
                    ? ultraUser!.ShownName + " – " + praxis.PraxisName.Trim()
                    : ultraUser!.ShownName)
                : praxis.Inhaber?.Trim();
            // fromEmail only becomes Reply-To. The actual From address is senderEmail, which for
            // practice mail falls back to the SMTP login when SenderEmail is blank.
            var fromEmail = usePersonalMail ? ultraUser!.PersonalSenderEmail.Trim() : praxis.Email?.Trim();
            var senderEmail = usePersonalMail
                ? ultraUser!.PersonalSenderEmail.Trim()
                : (!string.IsNullOrWhiteSpace(praxis.SenderEmail) ? praxis.SenderEmail.Trim() : smtpUser);

            // Checked only after both configurations are resolved, so a personal setup with a
            // blank password never gets here; it already dropped to the practice values.
            if (string.IsNullOrWhiteSpace(smtpServer) || string.IsNullOrWhiteSpace(smtpUser) || string.IsNullOrWhiteSpace(smtpPassword))
                throw new InvalidOperationException("Bitte richte zuerst deinen E-Mail Postausgang (SMTP) in den SolreTo Einstellungen ein.");

            if (string.IsNullOrWhiteSpace(senderEmail))
                throw new InvalidOperationException("Bitte trage eine gültige 'Absender E-Mail-Adresse' in den Einstellungen ein.");

            // MimeKit message construction
            var message = new MimeKit.MimeMessage();
            
            try
            {
                // A blank display name is replaced by a fixed product name; the address parts are
                // parsed by MimeKit.
                message.From.Add(new MimeKit.MailboxAddress(string.IsNullOrWhiteSpace(fromName) ? "SolreTo" : fromName, senderEmail));
                message.To.Add(MimeKit.MailboxAddress.Parse(toEmail.Trim()));
                if (!string.IsNullOrWhiteSpace(fromEmail))
                {
                    message.ReplyTo.Add(MimeKit.MailboxAddress.Parse(fromEmail));
                }
            }
            catch (MimeKit.ParseException)
            {
                // Any ParseException from the three addresses above ends up here with one message
                // that names both the sender and recipient.
                throw new Exception($"FEHLER: Die E-Mail-Adresse '{senderEmail}' (Absender) oder '{toEmail}' (Empfänger) hat ein ungültiges Format.\n\nLÖSUNG:\nBitte prüfe, ob aus Versehen ein Leerzeichen am Ende oder Anfang steht und ob ein '@' sowie ein Punkt enthalten sind. Verbessere den Tippfehler und speichere erneut.");
            }

            message.Subject = subject;

            var builder = new MimeKit.BodyBuilder();
            // The plain-text part is always present. The HTML part below is only added in some
            // cases, and when both exist BodyBuilder produces a multipart/alternative body.
            builder.TextBody = EmailButtons.ToPlain(body);
            
            bool useHtmlSig = usePersonalMail ? ultraUser!.PersonalUseHtmlSignature : praxis.UseHtmlSignature;
            string customSig = usePersonalMail ? ultraUser!.PersonalCustomHtmlSignature ?? string.Empty : praxis.CustomHtmlSignature ?? string.Empty;
            string sigName = usePersonalMail ? ultraUser!.ShownName : praxis.Inhaber;
            // A blank personal job title falls back to the practice's Berufsbezeichnung rather
            // than staying empty.
            string sigJob = usePersonalMail && !string.IsNullOrWhiteSpace(ultraUser!.JobTitle) ? ultraUser.JobTitle : praxis.Berufsbezeichnung;
            string sigEmail = usePersonalMail ? senderEmail : praxis.Email;

            // An HTML part is built when the HTML signature is enabled or when EmailButtons.Has
            // reports button markup in the body.
            if (useHtmlSig || EmailButtons.Has(body))
            {
                // System mail has already returned or thrown above, so this check passes whenever
                // this point is reached.
                if (!isSystemMail)
                {
                    // The practice's PDF colour themes the stripe, links and signature; a blank
                    // value uses the default green.
                    var colorHex = !string.IsNullOrWhiteSpace(praxis.PdfColor) ? praxis.PdfColor.Trim() : "#5A8F69";
                    // Line breaks become <br> and the three labels are bolded before
                    // EmailButtons.ToHtml turns button markup into HTML in the given colour.
                    string htmlBodyContent = EmailButtons.ToHtml(body.Replace("\n", "<br>")
                                                        .Replace("Wann?", "<strong>Wann?</strong>")
                                                        .Replace("Was?", "<strong>Was?</strong>")
                                                        .Replace("Wo?", "<strong>Wo?</strong>"), colorHex);
                    // Empty when the HTML signature is off, which happens when only buttons
                    // triggered HTML. A stored custom signature is inserted verbatim; otherwise a
                    // table is built from the practice fields.
                    string sigHtml = !useHtmlSig ? "" : !string.IsNullOrWhiteSpace(customSig) ? customSig : $@"
                <div style='margin-top: 40px; border-top: 1px solid #EAEAEA; padding-top: 20px;'>
                    <table cellpadding='0' cellspacing='0' style='font-family: ""Segoe UI"", Helvetica, Arial, sans-serif; font-size: 13px; color: #333333;'>
                        <tr>
                            <td style='border-left: 3px solid {colorHex}; padding-left: 15px; vertical-align: top;'>
                                <strong style='font-size: 15px; color: {colorHex};'>{sigName}</strong><br>
                                <span style='color: #666666; font-size: 12px;'>{sigJob}</span><br><br>
                                <strong style='color: #333333;'>{praxis.PraxisName}</strong><br>
                                <span style='color: #666666;'>{praxis.Strasse}<br>
                                {praxis.PlzOrt}</span><br><br>
                                <span style='color: {colorHex}; font-size: 14px;'>&#9742;</span> <span style='color: #666666;'>{praxis.Telefon}</span><br>
                                <span style='color: {colorHex}; font-size: 14px;'>&#9993;</span> <a href='mailto:{sigEmail}' style='color: {colorHex}; text-decoration: none;'>{sigEmail}</a><br>
                                <span style='color: {colorHex}; font-size: 14px;'>&#127760;</span> <a href='{praxis.Webseite}' style='color: {colorHex}; text-decoration: none;'>{praxis.Webseite}</a>
                            </td>
                        </tr>
                    </table>
                </div>";
                    // Wraps the content and signature in a 600px card with a colour stripe on top
                    // and a fixed footer line below.
                    builder.HtmlBody = $@"
                <div style='background-color: #F4F7F6; padding: 40px 20px; font-family: ""Segoe UI"", Helvetica, Arial, sans-serif;'>
                    <div style='max-width: 600px; margin: 0 auto; background-color: #ffffff; border-radius: 12px; box-shadow: 0 4px 20px rgba(0,0,0,0.05); overflow: hidden;'>
                        <div style='height: 6px; background-color: {colorHex}; width: 100%;'></div>
                        <div style='padding: 40px;'>
                            <div style='font-size: 15px; color: #333333; line-height: 1.6;'>
                                {htmlBodyContent}
                            </div>
                            {sigHtml}
                        </div>
                    </div>
                    <div style='text-align: center; margin-top: 20px; color: #999999; font-size: 11px;'>
                        Diese Nachricht wurde automatisch aus der Praxisverwaltung SolreTo versendet.
                    </div>
                </div>";
                }
            }

            if (attachmentPaths != null)
            {
                foreach (var path in attachmentPaths)
                {
                    // Blank or missing paths are skipped, so a stale attachment list still lets
                    // the mail go out with the remaining files.
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                        builder.Attachments.Add(path);
                }
            }

            message.Body = builder.ToMessageBody();

            // Erstellung eines isolierten MailKit-Clients für diese Nachricht
            using var client = new MailKit.Net.Smtp.SmtpClient();
            
            // MailKit uses this name in the EHLO/HELO greeting instead of the machine's host name.
            client.LocalDomain = "solreto.local";
            // Deaktiviert die Prüfung auf zurückgezogene Zertifikate (Revocation)
            client.CheckCertificateRevocation = false;

            // Uses the certificate setting from the same configuration (personal or practice) that
            // supplied the server.
            bool acceptInvalid = usePersonalMail ? ultraUser!.PersonalSmtpAcceptInvalidCertificate : praxis.SmtpAcceptInvalidCertificate;
            if (acceptInvalid)
            {
                client.ServerCertificateValidationCallback = (s, c, h, e) => true;
            }

            // SecureSocketOptions.Auto lets MailKit choose the TLS mode from the port: TLS on
            // connect for 465, and STARTTLS when the server offers it otherwise.
            try
            {
                // Verbindung herstellen
                await client.ConnectAsync(smtpServer, smtpPort, MailKit.Security.SecureSocketOptions.Auto);
                
                // Login is always attempted; this path has no anonymous sending.
                await client.AuthenticateAsync(smtpUser, smtpPassword);

                await client.SendAsync(message);
                // Passing true sends QUIT so the server closes the session cleanly before the
                // client is disposed.
                await client.DisconnectAsync(true);
            }
            catch (MailKit.Security.AuthenticationException)
            {
                // Authentication failures from any provider get the same hint about app-specific
                // passwords.
                throw new Exception("FEHLER: Dein E-Mail-Anbieter blockiert den Login.\n\nLÖSUNG FÜR GMAIL, APPLE & MICROSOFT:\nDein normales E-Mail-Passwort wird von diesen Anbietern aus Sicherheitsgründen blockiert. Du musst dich im Browser in deinen Account einloggen, in den Sicherheitseinstellungen ein 16-stelliges 'App-Passwort' generieren und DIESEN Code hier eintragen.\n\nLÖSUNG FÜR ANDERE ANBIETER:\nPrüfe, ob du dein Passwort 100% korrekt (Groß-/Kleinschreibung) eingetippt hast.");
            }
            catch (MailKit.Net.Smtp.SmtpCommandException smtpEx)
            {
                // MailboxUnavailable (550) at this stage usually means the sender address was
                // refused, so the message points the user to senderEmail.
                if (smtpEx.StatusCode == MailKit.Net.Smtp.SmtpStatusCode.MailboxUnavailable)
                {
                    throw new Exception($"FEHLER: Absenderadresse vom Server abgelehnt.\n\nLÖSUNG:\nPrüfe die Absender E-Mail-Adresse ('{senderEmail}') GANZ GENAU auf Tippfehler. Oft lehnt der Server den Versand ab, wenn die Absender-Adresse nicht exakt zum Login-Benutzernamen passt oder diese E-Mail bei dem Provider nicht existiert.");
                }
                // Other SMTP status codes are reported with the server's own text and the code.
                throw new Exception($"SMTP FEHLER vom Server: {smtpEx.Message}\nCode: {smtpEx.StatusCode}");
            }
            catch (Exception ex)
            {
                // Exceptions thrown from the two catches above are not caught again here. The
                // checks match message text; for example, a socket reset whose inner message
                // contains "10054" gets the firewall advice.
                if (ex.Message.Contains("10054") || ex.Message.Contains("ausgeschlossen") || ex.Message.Contains("geschlossen") || (ex.InnerException != null && ex.InnerException.Message.Contains("10054")))
                {
                    throw new Exception("FEHLER: Die Verbindung wurde vom Netzwerk hart getrennt (Socket-Fehler 10054).\n\nLÖSUNG:\nFalls du dich in einem Firmennetzwerk oder hinter einer strengen Firewall befindest, wird der ausgehende E-Mail-Verkehr (SMTP) blockiert. Bitte teste den Versand über einen anderen Internetzugang (z. B. einen Handy-Hotspot) oder bitte die zuständige IT um Freigabe der Ports.");
                }
                else if (smtpPort == 465 && ex.Message.Contains("handshake"))
                {
                    // Reached only on port 465 when the message mentions a handshake; the user is
                    // told to switch to 587, which Auto handles with STARTTLS.
                    throw new Exception("FEHLER: SSL/TLS Handshake fehlgeschlagen.\n\nLÖSUNG:\nBitte trage bei 'Port' die Zahl 587 ein und klicke auf Speichern.");
                }
                else
                {
                    // The fallback names the server and port actually used, including the 587
                    // default if parsing failed.
                    throw new Exception($"Verbindungsfehler: {ex.Message}\n\nLÖSUNG:\n1. Prüfe auf Tippfehler beim Servernamen '{smtpServer}'.\n2. Überprüfe deine Internetverbindung.\n3. Stelle sicher, dass der Port ({smtpPort}) stimmt.");
                }
            }
        }

        /// <summary>
        /// Sendet System-E-Mails (Feedback, passwort) über die gesicherte Server-API.
        /// </summary>
        private async Task SendSystemMessageViaApiAsync(string toEmail, string subject, string body, List<string>? attachmentPaths)
        {
            // Each readable file becomes a {FileName, Base64} entry embedded in the JSON body.
            var attachmentsData = new List<object>();
            if (attachmentPaths != null)
            {
                foreach (var path in attachmentPaths)
                {
                    // File.Exists returns false for null or blank paths, so those entries drop out
                    // without a separate check.
                    if (File.Exists(path))
                    {
                        try
                        {
                            var bytes = File.ReadAllBytes(path);
                            var base64 = Convert.ToBase64String(bytes);
                            attachmentsData.Add(new
                            {
                                FileName = Path.GetFileName(path),
                                Base64 = base64
                            });
                        }
                        catch { }
                    }
                }
            }

            // The license key comes from the current license first and from the practice settings
            // second; if neither is available it is sent as an empty string.
            var licKey = AppLicenseManager.GetCurrentLicense()?.LicenseKey?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(licKey))
            {
                try
                {
                    var prax = await _settingsService.GetPraxisSettingsAsync();
                    licKey = prax?.LicenseKey?.Trim() ?? string.Empty;
                }
                catch { }
            }

            // The anamnese token is requested only when a license key exists; a null token becomes
            // an empty string.
            var anToken = !string.IsNullOrWhiteSpace(licKey)
                ? (await AppLicenseManager.GetAnamneseTokenAsync() ?? string.Empty)
                : string.Empty;

            // Serialized with the default System.Text.Json options, so the JSON names keep the
            // PascalCase shown here.
            var payload = new
            {
                To = toEmail,
                Subject = subject,
                Body = body,
                ClientType = "desktop_client_v2",
                LicenseKey = licKey,
                AnamneseToken = anToken,
                Attachments = attachmentsData
            };

            var jsonContent = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
            // The request is pinned to HTTP/1.1.
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://desktop.vendor.example/mail_api.php")
            {
                Version = new Version(1, 1),
                Content = jsonContent
            };

            var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                var respText = await response.Content.ReadAsStringAsync();
                // The response body goes into the message, which SendEmailAsync then prefixes
                // again.
                throw new Exception($"HTTP Status: {response.StatusCode}. Details: {respText}");
            }
        }

        private static string ResolveMimeContentType(string path)
        {
            // The extension is lowercased, so "Report.PDF" maps to application/pdf; a missing or
            // unknown extension gives application/octet-stream.
            var ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            return ext switch
            {
                ".pdf" => "application/pdf",
                ".zip" => "application/zip",
                ".ics" => "text/calendar",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                ".txt" or ".log" => "text/plain",
                ".csv" => "text/csv",
                ".xml" => "application/xml",
                _ => "application/octet-stream"
            };
        }

        /// <summary>
        /// Sends as the mailbox behind the token through /me/sendMail, so no From is set here. Only
        /// an HTML body is sent, with no signature block and no plain-text part, unlike the SMTP
        /// route.
        /// </summary>
        private async Task SendViaMicrosoftGraphAsync(string token, PracticeSettingsModel praxis, string toEmail, string subject, string body, List<string>? attachmentPaths)
        {
            // 1. Anhänge vorbereiten (Base64 enkodieren)
            var attachments = new List<object>();
            if (attachmentPaths != null)
            {
                foreach (var path in attachmentPaths)
                {
                    if (File.Exists(path))
                    {
                        try 
                        {
                            var bytes = File.ReadAllBytes(path);
                            var base64 = Convert.ToBase64String(bytes);
                            // A dictionary is used because the "@odata.type" key, which Graph
                            // needs to recognise a file attachment, cannot be a C# member name.
                            attachments.Add(new Dictionary<string, object>
                            {
                                { "@odata.type", "#microsoft.graph.fileAttachment" },
                                { "name", Path.GetFileName(path) },
                                { "contentType", ResolveMimeContentType(path) },
                                { "contentBytes", base64 }
                            });
                        }
                        catch { }
                    }
                }
            }

            // 2. HTML Body erstellen
            var colorHex = !string.IsNullOrWhiteSpace(praxis.PdfColor) ? praxis.PdfColor.Trim() : "#5A8F69";
            // Same text transformation as the SMTP HTML body, so buttons and labels look the same
            // on both routes.
            var htmlOut = EmailButtons.ToHtml(body.Replace("\n", "<br>")
                                           .Replace("Wann?", "<strong>Wann?</strong>")
                                           .Replace("Was?", "<strong>Was?</strong>")
                                           .Replace("Wo?", "<strong>Wo?</strong>"), colorHex);

            // 3. E-Mail Payload (Microsoft Graph Format)
            var message = new
            {
                subject = subject,
                body = new
                {
                    contentType = "Html",
                    content = htmlOut
                },
                toRecipients = new[]
                {
                    new
                    {
                        // Exactly one recipient is sent, trimmed; Graph rejects malformed
                        // addresses and that error surfaces through the status check below.
                        emailAddress = new
                        {
                            address = toEmail.Trim()
                        }
                    }
                },
                attachments = attachments
            };

            // Asks Graph to keep a copy in the sender's Sent Items folder.
            var payload = new { message, saveToSentItems = "true" };
            // The camelCase policy leaves the already-lowercase names unchanged, and dictionary
            // keys are not renamed by PropertyNamingPolicy, so "@odata.type" stays as written.
            var jsonContent = new StringContent(JsonSerializer.Serialize(payload, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }), System.Text.Encoding.UTF8, "application/json");

            var request = new HttpRequestMessage(HttpMethod.Post, "https://graph.microsoft.com/v1.0/me/sendMail");
            request.Content = jsonContent;

            // Wichtig: DefaultRequestHeaders bei statischem Client wäre Thread-Safe Problematisch falls reines Header Access pro Message.
            // Daher Inline im Request setzen:
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            // Graph answers sendMail with 202 Accepted, which IsSuccessStatusCode counts as
            // success.
            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var respText = await response.Content.ReadAsStringAsync();
                // Graph's error JSON is included so that token or permission problems show up in
                // the message.
                throw new Exception($"Microsoft 365 Server Fehler: {response.StatusCode}. Details: {respText}");
            }
        }
    }
}
