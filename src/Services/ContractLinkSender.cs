using System.Text;

using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;

namespace PraxismanagerV2.Services;

/// <summary>
/// Versand von Vertrags- und Dokument-Links: aus den Vertragsvorlagen werden über
/// ContractRemoteService.CreateAsync einzelne Dokument-Links (ContractRequestInfo) erzeugt
/// und als Patienten-Notiz (Kategorie "VertragLink" mit JSON-ContractRequestInfo)
/// gespeichert. Dazu kommen der Anamnese-Link und das Anhängen der Link-Buttons an den
/// Mailtext.
/// </summary>
public static class ContractLinkSender
{
    /// <summary>
    /// Vertragsvorlage mit Patientendaten auffüllen (Platzhalter [VORNAME], [NACHNAME],
    /// [HEUTE], [STRASSE], [PLZ_ORT], [GEBURTSTAG]).
    /// </summary>
    public static string FillPlaceholders(string text, PatientEntity patient)
        => ContractRichText.FillPlaceholders(text, new System.Collections.Generic.Dictionary<string, string>
        {
            ["[VORNAME]"] = patient.Vorname ?? "", ["[NACHNAME]"] = patient.Nachname ?? "",
            ["[HEUTE]"] = System.DateTime.Today.ToString("dd.MM.yyyy"),
            ["[STRASSE]"] = patient.Strasse + " " + patient.Hausnummer,
            ["[PLZ_ORT]"] = patient.PLZ + " " + patient.Ort,
            ["[GEBURTSTAG]"] = patient.Geburtstag?.ToString("dd.MM.yyyy") ?? ""
        });

    /// <summary>
    /// Mail-fertige Vertrag-Einzel-Links erzeugen — pro Vorlage ein Online-Dokument und
    /// eine Patienten-Notiz (Kategorie "VertragLink" mit JSON-ContractRequestInfo).
    /// Schlägt die Anlage einer Vorlage fehl, wird sie übersprungen und die Fehlermeldung
    /// (mit dem Titel vorneweg) gesammelt. Liefert die erzeugten Einträge und die Fehler.
    /// </summary>
    public static async Task<(List<ContractRequestInfo> Created, List<string> Errors)> CreateAsync(IDatabaseService db, PatientEntity patient, IEnumerable<DocumentTemplateItem> templates, PracticeSettingsModel praxis)
    {
        // Praxis-Logo einmal einlesen (höchstens 700 KB) und als Base64 mitschicken.
        var logoBase64 = "";
        try
        {
            // A logo larger than 700,000 bytes, a missing file or a read error leaves logoBase64
            // empty. The documents are then created without a logo.
            if (!string.IsNullOrWhiteSpace(praxis.LogoPath) && File.Exists(praxis.LogoPath) && new FileInfo(praxis.LogoPath).Length <= 700_000)
                logoBase64 = System.Convert.ToBase64String(File.ReadAllBytes(praxis.LogoPath));
        }
        catch { }

        var created = new System.Collections.Generic.List<ContractRequestInfo>(); var errors = new System.Collections.Generic.List<string>();
        foreach (var template in templates)
        {
            var content = FillPlaceholders(template.Content, patient);
            var (ok, requestId, docHash, error) = await ContractRemoteService.CreateAsync(new ContractRemotePayload { Title = template.Title, Content = content, LogoBase64 = logoBase64, PraxisName = praxis.PraxisName ?? "", RequiresSignature = template.RequiresSignature });
            // When the remote call fails, no note is saved for that template. The error is
            // collected as "Title: message" and the loop goes on with the next template.
            if (!ok) { errors.Add($"{template.Title}: {error}"); continue; }
            var link = new ContractRequestInfo { RequestId = requestId, Title = template.Title, Content = content, DocHash = docHash, RequiresSignature = template.RequiresSignature };
            // Documents that need a signature start as "Open"; read-only documents get "Info".
            link.Status = template.RequiresSignature ? "Open" : "Info";
            link.SentAt = System.DateTime.Now;
            // SentBy stays empty unless AppSession.IsUltra is set.
            link.SentBy = AppSession.IsUltra ? AppSession.CurrentUser?.Username ?? "" : "";
            var info = link;
            // One note is saved per created document, before the next template is handled. If
            // saving throws, the notes already saved remain and the exception leaves the method.
            await db.SavePatientNoteAsync(new PatientNoteEntity { PatientId = patient.Id, Kategorie = "VertragLink", Inhalt = System.Text.Json.JsonSerializer.Serialize(info), CreatedAt = System.DateTime.Now });
            created.Add(info);
        }
        return (created, errors);
    }

