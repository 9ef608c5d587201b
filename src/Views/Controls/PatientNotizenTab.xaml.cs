using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.Views.Controls
{
    public partial class PatientNotizenTab : UserControl
    {
        public PatientNotizenTab()
        {
            InitializeComponent();
        }

        private void TextBox_GotFocus_CursorToEnd(object sender, RoutedEventArgs e)
        {
            // 🔥 Setzt den Cursor ans Ende des Textes, sobald man in das Feld klickt!
            if (sender is TextBox tb)
            {
                // Puts the caret after the last character. An empty text gives position 0.
                tb.SelectionStart = tb.Text.Length;
            }
        }

        private void TxtNote_LostFocus(object sender, RoutedEventArgs e)
        {
            // 🛡️ 1. SCHUTZ GEGEN DEN EINTIPP-BUG: 
            // Wir prüfen, ob das neue Klick-Ziel noch innerhalb des Eingabefensters (z.B. auf Checkbox) liegt.
            // Wenn der Nutzer von Text in ein anderes Feld (Checkbox) oder auf "Löschen" klickt, 
            // ignorieren wir den LostFocus Event-Moment für den persistenten Datenbank-Save!
            var focusedElement = System.Windows.Input.Keyboard.FocusedElement as DependencyObject;
            // During LostFocus, Keyboard.FocusedElement already points at the new focus target. If
            // that target is inside NoteComposerPanel, such as a checkbox or the delete button,
            // the save is skipped and the note stays in edit mode.
            if (focusedElement != null && IsInsideComposer(focusedElement))
            {
                return;
            }

            // 2. Nur wenn der Fokus wirklich KOMPLETT außerhalb geht, wird die Notiz gespeichert
            if (base.DataContext is PatientsViewModel vm && !string.IsNullOrWhiteSpace(vm.EditingNoteId))
            {
                // Saves only while a note is being edited. A blank EditingNoteId means there is
                // nothing to persist.
                vm.SaveNoteCommand.Execute(null);
            }
        }

        // 🛡️ Hilfsmethode: Prüft, ob der aktuelle Klick-Pfad zum Bearbeitungs-Bereich gehört
        private bool IsInsideComposer(DependencyObject? dep)
        {
            while (dep != null)
            {
                if (dep == NoteComposerPanel) return true;
                // Content elements such as Run are not Visuals, and VisualTreeHelper.GetParent
                // throws for them, so those steps climb the logical tree. The walk ends with false
                // once a parent is null.
                dep = dep is System.Windows.Media.Visual || dep is System.Windows.Media.Media3D.Visual3D 
                      ? System.Windows.Media.VisualTreeHelper.GetParent(dep) 
                      : System.Windows.LogicalTreeHelper.GetParent(dep);
            }
            return false;
        }

        // Kopiert den Inhalt der Notiz in die Zwischenablage
        private void MenuCopyNote_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                // Der Kontextmenü-Trigger besitzt seine eigene Notizbanner-DataContext-Binding
                if (mi.DataContext is PatientNoteDisplayItem noteItem && !string.IsNullOrWhiteSpace(noteItem.CleanCopyText))
                {
                    try
                    {
                        // Clipboard.SetText can throw while another process holds the clipboard.
                        // The failure is swallowed, so the copy silently does nothing. The display
                        // item's CleanCopyText takes precedence, and the raw Inhalt is used only
                        // when the DataContext is the entity itself.
                        Clipboard.SetText(noteItem.CleanCopyText);
                    }
                    catch { /* Ignorieren falls die Zwischenablage blockiert wird */ }
                }
                // Fallback auf das aktive Bindungsobjekt
                else if (mi.DataContext is PatientNoteEntity note && !string.IsNullOrWhiteSpace(note.Inhalt))
                {
                    try
                    {
                        Clipboard.SetText(note.Inhalt);
                    }
                    catch { /* ignorieren */ }
                }
            }
        }
    }
}
