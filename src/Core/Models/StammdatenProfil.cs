/*
 * Observable profile of practice master data: invoice prefix, tax number, VAT exemption text,
 * DATEV accounts, address, bank details and logo placement. The toolkit's source generator turns
 * each [ObservableProperty] field into a public property that raises change notifications. The
 * only hand-written logic is the exemption-changed hook, which keeps the DATEV revenue account in
 * line with the chosen exemption text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.Core.Models
{
    public partial class StammdatenProfil : ObservableObject
    {
        /// <summary>
        /// Each new instance gets a 32-character hex id without dashes ("N" format), and the public
        /// setter lets a stored id replace it.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
        
        [ObservableProperty]
        private string _profilName = "Neues Profil";
        
        [ObservableProperty]
        private string _invoicePrefix = string.Empty;

        [ObservableProperty]
        private string _steuernummer = string.Empty;

        [ObservableProperty]
        private string _umsatzsteuerBefreiung = "Keine Befreiung";

        [ObservableProperty]
        private string _katalogSichtbarkeit = "Alle";

        /// <summary>
        /// This default is one of the three values the exemption hook treats as replaceable, so a
        /// fresh profile follows exemption changes.
        /// </summary>
        [ObservableProperty]
        private string _datevErlosKonto = "8195";

        [ObservableProperty]
        private string _datevKontoBank = "1200";

        [ObservableProperty]
        private string _datevKontoBar = "1000";

        [ObservableProperty]
        private bool _hasAbweichendeDaten = false;

        [ObservableProperty]
        private string _praxisName = string.Empty;

        [ObservableProperty]
        private string _praxisZusatz = string.Empty;

        [ObservableProperty]
        private string _strasse = string.Empty;

        [ObservableProperty]
        private string _plzOrt = string.Empty;

        [ObservableProperty]
        private string _telefon = string.Empty;

        [ObservableProperty]
        private string _email = string.Empty;

        [ObservableProperty]
        private string _webseite = string.Empty;

        [ObservableProperty]
        private string _logoPath = string.Empty;

        [ObservableProperty]
        private string _bank = string.Empty;

        [ObservableProperty]
        private string _iban = string.Empty;

        [ObservableProperty]
        private string _bic = string.Empty;

        [ObservableProperty]
        private string _payPalMeName = string.Empty;

        /// <summary>
        /// Header and prescription logo placement are stored separately, starting at unscaled size
        /// with no offset.
        /// </summary>
        [ObservableProperty]
        private double _logoScale = 1.0;

        [ObservableProperty]
        private double _logoScaleRezept = 1.0;

        [ObservableProperty]
        private double _logoOffsetX = 0.0;

        [ObservableProperty]
        private double _logoOffsetY = 0.0;

        [ObservableProperty]
        private double _logoOffsetRezeptX = 0.0;

        [ObservableProperty]
        private double _logoOffsetRezeptY = 0.0;

        [ObservableProperty]
        private bool _hideTextInHeader = false;

        // WICHTIG: Partial Method zur Steuerung der Steuer-Logik!
        partial void OnUmsatzsteuerBefreiungChanged(string value)
        {
            // Null becomes empty and whitespace is trimmed, so " 8195 " still matches; any other
            // account, e.g. "8400", counts as user-chosen and is left unchanged.
            string aktuellesKonto = (DatevErlosKonto ?? string.Empty).Trim();
            
            // HEILPRAXIS-MODUS: Wechsle auf 8100 (Steuerfrei 4 Nr. 14a)
            if (string.IsNullOrWhiteSpace(aktuellesKonto) || aktuellesKonto == "8195" || aktuellesKonto == "8100")
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    // "14" is tested before "19", so a text containing both maps to 8100; the
                    // default "Keine Befreiung" matches neither and changes nothing.
                    if (value.Contains("14") || value.Contains("Heilpraktiker", System.StringComparison.OrdinalIgnoreCase))
                    {
                        DatevErlosKonto = "8100";
                    }
                    else if (value.Contains("19") || value.Contains("Kleinunternehmer", System.StringComparison.OrdinalIgnoreCase))
                    {
                        DatevErlosKonto = "8195";
                    }
                }
            }
        }
    }
}
