namespace PraxismanagerV2.Services;

/// <summary>
/// Merkt, ob das nächste Beenden ohne Rückfrage erfolgen soll (z. B. wenn der Updater die App
/// beim Start für ein Update beendet).
/// </summary>
public static class CloseButler
{
    public static bool SkipExitPrompt { get; private set; }

    public static void SkipNextExitPrompt() => SkipExitPrompt = true;
}
