/*
 * Lets the user choose whether a web anamnese creates a new patient or is assigned to an existing
 * one, and exposes the choice through CreateNew and SelectedPatient after DialogResult true. The
 * constructor fills the patient combo box and a read-only preview of the submitted personal data.
 * While the user types in the editable combo box, its default collection view is filtered by first
 * and last name, and the typed text and caret are put back after WPF's own auto-completion. On OK,
 * choosing an existing patient must resolve to a patient, either the selected item or an exact
 * name match on the typed text.
 */
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using Wpf.Ui.Controls;
using System.Windows.Controls;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Views.Windows;

public partial class AnamneseAssignWindow : FluentWindow
{
    /// <summary>
    /// Set only when the existing-patient option is confirmed; it stays null when a new patient is
    /// chosen.
    /// </summary>
    public PatientEntity? SelectedPatient { get; private set; }
    public bool CreateNew { get; private set; } = true;

    public AnamneseAssignWindow(WebAnamneseDto anamnese, IEnumerable<PatientEntity> patients)
    {
        InitializeComponent();
        if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
            this.Owner = Application.Current.MainWindow;

        cmbExisting.ItemsSource = patients;
        
        // Populate preview fields
        string nameFallback = (anamnese.Name ?? "").Trim();
        txtNewPatientInfo.Text = $"Name: {nameFallback}\n" +
                                 $"Geburtsdatum: {anamnese.Dob}\n" +
                                 $"Adresse: {anamnese.FullAddressDisplay}\n" +
                                 $"Telefon: {anamnese.Phone}\n" +
                                 $"E-Mail: {anamnese.Email}";
    }

    private void Rb_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can be raised while InitializeComponent is still building the window, before the
        // combo box field is assigned.
        if (cmbExisting != null)
        {
            cmbExisting.IsEnabled = rbExisting.IsChecked == true;
            
            // Focus the editable text box when "Bestehenden Patienten" is selected
            if (cmbExisting.IsEnabled)
            {
                // Focus goes to the template's editable text box so a name can be typed right
                // away; if the template has no such part, nothing is focused.
                if (cmbExisting.Template?.FindName("PART_EditableTextBox", cmbExisting) is System.Windows.Controls.TextBox tb)
                {
                    tb.Focus();
                }
            }
        }
    }

    private void CmbExisting_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.ComboBox comboBox) return;
        // Only reacts while the combo box has keyboard focus, so text changes made without focus
        // leave the filter untouched.
        if (!comboBox.IsKeyboardFocusWithin) return;

        if (comboBox.Template?.FindName("PART_EditableTextBox", comboBox) is not System.Windows.Controls.TextBox textBox) return;

        string currentText = textBox.Text;
        int caretIndex = textBox.CaretIndex;

        // The default view is shared by every control bound to the same patients collection, and
        // the filter stays until replaced. It keeps any "Vorname Nachname" containing the typed
        // text in any case: "mül" keeps "Anna Müller", blank text keeps everyone, and items that
        // are not patients always pass.
        var collectionView = System.Windows.Data.CollectionViewSource.GetDefaultView(comboBox.ItemsSource);
        collectionView.Filter = (object o) =>
        {
            if (string.IsNullOrWhiteSpace(currentText)) return true;
            var p = o as PraxismanagerV2.Core.Models.PatientEntity;
            if (p == null) return true;
            
            string full = p.Vorname + " " + p.Nachname;
            return full.Contains(currentText, StringComparison.OrdinalIgnoreCase);
        };

        // Auto-open dropdown while typing
        if (!comboBox.IsDropDownOpen && !string.IsNullOrWhiteSpace(currentText))
        {
            comboBox.IsDropDownOpen = true;
        }

        // Restore text in case WPF auto-completed/changed it to a selected item
        if (textBox.Text != currentText)
        {
            textBox.Text = currentText;
        }
        
        // Explicitly ensure no auto-completion selection highlight applies
        textBox.SelectionLength = 0;
        // Clearing the selection and restoring the caret keeps typing continuous: after typing
        // "An", the caret stays at index 2 instead of a suggested remainder being highlighted.
        textBox.CaretIndex = caretIndex;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnOK_Click(object sender, RoutedEventArgs e)
    {
        if (rbExisting.IsChecked == true)
        {
            SelectedPatient = cmbExisting.SelectedItem as PatientEntity;
            
            // If nothing selected from dropdown, check the editable text field
            if (SelectedPatient == null && !string.IsNullOrWhiteSpace(cmbExisting.Text))
            {
                var patients = cmbExisting.ItemsSource as IEnumerable<PatientEntity>;
                if (patients != null)
                {
                    // Typed text must equal DisplayName or "Vorname Nachname" exactly, ignoring
                    // case; a partial name finds nothing, and the warning below is shown.
                    SelectedPatient = patients.FirstOrDefault(p => 
                        p.DisplayName.Equals(cmbExisting.Text, StringComparison.OrdinalIgnoreCase) ||
                        (p.Vorname + " " + p.Nachname).Equals(cmbExisting.Text, StringComparison.OrdinalIgnoreCase));
                }
            }

            if (SelectedPatient == null)
            {
                AppDialog.Show("Bitte wähle einen Patienten aus der Liste aus.", "Fehlende Auswahl", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        // With the new-patient option, CreateNew is true and SelectedPatient stays null.
        CreateNew = rbNew.IsChecked == true;
        DialogResult = true;
        Close();
    }
}
