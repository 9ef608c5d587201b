using SQLite;

namespace PraxismanagerV2.Core.Models
{
    /// <summary>
    /// Bepasstes Liefermodell: Prepaid (Einmalkarte) oder PostpaidSeries
    /// (Rechnung + Gutschein während der Reihe, Abrechnung am Ende).
    /// </summary>
    public enum PassCardBillingMode
    {
        /// <summary>
        /// Values are explicit; keep them stable if modes are stored.
        /// </summary>
        Prepaid = 0,
        PostpaidSeries = 1,
    }
}
