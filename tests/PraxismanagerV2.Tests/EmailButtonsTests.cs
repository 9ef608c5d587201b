using PraxismanagerV2.Services;
using Xunit;

namespace PraxismanagerV2.Tests;

// E-mails: [[Label|https://…]] in a message becomes a button in the HTML part and label plus
// address in the plain-text part.
public class EmailButtonsTests
{
    private const string Body = "Bitte unterschreiben:\n[[Vertrag <A&B>|https://x.example/v?t=1&u=2]]\nDanke";

    [Fact]
    public void ButtonsInPlainAndHtmlParts()
    {
        Assert.True(EmailButtons.Has(Body));
        Assert.False(EmailButtons.Has("[[ohne Adresse|ftp://x]]"));
        Assert.Equal("Bitte unterschreiben:\nVertrag <A&B>:\nhttps://x.example/v?t=1&u=2\nDanke", EmailButtons.ToPlain(Body));

        var html = EmailButtons.ToHtml(Body, "#FFFFFF");
        Assert.Contains("href='https://x.example/v?t=1&amp;u=2'", html);
        Assert.Contains(">Vertrag &lt;A&amp;B&gt;</a>", html);
        // Light accent: dark text; the default green and unreadable colours: white text.
        Assert.Contains("background-color:#FFFFFF;color:#1f2937", html);
        Assert.Contains("background-color:#5A8F69;color:#ffffff", EmailButtons.ToHtml(Body));
        Assert.Contains("background-color:red;color:#ffffff", EmailButtons.ToHtml(Body, "red"));
    }
}
