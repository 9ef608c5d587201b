namespace PraxismanagerV2.Core;

/// <summary>
/// Texte der Oberfläche nach Schlüssel (AppSession.CurrentText). Ein unbekannter Schlüssel
/// liefert den Schlüssel selbst.
/// </summary>
public class TextCatalog
{
    private readonly Dictionary<string, string> _texts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Error_Title"] = "Fehler",
    };

    public string Localize(string key) => _texts.TryGetValue(key, out var text) ? text : key;
}
