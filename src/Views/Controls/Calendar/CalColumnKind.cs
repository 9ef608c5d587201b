using System.Windows.Controls;

namespace PraxismanagerV2.Views.Controls.Calendar
{
    /// <summary>
    /// Art einer Kalenderspalte.
    /// </summary>
    public enum CalColumnKind
    {
        /// <summary>Raum-Spalte.</summary>
        Room,
        /// <summary>Spalte "Kein Raum".</summary>
        NoRoom,
        /// <summary>
        /// User and NoOwner pair up like Room and NoRoom; Room stays the default as the first
        /// member.
        /// </summary>
        User,
        NoOwner
    }
}
