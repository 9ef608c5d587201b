using System.Windows.Controls;

namespace PraxismanagerV2.Views.Controls.Settings
{
    /// <summary>
    /// Einstellungs-Tab mit den Karten für Plan- und Rezepterstellung.
    /// Der Code-behind setzt keine eigene Logik.
    /// </summary>
    public partial class PatientErstellenTab : UserControl
    {
        /// <summary>
        /// Only loads the XAML; both cards are declared there.
        /// </summary>
        public PatientErstellenTab()
        {
            InitializeComponent();
        }
    }
}
