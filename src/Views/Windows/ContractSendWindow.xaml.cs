/*
 * ContractSendItem wraps each DocumentTemplateItem for a checkbox list and raises PropertyChanged
 * when IsSelected changes, so bound checkboxes follow the value. ContractSendWindow builds one
 * wrapper per template and checks those equal to preselected. The caller can set the header, hint
 * and button text, and can show the anamnesis checkbox. On Send it gathers the checked templates
 * and the anamnesis choice into SelectedTemplates and IncludeAnamnese, and the dialog stays open
 * if nothing is chosen. Callers read these after a true DialogResult.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PraxismanagerV2.Core.Models;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows;

/// <summary>Display wrapper so PropertyChanged can drive the selection checkbox in a multi-select dialog.</summary>
public class ContractSendItem : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isSelected;

    public DocumentTemplateItem Template { get; set; } = null!;
    public string Title => Template.Title;
    public string KindText => Template.RequiresSignature ? "✍ Mit digitaler Unterschrift" : "📄 Zur Information (ohne Unterschrift, als PDF speicherbar)";

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            _isSelected = value;
            // Raised on every assignment, even when the value is unchanged.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Lets the operator pick one or more documents to send at once (optionally also the
/// anamnesis questionnaire) instead of sending them one at a time.
/// </summary>
public partial class ContractSendWindow : FluentWindow
{
    private readonly List<ContractSendItem> _items;

    public ContractSendWindow(string patientName, IEnumerable<DocumentTemplateItem> templates, DocumentTemplateItem preselected, string? hint = null, string buttonText = "Senden", string? header = null, bool offerAnamnese = false)
    {
        InitializeComponent();
        if (System.Windows.Application.Current?.MainWindow is Window owner && !ReferenceEquals(owner, this))
        {
            Owner = owner;
        }
        txtHeader.Text = header ?? $"Dokumente an {patientName} senden";
        if (hint is not null) txtHint.Text = hint;
        btnSend.Content = buttonText;
        if (offerAnamnese) chkAnamnese.Visibility = Visibility.Visible;
        // Wrappers are built once here; Send_Click later reads their IsSelected values, which the
        // bound checkboxes update.
        _items = templates.Select(t => new ContractSendItem { Template = t, IsSelected = t == preselected }).ToList();
        lstTemplates.ItemsSource = _items;
    }

    public List<DocumentTemplateItem> SelectedTemplates { get; private set; } = new();
    public bool IncludeAnamnese { get; private set; }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        SelectedTemplates = _items.Where(i => i.IsSelected).Select(i => i.Template).ToList();
        // The anamnesis box counts only when it was made visible, so the state of a hidden
        // checkbox is ignored.
        IncludeAnamnese = chkAnamnese.Visibility == Visibility.Visible && chkAnamnese.IsChecked == true;
        // Neither a document nor the anamnesis was chosen, so the user gets a message and the
        // dialog stays open.
        if (SelectedTemplates.Count == 0 && !IncludeAnamnese)
        {
            AppDialog.Show("Bitte wähle mindestens ein Dokument aus.", "Keine Auswahl", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        // Reached only with a non-empty choice, so a true result always carries something to send.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
