/*
 * Code-behind that only loads this tab's XAML content.
 */
using System.Windows.Controls;

namespace PraxismanagerV2.Views.Controls;

public partial class PatientDokuTab : UserControl
{
    public PatientDokuTab()
    {
        InitializeComponent();
    }
}
