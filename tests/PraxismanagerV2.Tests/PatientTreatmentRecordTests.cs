/*
 * Checks that TryFormatBehandlungJson turns a stored treatment JSON into readable lines, and that
 * it returns false for plain text, for JSON with no positions and blank notes, and for broken
 * JSON. The expected lines use a dot as the decimal separator, so the test switches to the
 * invariant culture and puts the old culture back at the end.
 */
using System.Globalization;
using PraxismanagerV2.ViewModels.Pages;
using Xunit;

namespace PraxismanagerV2.Tests;

// Treatment entry of the patient file: a stored treatment (JSON) is shown as readable text.
public class PatientTreatmentRecordTests
{
    [Fact]
    public void TreatmentJson_IsFormattedAndOtherContentIsLeftAlone()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            const string json = "{\"Positionen\":[{\"Ziffer\":\" 1 \",\"LeistungText\":\"Anamnese\",\"Einzelpreis\":20.00,\"Menge\":2,\"Faktor\":1.5}],"
                              + "\"Diagnose\":\" Migräne \",\"Notizen\":\"\",\"Datum\":\"2026-03-05T10:00:00\",\"GesamtBetrag\":60.00}";
            Assert.True(PatientsViewModel.TryFormatBehandlungJson(json, out var text));
            // Replacing \r\n with \n before splitting gives the same lines whichever newline the
            // formatter writes.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            Assert.Equal("Behandlung am 05.03.2026", lines[0]);
            Assert.Equal("Befund / Diagnose: Migräne", lines[1]);
            Assert.Contains("• [1] Anamnese", lines);
            // Quantity times unit price times factor: 2 x 20.00 x 1.5 = 60.00, which matches
            // GesamtBetrag.
            Assert.Contains("   2 x 20.00 € x Faktor 1.5 = 60.00 €", lines);
            Assert.Equal("Gesamtbetrag: 60.00 €", lines[^1]);

            // Ordinary notes and JSON with neither positions nor notes keep their raw content.
            Assert.False(PatientsViewModel.TryFormatBehandlungJson("Nur eine Notiz", out _));
            Assert.False(PatientsViewModel.TryFormatBehandlungJson("{\"Positionen\":[],\"Notizen\":\" \"}", out _));
            // Malformed JSON has to come back as false rather than throw.
            Assert.False(PatientsViewModel.TryFormatBehandlungJson("{\"Positionen\": [kaputt", out _));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
