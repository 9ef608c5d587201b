/*
 * Builds and shows a modal WPF-UI dialog, entirely in code, that asks how to handle a form whose
 * name or birth date differs from the patient record it was pre-assigned to. Both records' names
 * and birth dates are formatted, shown in a warning box, and followed by three choice buttons and
 * a cancel button. Each click handler writes its choice into a local variable captured by closure
 * and closes the window, and that variable is returned once the blocking ShowDialog call comes
 * back. The isIncomingMinor flag changes only the heading, a tag in the details and the first
 * button's label.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Appearance;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AnamneseInboxViewModel : ObservableObject
    {
        /// <summary>
        /// Zeigt im FluentWindow-Stil ein modales Dialogfenster zur Entscheidung, wie mit abweichenden
        /// Stammdaten bei einer vorab zugewiesenen Akte verfahren werden soll.
        /// </summary>
        private static MasterDataMismatchDecision ShowPreassignedMasterDataMismatchDialog(
            PatientEntity preassignedPatient,
            string incomingVorname,
            string incomingNachname,
            DateTime? incomingDob,
            bool isIncomingMinor)
        {
            // Default result, kept if the window is closed by any means other than a choice
            // button, for example the title bar close button.
            var decision = MasterDataMismatchDecision.Cancel;

            // Trim drops the separator when a name part is empty: Vorname "" and Nachname "Meier"
            // give " Meier", which becomes "Meier".
            string preName = (preassignedPatient.Vorname + " " + preassignedPatient.Nachname).Trim();
            // A missing birth date shows as placeholder text, so the label reads "(*ohne
            // Geburtsdatum)" instead of an empty date.
            string preDob = preassignedPatient.Geburtstag?.ToString("dd.MM.yyyy") ?? "ohne Geburtsdatum";
            string incName = (incomingVorname + " " + incomingNachname).Trim();
            string incDob = incomingDob?.ToString("dd.MM.yyyy") ?? "ohne Geburtsdatum";

            // SizeToContent.Height with a fixed width lets the wrapped texts and long button
            // labels decide the height.
            var dlg = new Wpf.Ui.Controls.FluentWindow
            {
                Title = "Abweichende Stammdaten prüfen",
                Width = 620,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ExtendsContentIntoTitleBar = true,
                WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType.Mica
            };
            // The main window becomes owner only when it exists and is visible, so the dialog can
            // still open without an owner.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow.IsVisible)
                dlg.Owner = Application.Current.MainWindow;
            // App-Ressourcen (Theme-Brush-Keys) zur Laufzeit explizit referenzieren, damit das
            // FluentWindow auch im hellen Light-Theme korrekt gefüllt und beschriftet wird.
            dlg.SetResourceReference(Control.BackgroundProperty, "ApplicationBackgroundBrush");
            dlg.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");

            // Row 0 holds the custom title bar, needed because ExtendsContentIntoTitleBar draws
            // content into the title area. Row 1 holds the content stack.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            root.Children.Add(new Wpf.Ui.Controls.TitleBar
            {
                Title = dlg.Title,
                ShowMinimize = false,
                ShowMaximize = false
            });

            var stack = new StackPanel { Margin = new Thickness(24, 10, 24, 22) };
            Grid.SetRow(stack, 1);

            // Fill and border use the same RGB value with different alpha, so the fill is much
            // more transparent than the outline.
            var warnBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x24, 0xD9, 0x77, 0x06)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x8C, 0xD9, 0x77, 0x06)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var warnPanel = new StackPanel();
            warnPanel.Children.Add(new TextBlock
            {
                Text = isIncomingMinor
                    ? "⚠\uFE0F Abweichende Stammdaten erkannt (Kinderbogen / abweichende Person)"
                    : "⚠\uFE0F Abweichende Stammdaten bei vorab zugewiesener Akte erkannt",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });
            // The pre-assigned and incoming records are listed one above the other for comparison.
            // The child tag is appended only to the incoming line.
            var detailLabel = new TextBlock
            {
                Text =
                    "• Zugeordnete Akte (pid):  " + preName + "  (*" + preDob + ")\n" +
                    "• Angaben im Formular:    " + incName + "  (*" + incDob + ")" +
                    (isIncomingMinor ? "  [Kind / < 18 J.]" : "") +
                    "\n\nDamit die bestehende Akte (z. B. eines Elternteils) nicht versehentlich überschrieben wird, wähle bitte das gewünschte Vorgehen:",
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap
            };
            // The detail text gets a dynamic theme brush, so it follows the current theme while
            // the heading above keeps its fixed color.
            detailLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            warnPanel.Children.Add(detailLabel);
            warnBorder.Child = warnPanel;
            stack.Children.Add(warnBorder);

            // Only this button uses the Primary appearance, so creating or matching a separate
            // record is shown as the default path.
            var btnNew = new Wpf.Ui.Controls.Button
            {
                Content = isIncomingMinor
                    ? "👶 Eigene Kinder-/Patientenakte für „" + incName + "“ verwenden / neu anlegen (empfohlen)"
                    : "➕ Eigene Patientenakte für „" + incName + "“ verwenden / neu anlegen",
                Appearance = Wpf.Ui.Controls.ControlAppearance.Primary,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(0, 0, 0, 8)
            };
            // The decision is stored before the window closes, so it is already set when
            // ShowDialog returns. The method ignores the value ShowDialog returns.
            btnNew.Click += (_, _) => { decision = MasterDataMismatchDecision.CreateNewOrMatchExactRecord; dlg.DialogResult = true; dlg.Close(); };
            stack.Children.Add(btnNew);

            var btnKeep = new Wpf.Ui.Controls.Button
            {
                Content = "🛡\uFE0F In Akte „" + preName + "“ ablegen (Name & Geburtsdatum NICHT überschreiben)",
                Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(0, 0, 0, 8)
            };
            // Files the form under the pre-assigned record while leaving its name and birth date
            // unchanged.
            btnKeep.Click += (_, _) => { decision = MasterDataMismatchDecision.KeepExistingMasterData; dlg.DialogResult = true; dlg.Close(); };
            stack.Children.Add(btnKeep);

            var btnReview = new Wpf.Ui.Controls.Button
            {
                Content = "🔍 Stammdaten von „" + preName + "“ im Vergleichsfenster prüfen / aktualisieren",
                Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(0, 0, 0, 12)
            };
            // Selects the comparison path, which may end with the pre-assigned master data being
            // overwritten.
            btnReview.Click += (_, _) => { decision = MasterDataMismatchDecision.ReviewAndAllowOverwrite; dlg.DialogResult = true; dlg.Close(); };
            stack.Children.Add(btnReview);

            var btnCancel = new Wpf.Ui.Controls.Button
            {
                Content = "Abbrechen",
                Appearance = Wpf.Ui.Controls.ControlAppearance.Transparent,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Padding = new Thickness(14, 6, 14, 6)
            };
            // Cancel does not set DialogResult. It resets the decision to Cancel, which also
            // clears any earlier value.
            btnCancel.Click += (_, _) => { decision = MasterDataMismatchDecision.Cancel; dlg.Close(); };
            stack.Children.Add(btnCancel);

            root.Children.Add(stack);
            dlg.Content = root;

            // Blocks until the window closes. All choices arrive only through the captured
            // decision variable.
            dlg.ShowDialog();
            return decision;
        }
    }
}