    /// <summary>
    /// Der Anamnese-Link ist nur mit Lizenzschlüssel und außerhalb des Sandbox-Modus verfügbar.
    /// </summary>
    public static bool AnamneseAvailable(PracticeSettingsModel praxis, IDatabaseService db)
        => !string.IsNullOrWhiteSpace(praxis.LicenseKey) && !db.IsSandboxMode;

    /// <summary>
    /// Anamnese-Link für den Patienten mit der Link-Kennung des Lizenzschlüssels,
    /// Patienten-ID und Patientenname als Parameter.
    /// </summary>
    public static string BuildAnamneseLink(PatientEntity patient, PracticeSettingsModel praxis)
    {
        // Null name parts concatenate as empty strings. Trim removes the leftover space, and two
        // null parts give an empty name.
        var pname = (patient.Vorname + " " + patient.Nachname).Trim();
        // Only the patient name is escaped. The link id from the license key is inserted
        // unchanged.
        return $"https://portal.example/anamnese/anamnese.php?{AppLicenseManager.GetAnamneseLinkIdCached(praxis.LicenseKey)}&pid={patient.Id}&pname={Uri.EscapeDataString(pname)}";
    }

    /// <summary>
    /// Button-Block mit den Dokument-Links vor dem letzten Absatz der Versand-Mail
    /// einfügen, gefolgt vom Hinweis, dass die Links 14 Tage gültig sind.
    /// </summary>
    public static string AppendDocumentsBlock(string body, System.Collections.Generic.List<ContractRequestInfo> created, bool sie)
    {
        // Buttons use the form [[Title|Link]]. A "|" in the title becomes "/" and a "]" becomes
        // ")", so the title cannot split off the link or close the marker early. Example: "A|B]"
        // turns into "A/B)".
        string Buttons(System.Collections.Generic.List<ContractRequestInfo> list)
            => string.Join("\n", list.Select(i => $"[[{i.Title.Replace("|", "/").Replace("]", ")")}|{i.Link}]]"));

        var signPart = created.Where(i => i.RequiresSignature).ToList();
        var infoPart = created.Where(i => !i.RequiresSignature).ToList();
        var sb = new System.Text.StringBuilder();
        if (signPart.Count > 0)
            sb.Append(sie ? "Bitte lesen und unterschreiben Sie außerdem vorab:\n\n" : "Bitte lies und unterschreibe außerdem vorab:\n\n").Append(Buttons(signPart)).Append("\n\n");
        if (infoPart.Count > 0)
            sb.Append("Zur Information (zum Lesen, Speichern oder Ausdrucken):\n\n").Append(Buttons(infoPart)).Append("\n\n");
        // The singular sentence is used for exactly one link.
        sb.Append(created.Count == 1 ? "Der Dokument-Link ist 14 Tage gültig." : "Die Dokument-Links sind 14 Tage gültig.");

        // The button block goes in front of the last blank line, so a closing paragraph such as
        // the greeting stays at the end. Example: "Hallo\n\nText\n\nGruss" becomes
        // "Hallo\n\nText\n\n" + block + "\n\nGruss". A body without a blank line gets the block
        // appended at the end.
        var cut = body.LastIndexOf("\n\n", System.StringComparison.Ordinal);
        return cut >= 0 ? body.Substring(0, cut) + "\n\n" + sb + body.Substring(cut) : body + "\n\n" + sb;
    }
}
