/*
 * Holds a titled message about a fee-schedule check for display only, and maps its severity onto
 * Wpf.Ui appearance and icon values that a view can bind to directly. Error maps to Danger with an
 * error circle, Warning maps to Caution with a warning symbol, and anything else, including the
 * default Info, maps to Info.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Core.Models
{
    /// <summary>
    /// UI-only Modell fuer Gebuehrenordnungs-Warnungen (nicht persistiert).
    /// </summary>
    public class GebuehWarning
    {
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public WarningSeverity Severity { get; set; } = WarningSeverity.Info;

        public ControlAppearance Appearance => Severity switch
        {
            WarningSeverity.Error => ControlAppearance.Danger,
            WarningSeverity.Warning => ControlAppearance.Caution,
            _ => ControlAppearance.Info
        };

        public SymbolRegular Icon => Severity switch
        {
            WarningSeverity.Error => SymbolRegular.ErrorCircle24,
            WarningSeverity.Warning => SymbolRegular.Warning24,
            _ => SymbolRegular.Info24
        };
    }
}
