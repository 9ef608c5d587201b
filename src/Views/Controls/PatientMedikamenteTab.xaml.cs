using System.Windows.Controls;

namespace PraxismanagerV2.Views.Controls;

/// <summary>
/// The patient's medications and the library they are taken from. Only loads the XAML content.
/// </summary>
public partial class PatientMedikamenteTab : UserControl
{
    public PatientMedikamenteTab()
    {
        InitializeComponent();
    }
}
