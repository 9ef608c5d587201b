/*
 * Observable editable texts shown on the questionnaire: intro title, intro description and privacy
 * notice, each starting with a German default text that a binding can replace.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.Core.Models;

public partial class FormTextsModel : ObservableObject
{
    [ObservableProperty]
    private string _introTitle = "Gesundheitsfragebogen";

    [ObservableProperty]
    private string _introDescription = "Bitte nehmen Sie sich Zeit für die folgenden Fragen.";

    [ObservableProperty]
    private string _privacyDisclaimer = "Ihre Gesundheitsdaten sind besonders schützenswert. Dieses Formular nutzt Server in Deutschland zur temporären, verschlüsselten Speicherung. Nach dem gesicherten Abruf durch die Praxis werden Ihre Daten sofort und unwiderruflich vom Server gelöscht.";
}
