/*
 * Lets the user decide, field by field, between stored patient data and the answers from the
 * questionnaire. Each AnamneseConflictItem holds both values, two mutually exclusive choice flags
 * that raise change notifications for binding, and a callback. The window binds to its own
 * Conflicts collection, and Apply invokes the callback with the questionnaire value for each item
 * marked KeepAnamnese.
 */
using PraxismanagerV2.Core.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public class AnamneseConflictItem : INotifyPropertyChanged
    {
        public string FieldName { get; set; } = string.Empty;
        public string PatientValue { get; set; } = string.Empty;
        public string AnamneseValue { get; set; } = string.Empty;

        private bool _keepPatient = true;
        /// <summary>
        /// Setting this to true clears KeepAnamnese, and the reverse holds for KeepAnamnese;
        /// setting either to false changes nothing else, so both flags can be false, which Apply
        /// treats like keeping the patient value.
        /// </summary>
        public bool KeepPatient
        {
            get => _keepPatient;
            set
            {
                _keepPatient = value;
                if (value) KeepAnamnese = false;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KeepPatient)));
            }
        }

        private bool _keepAnamnese = false;
        public bool KeepAnamnese
        {
            get => _keepAnamnese;
            set
            {
                _keepAnamnese = value;
                if (value) KeepPatient = false;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KeepAnamnese)));
            }
        }

        /// <summary>
        /// Receives the questionnaire value when the user chooses it; the default does nothing.
        /// </summary>
        public System.Action<string> ApplyAction { get; set; } = _ => { };

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public partial class AnamneseUpdatePatientWindow : FluentWindow
    {
        public ObservableCollection<AnamneseConflictItem> Conflicts { get; } = new();
        private PatientEntity _patient;

        public AnamneseUpdatePatientWindow(PatientEntity patient, List<AnamneseConflictItem> conflicts)
        {
            _patient = patient;
            // Items are copied in before InitializeComponent, and DataContext is set last.
            foreach (var i in conflicts)
            {
                Conflicts.Add(i);
            }

            InitializeComponent();

            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
            {
                Owner = Application.Current.MainWindow;
            }

            DataContext = this;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Items left on KeepPatient, or with both flags off, are not applied; the dialog result is
        /// true even when nothing changed.
        /// </summary>
        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in Conflicts)
            {
                if (item.KeepAnamnese)
                {
                    item.ApplyAction(item.AnamneseValue);
                }
            }
            DialogResult = true;
            Close();
        }
    }
}
