/*
 * Checks the core helpers through their public calls only: team invite codes, chat text encryption
 * and its key wrapping, PayPal payment links and the shipped fee and diagnosis catalogues.
 * ChatCrypto holds its key in static state, so the chat tests set it up, lock it or clear it
 * themselves and leave it with no key.
 */
using Microsoft.Data.Sqlite;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using Xunit;

namespace PraxismanagerV2.Tests;

// Jobs of the core part: team invite codes, chat encryption, PayPal payment links and the GebüH
// fee catalogue that invoices search.
public class CoreHelpersTests
{
    [Fact]
    public void InviteCode_RoundTripsLicenceUserAndName_RejectsForeignText()
    {
        // The key goes in lower case and comes back upper case. The user part keeps only its first
        // eight characters ("1234567890" gives "12345678"). The "|" in the name comes back as a
        // space.
        string code = TeamInviteCodeHelper.CreateInviteCode("abcd-efgh-ijkl-mnop", "1234567890", "Anna|Berg");
        Assert.StartsWith("NDI-ABCD-EFGH-IJKL-MNOP-", code);

        // Parsing is case-insensitive: the lower-cased code still gives the upper-case key.
        Assert.True(TeamInviteCodeHelper.TryParseInviteCode(code.ToLowerInvariant(), out var key, out var user, out var name));
        Assert.Equal("ABCD-EFGH-IJKL-MNOP", key);
        Assert.Equal("12345678", user);
        Assert.Equal("Anna Berg", name);

        // A blank licence key gives no code at all, and text without the invite prefix fails to
        // parse.
        Assert.Equal(string.Empty, TeamInviteCodeHelper.CreateInviteCode(" ", "1", "x"));
        Assert.False(TeamInviteCodeHelper.TryParseInviteCode("XYZ-ABCD", out _, out _, out _));
    }

    [Fact]
    public void ChatCrypto_EncryptsForTheTeamKeyOnly_AndRefusesWhenLocked()
    {
        ChatCrypto.Initialize("team-password");
        string sealedText = ChatCrypto.Encrypt("Termin um 10 Uhr");
        Assert.True(ChatCrypto.IsEncrypted(sealedText));
        Assert.DoesNotContain("Termin", sealedText);
        // Encrypting text that is already encrypted returns it unchanged, so a message is never
        // sealed twice.
        Assert.Equal(sealedText, ChatCrypto.Encrypt(sealedText));
        Assert.Equal("Termin um 10 Uhr", ChatCrypto.Decrypt(sealedText));

        ChatCrypto.Initialize("other-password");
        // A different team password gives text other than the original from Decrypt, and no
        // exception.
        Assert.NotEqual("Termin um 10 Uhr", ChatCrypto.Decrypt(sealedText));

        ChatCrypto.Lock();
        Assert.Throws<InvalidOperationException>(() => ChatCrypto.Encrypt("x"));
        // With a null password, Encrypt passes plain text through instead of throwing as it does
        // when locked.
        ChatCrypto.Initialize(null);
        Assert.Equal("klar", ChatCrypto.Encrypt("klar"));
    }

    // A user whose chat stayed locked changes the own password: the stored wrap is opened with the
    // old password and sealed for the new one, so the next sign-in still unlocks the chat.
    [Fact]
    public void ChatKey_OwnPasswordChangedWhileLocked_OpensWithNewPassword()
    {
        ChatCrypto.Lock();
        byte[] key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // Opens the wrap made with "alt" using "alt" and seals the same 32-byte key for "neu", all
        // without ChatCrypto being unlocked.
        string rewrapped = ChatKeyService.WrapForPassword("neu", ChatKeyService.Wrap(key, "alt"), "alt");
        Assert.Equal(key, ChatKeyService.Unwrap(rewrapped, "neu"));
    }

    [Fact]
    public void PayPalLink_MailGetsCheckout_HandleGetsPayPalMe()
    {
        // An e-mail address gives a checkout link with the "@" percent-encoded, the invoice number
        // as reference and the amount with two decimals.
        string mail = PayPalUrlHelper.BuildPaymentUrl("praxis@example.de", 12.5m, "R-2024-7", "Praxis Sonne");
        Assert.StartsWith("https://www.paypal.com/cgi-bin/webscr?cmd=_xclick&business=praxis%40example.de", mail);
        Assert.Contains("&invoice=R-2024-7", mail);
        Assert.EndsWith("&amount=12.50", mail);

        // An existing paypal.me link is rewritten to the paypalme form: its old amount and query
        // are dropped and the new amount is added with "EUR".
        Assert.Equal("https://www.paypal.com/paypalme/PraxisSonne/12.50EUR",
            PayPalUrlHelper.BuildPaymentUrl("https://www.paypal.me/PraxisSonne/5?locale=de", 12.5m));
        // A "@" handle with a zero amount gives only the profile link, and a blank receiver gives
        // an empty string.
        Assert.Equal("https://www.paypal.com/paypalme/PraxisSonne", PayPalUrlHelper.BuildPaymentUrl("@PraxisSonne", 0m));
        Assert.Equal(string.Empty, PayPalUrlHelper.BuildPaymentUrl("  ", 10m));
    }

    // The catalogues are read as the search does, with plain SQLite: the EF model would need the
    // WPF assemblies, which the Linux test host lacks.
    [Fact]
    public void Catalogues_AreBuiltFromTheShippedScripts_AndFindTravelCodesAndDiagnoses()
    {
        List<string> Query(string dbPath, string sql)
        {
            // The read-only mode and Pooling=False leave no write access and no pooled handle on
            // the catalogue files.
            using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();
            var rows = new List<string>();
            while (reader.Read()) rows.Add(reader.GetString(0));
            return rows;
        }

        // Travel fees are found by code 9, its sub-codes 9.x, or "Wegegeld" in the service text.
        var travel = Query(GebuehDbContext.GetValidDatabasePath(),
            "SELECT Ziffer FROM GebuehCodes WHERE Ziffer = '9' OR Ziffer LIKE '9.%' OR Leistung LIKE '%Wegegeld%'");
        Assert.Contains("9", travel);
        Assert.Contains("9.1", travel);

        // SearchNorm holds the code in lower case without its dot, so "f411" matches F41.1.
        var anxiety = Query(IcdDbContext.GetValidDatabasePath(),
            "SELECT Code FROM Icd10Codes WHERE INSTR(SearchNorm, 'f411') > 0 AND INSTR(SearchNorm, 'angst') > 0");
        Assert.Equal(new[] { "F41.1" }, anxiety);
    }
}
