/*
 * Sends one reminder per appointment, by e-mail, SMS or both, for appointments starting within the
 * next 24 or 48 hours. RunOnceAsync runs on a 10-minute dispatcher timer and once 45 seconds after
 * Start. It checks the licence, the settings and the time of day, selects candidates from the
 * database and hands each one to TrySendAsync. Whether a reminder was sent is stored in the
 * appointment notes as a [REMIND:…] line. That line is saved before sending and removed again if
 * no channel succeeds. StripMarker hides such lines for display.
 */
using System.Text.RegularExpressions;
using System.Windows.Threading;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Automatische Terminerinnerung (Ultra) fuer alle Termine innerhalb der Vorlaufzeit.
    /// - 24 h oder 48 h Vorlauf, pro Termin nur EINMAL (wird im Notizfeld vermerkt)
    /// - per E-Mail, per SMS oder WAHLWEISE BEIDES (Bausteine AutoReminderEmail/SmsEnabled)
    /// - Portal-Termine: Link zum Verschieben/Stornieren angehaengt (andere Termine NIE)
    /// - Hintergrund-Timer (alle 10 Min.) + 1x kurz nach dem Start
    /// ACHTUNG: dieser Dienst versendet bei einem aktiv genutzten Schalter ECHTE E-Mails/SMS.
    /// </summary>
    public class AppointmentReminderService
    {
        /// <summary>
        /// Matches the tag anywhere in the notes, so an appointment whose notes contain it is not
        /// selected again.
        /// </summary>
        private static readonly Regex RemindTag = new Regex(@"\[REMIND:[^\]]*\]");
        /// <summary>
        /// Matches only lines that hold nothing but the tag and spaces, together with their line
        /// break; Multiline lets it match on any line. For example, "A\n[REMIND:x]\nB" becomes
        /// "A\nB", while a tag that shares a line with other text stays in place.
        /// </summary>
        private static readonly Regex RemindTagLine = new Regex(@"^[ \t]*\[REMIND:[^\]]*\][ \t]*\r?\n?", RegexOptions.Multiline);
        // Portal-Titel enthaelt "... [#A3F2]" als ID fuer den Manage-Link
        private static readonly Regex OnlineIdRegex = new Regex(@"\[#([A-Za-z0-9]+)\]");

        private readonly IDatabaseService _db;
        private readonly ISettingsService _settings;
        private readonly IEmailService _email;
        private readonly ISmsService _sms;
        private DispatcherTimer? _timer;
        /// <summary>
        /// With one slot and a zero wait, a run that finds another run still active returns at once
        /// instead of queuing.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        public AppointmentReminderService(IDatabaseService db, ISettingsService settings, IEmailService email, ISmsService sms)
        {
            _db = db;
            _settings = settings;
            _email = email;
            _sms = sms;
        }

        /// <summary>Startet den Hintergrund-Timer (idempotent).</summary>
        public void Start()
        {
            if (_timer != null) return;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
            _timer.Tick += async (s, e) => await RunOnceAsync();
            _timer.Start();
            // The first run happens on a thread-pool thread 45 seconds after Start, without
            // waiting ten minutes for the first tick. It can coincide with a tick, and the gate
            // handles that case.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(45));
                await RunOnceAsync();
            });
        }

        /// <summary>Entfernt das interne Vermerk-Kuerzel fuer die Anzeigeebenen (Terminliste/Kalender/Druck).</summary>
        public static string StripMarker(string? notes)
        {
            return RemindTagLine.Replace(notes ?? string.Empty, "");
        }

        public async Task RunOnceAsync()
        {
            // The return comes before the try, so the finally block releases only a slot this call
            // actually took.
            if (!await _gate.WaitAsync(0)) return;
            try
            {
                if (!AppSession.IsUltra) return;

                var settings = await _settings.LoadSettingsAsync();
                var p = settings.Praxis;
                // Both the session flag and the stored licence tier, trimmed and compared
                // case-insensitively, must say Ultra.
                if (!string.Equals(p.LicenseTier?.Trim(), "ULTRA", StringComparison.OrdinalIgnoreCase))
                    return;
                if (!p.AutoReminderEnabled) return;
                // Bei Cloud-Datenbank werden hier keine Erinnerungen versendet
                if (p.UseCloudDatabase) return;
                if (!p.AutoReminderEmailEnabled && !p.AutoReminderSmsEnabled) return;
                bool emailConfigured = !string.IsNullOrWhiteSpace(p.SmtpServer) && !string.IsNullOrWhiteSpace(p.SmtpUser);
                // The run stops here only when e-mail is the sole channel and the SMTP server or
                // user is missing. With SMS enabled the run continues, and each appointment
                // decides per channel.
                if (p.AutoReminderEmailEnabled && !emailConfigured && !p.AutoReminderSmsEnabled) return;

                var now = DateTime.Now;
                if (now.Hour < 7 || now.Hour >= 21) return; // nachts keine Kontaktaufnahme

                // Any stored value other than 48, including 0, means 24 hours.
                int hours = p.AutoReminderHours == 48 ? 48 : 24;
                // The filter below also skips appointments created less than the window's length
                // before their start. For example, with 24 hours, an appointment at 10:00 tomorrow
                // that was created at 11:00 today is never reminded.
                var windowEnd = now.AddHours(hours);

                // Alle noch nicht erinnerten Termine in der Vorlaufzeit
                var candidates = (await _db.GetAllAppointmentsAsync())
                    .Where(a =>
                           a.StartTime > now && a.StartTime <= windowEnd
                        && !a.IsProposal
                        && !string.IsNullOrWhiteSpace(a.PatientId)
                        && !(a.Titel ?? "").StartsWith("Blocker (")
                        && !RemindTag.IsMatch(a.Notizen ?? string.Empty)
                        && a.CreatedAt <= a.StartTime.AddHours(-hours))  // nicht bei kurzfristig angelegten Terminen
                    .OrderBy(a => a.StartTime)
                    .ToList();

                // Appointments are handled one after another in start order. An exception escaping
                // TrySendAsync, such as one from a save, ends the run and leaves the remaining
                // candidates for the next tick.
                foreach (var appt in candidates)
                    await TrySendAsync(appt, p, hours);
            }
            catch (Exception)
            {
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task TrySendAsync(AppointmentEntity appt, PracticeSettingsModel p, int hours)
        {
            string email = string.Empty;
            string mobile = string.Empty;
            string name = string.Empty;
            bool isSie = string.Equals(p.StandardAnsprache, "Sie", StringComparison.OrdinalIgnoreCase);
            string greeting;

            // Portal bookings have no patient record, so contact data comes from note lines with
            // these prefixes. A later line with the same prefix overwrites an earlier one.
            if (appt.PatientId == "PORTAL")
            {
                foreach (var line in (appt.Notizen ?? "").Split('\n'))
                {
                    var t = line.Trim();
                    if (t.StartsWith("E-Mail:")) email = t.Substring(7).Trim();
                    else if (t.StartsWith("Patient:")) name = t.Substring(8).Trim();
                    else if (t.StartsWith("Tel:")) mobile = t.Substring(4).Trim();
                }
                isSie = false; // Portal-Anmeldungen ohne Anrede-Angabe: neutral "du"
                greeting = string.IsNullOrWhiteSpace(name) ? "Hallo" : $"Hallo {name}";
            }
            else
            {
                var pat = await _db.GetPatientAsync(appt.PatientId);
                // Without a patient record nothing is marked, so the appointment stays a candidate
                // on every run.
                if (pat == null) return;
                email = pat.Email?.Trim() ?? string.Empty;
                mobile = string.IsNullOrWhiteSpace(pat.Mobiltelefon) ? (pat.KontaktInfo?.Trim() ?? string.Empty) : pat.Mobiltelefon.Trim();
                name = $"{pat.Vorname} {pat.Nachname}".Trim();
                greeting = pat.Briefanrede(p.StandardAnsprache);
            }

            bool emailConfigured = !string.IsNullOrWhiteSpace(p.SmtpServer) && !string.IsNullOrWhiteSpace(p.SmtpUser);
            // E-mail needs an address containing '@' plus an SMTP server and user. SMS needs only
            // its switch, an Ultra session and a non-blank number.
            bool canSendEmail = p.AutoReminderEmailEnabled && !string.IsNullOrWhiteSpace(email) && email.Contains('@') && emailConfigured;
            bool canSendSms = AppSession.IsUltra && p.AutoReminderSmsEnabled && !string.IsNullOrWhiteSpace(mobile);
            if (!canSendEmail && !canSendSms) return; // ausgeschaltet, ohne Adresse/Nummer oder (per SMTP) unkonfiguriert

            string absender = string.IsNullOrWhiteSpace(p.Inhaber) ? p.PraxisName : p.Inhaber;
            string titel = appt.Titel ?? "Termin";
            // Portal-Termintitel: "... Online: <Typ>". Nach dem ersten "Online: " beginnt der Anzeigebereich.
            const string onlinePrefix = "Online: ";
            int opIdx = titel.IndexOf(onlinePrefix, StringComparison.Ordinal);
            // Example: "Buchung Online: Massage" is shown as "Massage". A title without the prefix
            // is used whole.
            string shownTitle = opIdx >= 0 ? titel[(opIdx + onlinePrefix.Length)..].Trim() : titel;
            string when = $"{appt.StartTime:dddd, dd.MM.yyyy} um {appt.StartTime:HH:mm} Uhr";

            string body = isSie
                ? $"{greeting}\n\ndies ist eine freundliche Erinnerung an Ihren Termin:\n\nWas: {shownTitle}\nWann: {when}\n"
                : $"{greeting}\n\ndies ist eine freundliche Erinnerung an deinen Termin:\n\nWas: {shownTitle}\nWann: {when}\n";
            string slug = p.OnlineBooking?.BookingLinkSlug ?? string.Empty;
            if (appt.PatientId == "PORTAL")
            {
                var idMatch = OnlineIdRegex.Match(titel);
                // Reschedule and cancel links are added only for portal appointments whose title
                // carries an ID tag, and only when a booking slug is set.
                if (idMatch.Success && !string.IsNullOrWhiteSpace(slug))
                {
                    string id = idMatch.Groups[1].Value;
                    body += isSie
                        ? $"\nFalls Sie den Termin nicht wahrnehmen können, können Sie ihn hier verschieben oder stornieren:\nVerschieben: https://booking.portal.example/reschedule?id={id}&s={slug}\nStornieren: https://booking.portal.example/cancel?id={id}&s={slug}\n"
                        : $"\nFalls du den Termin nicht wahrnehmen kannst, kannst du ihn hier verschieben oder stornieren:\nVerschieben: https://booking.portal.example/reschedule?id={id}&s={slug}\nStornieren: https://booking.portal.example/cancel?id={id}&s={slug}\n";
                }
            }
            body += isSie ? $"\nIch freue mich auf Sie!\n\nViele Grüße,\n{absender}" : $"\nIch freue mich auf dich!\n\nViele Grüße,\n{absender}";
            string subject = isSie ? "Erinnerung an Ihren Termin" : "Erinnerung an deinen Termin";
            if (!string.IsNullOrWhiteSpace(p.PraxisName)) subject += " – " + p.PraxisName;

            // Vorab vermerken (Zusatzkuerzel in der letzten Notizzeile - kein Zusatzfeld in der DB)
            var original = appt.Notizen ?? string.Empty;
            // Trailing line breaks are cut so the tag sits on a line of its own. With empty notes,
            // the leading break is removed next, which leaves only the tag.
            var marked = original.TrimEnd('\r', '\n') + $"\n[REMIND:{DateTime.Now:yyyy-MM-dd HH:mm}]";
            marked = marked.TrimStart('\n');
            appt.Notizen = marked;
            // The tag is saved before sending, so if the process stops mid-send, later runs do not
            // pick the appointment up again.
            await _db.SaveAppointmentAsync(appt);

            bool emailSent = false;
            if (canSendEmail)
            {
                try
                {
                    await _email.SendEmailAsync(email, subject, body, new List<string>());
                    // Log lines go only into the local copy and reach the database through the
                    // final save.
                    marked += $"\n[{DateTime.Now:dd.MM.yyyy HH:mm}] Automatische Terminerinnerung ({hours} Std.) per E-Mail versendet.";
                    emailSent = true;
                }
                catch (Exception)
                {
                }
            }

            bool smsSent = false;
            if (canSendSms)
            {
                try
                {
                    // The call reports failure through its result rather than by throwing, so both
                    // outcomes are logged below.
                    var (ok, remaining, error) = await _sms.SendAppointmentReminderSmsAsync(mobile, name, p.PraxisName, appt.StartTime, shownTitle);
                    if (ok)
                    {
                        marked += $"\n[{DateTime.Now:dd.MM.yyyy HH:mm}] SMS-Erinnerung zugestellt an {mobile} (Rest-Kontingent: {remaining} SMS).";
                        smsSent = true;
                    }
                    else
                    {
                        // Kein [REMIND]-Vermerk - wenn auch die E-Mail scheitert, wird beim naechsten Lauf erneut versucht
                        marked += $"\n[{DateTime.Now:dd.MM.yyyy HH:mm}] SMS-Erinnerung nicht versendet: {error}";
                    }
                }
                catch (Exception)
                {
                }
            }

            if (emailSent || smsSent)
            {
                appt.Notizen = marked;
                await _db.SaveAppointmentAsync(appt);
            }
            else
            {
                // When no channel succeeded, the original notes come back without the tag or any
                // failure line, so the next run inside the window tries again.
                appt.Notizen = original; // Zustellung schlug fehl -> beim naechsten Lauf erneut versuchen
                await _db.SaveAppointmentAsync(appt);
            }
        }
    }
}
