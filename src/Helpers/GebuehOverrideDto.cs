namespace PraxismanagerV2.Helpers
{
    /// <summary>
    /// Behandlungs-Aufpreis.
    /// Betrag = Wert (€); Faktor = Prozent-Aufschlag.
    /// </summary>
    public class GebuehOverrideDto
    {
        /// <summary>
        /// Zero means unset, so an explicit surcharge of 0 cannot be told apart from none.
        /// </summary>
        public double Betrag { get; set; }          // Euro, 0 = nicht gesetzt
        public double Faktor { get; set; }          // Prozent-Aufschlag, 0 = nicht gesetzt
        public string Ziffer { get; set; } = string.Empty; // optionale Kurzziffer
    }
}
