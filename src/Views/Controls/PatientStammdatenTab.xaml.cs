/*
 * Code-behind for the patient master-data tab. It scales the whole form to the control's size,
 * selects a text box's content when it gets focus, and copies the selected patient's contact block
 * to the clipboard. It forwards postal-code edits and insurance-type choices to the
 * PatientsViewModel only while the user's keyboard focus is inside that field. Each handler reads
 * the view model from DataContext and does nothing when it is not a PatientsViewModel.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Controls
{
    public partial class PatientStammdatenTab : UserControl
    {
        public PatientStammdatenTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The scale is the smaller of width/820 and height/580, clamped to 0.6–1.0. For example,
        /// 656×580 gives min(0.8, 1.0) = 0.8, while 1200×900 stays at 1.0. The form is never
        /// enlarged beyond its designed size.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (StammdatenScaleTransform == null) return;

            double w = ActualWidth;
            double h = ActualHeight;
            // Sizes of 100 or less are ignored, so a control that has not been measured yet
            // (ActualWidth 0) keeps its current scale instead of dropping to 0.6.
            if (w <= 100 || h <= 100) return;

            double scaleX = w / 820.0;
            double scaleY = h / 580.0;
            
            double scale = Math.Clamp(Math.Min(scaleX, scaleY), 0.6, 1.0);
            
            // Changes under 0.005 are skipped to avoid resetting the transform on every tiny
            // resize. Only ScaleX is compared because both axes are always set to the same value.
            if (Math.Abs(StammdatenScaleTransform.ScaleX - scale) > 0.005)
            {
                StammdatenScaleTransform.ScaleX = scale;
                StammdatenScaleTransform.ScaleY = scale;
            }
        }

        private void TxtPlz_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DataContext is PatientsViewModel vm && sender is Wpf.Ui.Controls.TextBox tb)
            {
                // Text also changes when binding loads another patient. Requiring keyboard focus
                // means only the user's own typing reaches HandlePlzChanged.
                if (tb.IsKeyboardFocusWithin)
                {
                    vm.HandlePlzChanged(tb.Text);
                }
            }
        }

        private void CmbVersicherungsart_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the user's choice goes through the tariff rule; a selection that follows the
            // patient shown does not. The box then shows what the rule set.
            if (DataContext is PatientsViewModel vm && sender is ComboBox cb && cb.IsKeyboardFocusWithin
                && e.AddedItems.Count > 0 && e.AddedItems[0] is string status)
            {
                vm.UpdateAbrechnungstarifCommand.Execute(status);
            }
        }

        /// <summary>
        /// The handler tries the event's OriginalSource as a standard TextBox first, then falls
        /// back to the sender as a Wpf.Ui TextBox.
        /// </summary>
        private void TextBox_GotFocus_SelectAll(object sender, RoutedEventArgs e)
        {
            var source = e.OriginalSource;
            if (source is System.Windows.Controls.TextBox tb)
            {
                // SelectAll is posted at Input priority so it runs after the click that gave focus
                // has placed the caret. Called directly, that click would undo the selection.
                Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()), System.Windows.Threading.DispatcherPriority.Input);
            }
            else if (sender is Wpf.Ui.Controls.TextBox uiTb)
            {
                Dispatcher.BeginInvoke(new Action(() => uiTb.SelectAll()), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        // Kopiert die Kontaktdaten des Patienten in die Zwischenablage
        private async void BtnCopyData_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is PatientsViewModel vm && vm.SelectedPatient != null)
            {
                var p = vm.SelectedPatient;
                var sb = new StringBuilder();
                if (!string.IsNullOrWhiteSpace(p.Firma)) sb.AppendLine(p.Firma);
                
                // Joining with a space and trimming drops the separator when one part is empty, so
                // an empty first name with Nachname "Meier" yields just "Meier". The same applies
                // to the address and city lines below.
                string fullName = (p.Vorname + " " + p.Nachname).Trim();
                if (!string.IsNullOrWhiteSpace(fullName)) sb.AppendLine(fullName);
                if (p.Geburtstag != null) sb.AppendLine($"* {p.Geburtstag.Value:dd.MM.yyyy}");
                
                string addr = (p.Strasse + " " + p.Hausnummer).Trim();
                if (!string.IsNullOrWhiteSpace(addr)) sb.AppendLine(addr);
                
                string cityLine = (p.PLZ + " " + p.Ort).Trim();
                if (!string.IsNullOrWhiteSpace(cityLine)) sb.AppendLine(cityLine);
                
                // TrimEnd removes the trailing newline left by the last AppendLine.
                string textToCopy = sb.ToString().TrimEnd();
                if (!string.IsNullOrWhiteSpace(textToCopy))
                {
                    // If the clipboard cannot be written, the method returns without showing the
                    // confirmation icon.
                    try { Clipboard.SetText(textToCopy); } catch { return; }
                    
                    if (sender is Wpf.Ui.Controls.Button btn)
                    {
                        // The button shows a green checkmark for 1.5 seconds, then gets its
                        // previous icon back. The await keeps the UI responsive meanwhile.
                        var oldIcon = btn.Icon;
                        btn.Icon = new SymbolIcon(SymbolRegular.CheckmarkCircle24, 14) { Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50)) };
                        await System.Threading.Tasks.Task.Delay(1500);
                        btn.Icon = oldIcon;
                    }
                }
            }
        }
    }
}
