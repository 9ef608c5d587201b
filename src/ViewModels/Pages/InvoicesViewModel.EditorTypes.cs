namespace PraxismanagerV2.ViewModels.Pages
{
    // Types that the invoice editor state in InvoicesViewModel.EditorState.cs names; it holds them only.
    public enum InvoiceType
    {
        Rechnung
    }

    public class WartenItem
    {
    }

    public class DocumentTemplate
    {
    }

    public class PdfElement
    {
    }

    public class LeistungsVorlagenViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
    }

    public partial class InvoicesViewModel
    {
        public bool IsDentalZahnarzt { get; set; }
    }
}
