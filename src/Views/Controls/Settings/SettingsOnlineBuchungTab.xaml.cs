/*
 * Code-behind for the online booking settings tab. Its button handlers fill in or reset booking
 * texts on the SettingsViewModel's practice data, and its room checkboxes edit each
 * BookingService's list of suitable rooms. The video meeting checkboxes are blocked until
 * Microsoft or Zoom is connected and are kept mutually exclusive. Most of the code runs a small
 * rich-text editor per service: the RichTextBox is loaded from the service's DetailsHtml, and each
 * edit, toolbar click or paste is turned back into HTML by BookingServiceRichHtmlHelper and stored
 * on the service. Three attached properties hold per-editor state, and the editor's parts are
 * found through Tag strings that must match the XAML.
 */
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.Views.Controls.Settings;

using System.Windows.Controls;

/// <summary>
/// Interaktionslogik für SettingsOnlineBuchungTab.xaml
/// </summary>
public partial class SettingsOnlineBuchungTab : UserControl
{
    public SettingsOnlineBuchungTab()
    {
        InitializeComponent();
    }

    private void OpenLegalGuide_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // ShowDialog is modal, so this handler does not return until the guide window is closed.
        var guide = new PraxismanagerV2.Views.Windows.OnlineBookingLegalGuideWindow();
        guide.ShowDialog();
    }

    private void ResetReservationNotice_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Does nothing when the tab has no SettingsViewModel or the practice has no OnlineBooking
        // settings; no settings object is created here.
        if (DataContext is not SettingsViewModel vm || vm.Praxis?.OnlineBooking == null)
            return;

        // Overwrites whatever notice text is already there without asking.
        vm.Praxis.OnlineBooking.ReservationNoticeText =
            "Mit dem Absenden reservieren Sie kostenfrei ein Zeitfenster. Der eigentliche Behandlungs- bzw. " +
            "Dienstleistungsvertrag kommt erst vor Ort in der Praxis zustande.";
    }

    private void InsertDefaultWithdrawalPolicy_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm || vm.Praxis?.OnlineBooking == null)
            return;

        // Missing practice data is replaced by a bracketed placeholder, so the user can see in the
        // generated text what still has to be filled in.
        var praxisName = !string.IsNullOrWhiteSpace(vm.Praxis.PraxisName) ? vm.Praxis.PraxisName.Trim() : "[Praxisname]";

        // Collects street and postal code/city, trimmed, and drops empty parts. For example,
        // street "Hauptstr. 1" with an empty PlzOrt gives "Hauptstr. 1", and both filled give
        // "Hauptstr. 1, 12345 Ort". When both are empty, the address placeholder is used.
        var addrParts = new[]
        {
            vm.Praxis.Strasse?.Trim()?.Length > 0 ? vm.Praxis.Strasse.Trim() : null,
            vm.Praxis.PlzOrt?.Trim()?.Length > 0 ? vm.Praxis.PlzOrt.Trim() : null
        }.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        var address = addrParts.Count > 0 ? string.Join(", ", addrParts) : "[Straße, Hausnummer, PLZ Ort]";

        // The practice email comes first and the sender email is the fallback. Only when both are
        // blank does the placeholder appear.
        var email = !string.IsNullOrWhiteSpace(vm.Praxis.Email)
            ? vm.Praxis.Email.Trim()
            : (!string.IsNullOrWhiteSpace(vm.Praxis.SenderEmail) ? vm.Praxis.SenderEmail.Trim() : "[E-Mail-Adresse der Praxis]");

        // The phone part carries its own leading comma, so without a phone number the contact list
        // in the text reads "Name, Address, E-Mail: …" with no gap.
        var phonePart = !string.IsNullOrWhiteSpace(vm.Praxis.Telefon)
            ? $", Tel.: {vm.Praxis.Telefon.Trim()}"
            : "";

        // Typische Widerrufsbelehrung für Dienstleistungen (Muster), frei editierbar.
        vm.Praxis.OnlineBooking.WithdrawalPolicyText =
            "Widerrufsbelehrung\n\n" +
            "Widerrufsrecht\n" +
            "Sie haben das Recht, binnen vierzehn Tagen ohne Angabe von Gründen diesen Vertrag zu widerrufen. Die Widerrufsfrist beträgt vierzehn Tage ab dem Tag des Vertragsabschlusses.\n\n" +
            "Um Ihr Widerrufsrecht auszuüben, müssen Sie uns (" + praxisName + ", " + address + phonePart + ", E-Mail: " + email + ") mittels einer eindeutigen Erklärung (z. B. ein mit der Post versandter Brief oder eine E-Mail) über Ihren Entschluss, diesen Vertrag zu widerrufen, informieren. " +
            "Sie können Ihr Widerrufsrecht auch elektronisch über unsere Schaltfläche „Vertrag widerrufen“ im Online-Buchungsportal ausüben; in diesem Fall bestätigen wir Ihnen den Eingang Ihres Widerrufs unverzüglich per E-Mail auf einem dauerhaften Datenträger.\n\n" +
            "Zur Wahrung der Widerrufsfrist reicht es aus, dass Sie die Mitteilung über die Ausübung des Widerrufsrechts vor Ablauf der Widerrufsfrist absenden.\n\n" +
            "Folgen des Widerrufs\n" +
            "Wenn Sie diesen Vertrag widerrufen, haben wir Ihnen alle Zahlungen, die wir von Ihnen erhalten haben, unverzüglich und spätestens binnen vierzehn Tagen ab dem Tag zurückzuzahlen, an dem die Mitteilung über Ihren Widerruf dieses Vertrags bei uns eingegangen ist. Für diese Rückzahlung verwenden wir dasselbe Zahlungsmittel, das Sie bei der ursprünglichen Transaktion eingesetzt haben, es sei denn, mit Ihnen wurde ausdrücklich etwas anderes vereinbart; in keinem Fall werden Ihnen wegen dieser Rückzahlung Entgelte berechnet.\n\n" +
            "Haben Sie verlangt, dass die Dienstleistungen während der Widerrufsfrist beginnen sollen, so haben Sie uns einen angemessenen Betrag zu zahlen, der dem Anteil der bis zu dem Zeitpunkt, zu dem Sie uns von der Ausübung des Widerrufsrechts hinsichtlich dieses Vertrags unterrichten, bereits erbrachten Dienstleistungen im Vergleich zum Gesamtumfang der im Vertrag vorgesehenen Dienstleistungen entspricht.";
    }

    /// <summary>
    /// Wählt in der Einstellungs-TabControl einen Unter-Tab anhand seines Keys
    /// (z.B. "link", "times", "services" ergibt "OnlineLinkTab", "OnlineTimesTab", ...).
    /// </summary>
    public void SelectSubTab(string key)
    {
        // A null or empty key would fail on key[0], so it is ignored.
        if (string.IsNullOrEmpty(key))
            return;
        // Only the first letter is uppercased: "times" becomes "OnlineTimesTab". A one-letter key
        // such as "x" gives "OnlineXTab", because key[1..] is then empty.
        var name = "Online" + char.ToUpper(key[0]) + key[1..] + "Tab";
        // FindName searches this control's name scope. An unknown key or a name that is not a
        // TabItem leaves the selection unchanged.
        if (FindName(name) is TabItem tab)
            tab.IsSelected = true;
    }

    private void SuitableRoomCheck_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // In the room checkbox, DataContext is the room and Tag is the BookingService the checkbox
        // belongs to.
        if (sender is not CheckBox cb || cb.DataContext is not PraxismanagerV2.Core.Models.RoomItem room)
            return;
        // Rooms without an Id and inactive rooms are hidden. As a result, the click handler only
        // sees rooms that have an Id.
        if (string.IsNullOrEmpty(room.Id) || !room.IsActive)
        {
            cb.Visibility = System.Windows.Visibility.Collapsed; // Platzhalter bzw. inaktiver Raum
            return;
        }
        // Sets the initial check state from the service's list. A null list reads as unchecked.
        if (cb.Tag is PraxismanagerV2.Core.Models.BookingService service)
            cb.IsChecked = service.SuitableRoomIds?.Contains(room.Id) == true;
    }

    private void SuitableRoomCheck_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not CheckBox cb || cb.DataContext is not PraxismanagerV2.Core.Models.RoomItem room)
            return;
        if (cb.Tag is not PraxismanagerV2.Core.Models.BookingService service)
            return;
        // Creates the list on first use, so services loaded without room IDs can still be edited.
        service.SuitableRoomIds ??= new System.Collections.Generic.List<string>();
        if (cb.IsChecked == true)
        {
            // Guards against adding the same room twice when the checkbox is checked again.
            if (!service.SuitableRoomIds.Contains(room.Id))
                service.SuitableRoomIds.Add(room.Id);
        }
        else
            service.SuitableRoomIds.Remove(room.Id);
    }

    private void TeamsLinkCheck_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        // Skips Checked events raised before the checkbox is loaded, for example when the bound
        // value is first applied. Without this, the connection dialog could pop up when the tab
        // opens.
        if (sender is not CheckBox cb || !cb.IsLoaded) return;
        if (DataContext is SettingsViewModel vm)
        {
            // A missing Praxis counts as not connected.
            if (!(vm.Praxis?.MicrosoftConnected ?? false))
            {
                // Unchecks the box again before the dialog is shown, so the option cannot stay on
                // without a Microsoft connection.
                cb.IsChecked = false;
                AppDialog.Show(
                    "Verbinde dich erst mit Microsoft (Einstellungen > Ultra > Videokonferenz).",
                    "Teams-Link",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }
        }

        // Only a box that is actually checked turns off the other meeting provider.
        if (cb.IsChecked == true)
            UncheckOtherMeetingProvider(cb);
    }

    private void ZoomLinkCheck_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        // Works like the Teams handler but checks the Zoom connection. When the tab has no
        // SettingsViewModel, the connection check is skipped and only the mutual exclusion runs.
        if (sender is not CheckBox cb || !cb.IsLoaded) return;
        if (DataContext is SettingsViewModel vm)
        {
            if (!(vm.Praxis?.ZoomConnected ?? false))
            {
                cb.IsChecked = false;
                AppDialog.Show(
                    "Verbinde dich erst mit Zoom (Einstellungen > Ultra > Videokonferenz).",
                    "Zoom-Link",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }
        }
        UncheckOtherMeetingProvider(cb);
    }

    private static void UncheckOtherMeetingProvider(CheckBox current)
    {
        // Only checkboxes that sit directly in the same Panel and are tagged "meeting" are
        // unchecked, so those checkboxes form one exclusive group. If the parent is not a Panel,
        // nothing changes.
        if (current.Parent is not Panel parent) return;
        foreach (var sibling in parent.Children.OfType<CheckBox>())
        {
            if (ReferenceEquals(sibling, current)) continue;
            if (sibling.Tag as string != "meeting") continue;
            sibling.IsChecked = false;
        }
    }

    private void ServiceExpander_Expanded(object sender, System.Windows.RoutedEventArgs e)
    {
        // BringIntoView is queued at Loaded priority so it runs after the expanded content has
        // been laid out. Called right away, it would scroll using the collapsed size.
        if (sender is not Expander ex) return;
        // Details-Editor sichtbar machen, falls Expander unten beginnt
        ex.Dispatcher.BeginInvoke(new System.Action(() => ex.BringIntoView()),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // =========================================================================
    // Details-Editor (RichTextBox <-> HTML auf BookingService.DetailsHtml)
    // =========================================================================

    private static readonly System.Windows.DependencyProperty IsUpdatingDocProperty =
        System.Windows.DependencyProperty.RegisterAttached("IsUpdatingDoc", typeof(bool), typeof(SettingsOnlineBuchungTab),
            new System.Windows.PropertyMetadata(false));

    /// <summary>
    /// Records which BookingService the RichTextBox's current document came from. This lets a
    /// repeated Loaded event skip rebuilding a document that is already being edited.
    /// </summary>
    private static readonly System.Windows.DependencyProperty LoadedServiceRefProperty =
        System.Windows.DependencyProperty.RegisterAttached("LoadedServiceRef", typeof(object), typeof(SettingsOnlineBuchungTab));

    /// <summary>
    /// Marks that the paste handler is already attached. Loaded can fire again, for example when a
    /// collapsed expander is reopened.
    /// </summary>
    private static readonly System.Windows.DependencyProperty PastingHookedProperty =
        System.Windows.DependencyProperty.RegisterAttached("PastingHooked", typeof(bool), typeof(SettingsOnlineBuchungTab),
            new System.Windows.PropertyMetadata(false));

    private void ServiceDetailsRichBox_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not RichTextBox rtb)
            return;
        // Attaches the paste handler only once per RichTextBox, so a paste is not cleaned up and
        // saved several times.
        if (rtb.GetValue(PastingHookedProperty) is not true)
        {
            System.Windows.DataObject.AddPastingHandler(rtb, OnServiceDetailsPasting);
            rtb.SetValue(PastingHookedProperty, true);
        }
        BindServiceDetailsDocument(rtb, forceReload: false);
    }

    private void ServiceDetailsRichBox_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // A new DataContext means a different service, so the document is always rebuilt, even if
        // the old reference matches.
        if (sender is RichTextBox rtb)
            BindServiceDetailsDocument(rtb, forceReload: true);
    }

    private void BindServiceDetailsDocument(RichTextBox rtb, bool forceReload)
    {
        // Editors that are not bound to a BookingService are left alone.
        if (rtb.DataContext is not BookingService service)
            return;

        // When the same service instance is already loaded, only the placeholder and the toolbar
        // are refreshed, and the document stays as it is.
        if (!forceReload && rtb.GetValue(LoadedServiceRefProperty) is BookingService loaded &&
            ReferenceEquals(loaded, service))
        {
            UpdateDetailsPlaceholder(rtb, string.IsNullOrWhiteSpace(service.DetailsHtml));
            UpdateFormatToolbarState(rtb);
            return;
        }

        // While this flag is set, the TextChanged handler ignores changes. Loading the document
        // therefore does not write converted HTML back to DetailsHtml.
        rtb.SetValue(IsUpdatingDocProperty, true);
        try
        {
            // Converts the stored HTML into a FlowDocument and replaces the editor's whole
            // document.
            rtb.Document = BookingServiceRichHtmlHelper.ToFlowDocument(service.DetailsHtml);
            rtb.SetValue(LoadedServiceRefProperty, service);
            UpdateDetailsPlaceholder(rtb, string.IsNullOrWhiteSpace(service.DetailsHtml));
            UpdateFormatToolbarState(rtb);
        }
        finally
        {
            // The flag is reset in finally so that a failed conversion does not leave the editor
            // ignoring all later edits.
            rtb.SetValue(IsUpdatingDocProperty, false);
        }
    }

    private void ServiceDetailsRichBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Changes made while a document is being swapped in are not saved.
        if (sender is not RichTextBox rtb || (bool)rtb.GetValue(IsUpdatingDocProperty))
            return;
        if (rtb.DataContext is not BookingService service)
            return;

        // Converts the whole document on every change and replaces DetailsHtml with the result.
        var html = BookingServiceRichHtmlHelper.ToSafeHtml(rtb.Document);

        service.DetailsHtml = html;
        UpdateDetailsPlaceholder(rtb, string.IsNullOrEmpty(service.DetailsHtml));
    }

    private void ServiceDetailsRichBox_SelectionChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is RichTextBox rtb)
            UpdateFormatToolbarState(rtb);
    }

    /// <summary>
    /// Mini-Toolbar: B / I / U toggeln die Formatierung der Auswahl, „clear“ setzt sie auf Normal zurück.
    /// </summary>
    private void ServiceDetailsFormatBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string op)
            return;

        // Goes up from the button to the element tagged "DetailsEditorRoot" and then takes the
        // first RichTextBox below it. The toolbar and the editor must therefore share that tagged
        // ancestor.
        var root = FindAncestorByTag(btn, "DetailsEditorRoot");
        if (root is null)
            return;

        var rtb = FindDescendant<RichTextBox>(root);
        if (rtb is null)
            return;

        switch (op)
        {
            case "bold":
            {
                // For a selection with mixed weights, the value is not a FontWeight, so the cast
                // gives null and the click applies Bold.
                var cur = rtb.Selection.GetPropertyValue(TextElement.FontWeightProperty) as FontWeight?;
                // OpenType weight 600 (SemiBold) and above counts as bold. Medium (500) counts as
                // normal, so clicking it sets Bold (700), while SemiBold or heavier is reset to
                // Normal.
                bool isBold = cur is { } fw && fw.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();
                rtb.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, isBold ? FontWeights.Normal : FontWeights.Bold);
                break;
            }
            case "italic":
            {
                var cur = rtb.Selection.GetPropertyValue(TextElement.FontStyleProperty);
                // Oblique counts as italic, so clicking turns it back to Normal.
                bool isItalic = cur is FontStyle fs && (fs == FontStyles.Italic || fs == FontStyles.Oblique);
                rtb.Selection.ApplyPropertyValue(TextElement.FontStyleProperty,
                    isItalic ? FontStyles.Normal : FontStyles.Italic);
                break;
            }
            case "underline":
            {
                var curDec = rtb.Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
                bool hasU = curDec?.Any(d => d.Location == TextDecorationLocation.Underline) == true;
                // Removing sets decorations to null, which also clears other decorations such as
                // strikethrough, not just the underline.
                rtb.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, hasU ? null : TextDecorations.Underline);
                break;
            }
            case "clear":
            {
                // Clear only works on a real selection. With an empty selection it does nothing,
                // whereas the toggles above also apply at the caret.
                if (!rtb.Selection.IsEmpty)
                {
                    rtb.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
                    rtb.Selection.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
                    rtb.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, null);
                }
                break;
            }
        }

        // Saves the HTML right after formatting rather than relying on TextChanged, so the model
        // matches the new formatting.
        if (rtb.DataContext is BookingService service)
        {
            service.DetailsHtml = BookingServiceRichHtmlHelper.ToSafeHtml(rtb.Document);
            UpdateDetailsPlaceholder(rtb, string.IsNullOrEmpty(service.DetailsHtml));
        }
        UpdateFormatToolbarState(rtb);
        // Gives focus back to the editor, which the toolbar button took, so the selection stays
        // active and typing can go on.
        rtb.Focus();
    }

    /// <summary>Beim Einfügen fremde Farben, Schriftarten und Schriftgrößen entfernen.</summary>
    private void OnServiceDetailsPasting(object sender, System.Windows.DataObjectPastingEventArgs e)
    {
        if (sender is not RichTextBox rtb)
            return;
        // The Pasting event fires before the content is inserted. The cleanup is queued at
        // Background priority so it runs on the document after the paste, and the HTML is saved
        // afterwards.
        rtb.Dispatcher.BeginInvoke(() =>
        {
            StripForeignVisualProperties(rtb.Document);
            if (rtb.DataContext is BookingService service)
            {
                service.DetailsHtml = BookingServiceRichHtmlHelper.ToSafeHtml(rtb.Document);
                UpdateDetailsPlaceholder(rtb, string.IsNullOrEmpty(service.DetailsHtml));
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private static void StripForeignVisualProperties(FlowDocument? doc)
    {
        if (doc is null) return;
        // Walks every top-level block. A null document is allowed because the parameter is
        // nullable.
        foreach (var block in doc.Blocks)
            StripBlockProperties(block);
    }

    private static void StripBlockProperties(Block block)
    {
        // ClearValue removes only local values, so the text falls back to the editor's inherited
        // colors, font and size.
        block.ClearValue(TextElement.ForegroundProperty);
        block.ClearValue(TextElement.BackgroundProperty);
        block.ClearValue(TextElement.FontFamilyProperty);
        block.ClearValue(TextElement.FontSizeProperty);

        // Recurses into paragraph inlines, list items and sections. Other block types, such as
        // tables, only have their own values cleared here.
        switch (block)
        {
            case Paragraph p:
                StripInlineProperties(p.Inlines);
                break;
            case List list:
                foreach (var item in list.ListItems)
                    foreach (var b in item.Blocks)
                        StripBlockProperties(b);
                break;
            case Section sec:
                foreach (var b in sec.Blocks)
                    StripBlockProperties(b);
                break;
        }
    }

    private static void StripInlineProperties(InlineCollection inlines)
    {
        // Only Span and its subclasses are recursed into. Runs and other leaf inlines are cleared
        // at their own level.
        foreach (Inline inl in inlines)
        {
            inl.ClearValue(TextElement.ForegroundProperty);
            inl.ClearValue(TextElement.BackgroundProperty);
            inl.ClearValue(TextElement.FontFamilyProperty);
            inl.ClearValue(TextElement.FontSizeProperty);
            if (inl is Span s)
                StripInlineProperties(s.Inlines);
        }
    }

    private static void UpdateDetailsPlaceholder(RichTextBox rtb, bool showPlaceholder)
    {
        // The placeholder is looked for only among the TextBlock children of the RichTextBox's
        // direct Panel parent that are tagged "DetailsPlaceholder". With any other parent, nothing
        // changes.
        if (rtb.Parent is not Panel panel)
            return;

        // Im selben Grid-Stack liegt oben ein Platzhalter-TextBlock.
        foreach (var tb in panel.Children.OfType<TextBlock>())
        {
            if (tb.Tag as string == "DetailsPlaceholder")
                tb.Visibility = showPlaceholder ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
    }

    private void UpdateFormatToolbarState(RichTextBox rtb)
    {
        // Without the tagged editor root there are no toolbar buttons to update.
        var root = FindAncestorByTag(rtb, "DetailsEditorRoot");
        if (root is null)
            return;

        // Uses the same bold, italic and underline rules as the click handler, so the highlighted
        // buttons match what the next click will do.
        var fw = rtb.Selection.GetPropertyValue(TextElement.FontWeightProperty);
        bool isBold = fw is FontWeight w && w.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();

        var fs = rtb.Selection.GetPropertyValue(TextElement.FontStyleProperty);
        bool isItalic = fs is FontStyle s && (s == FontStyles.Italic || s == FontStyles.Oblique);

        var dec = rtb.Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        bool isUnderline = dec?.Any(d => d.Location == TextDecorationLocation.Underline) == true;

        // Falls back to Transparent when the theme resources cannot be found, so an active button
        // then looks the same as an inactive one.
        var activeBackground = TryFindResource("NdAccentTintBrush") as System.Windows.Media.Brush ?? Brushes.Transparent;
        var activeBorder = TryFindResource("NdAccentBrush") as System.Windows.Media.Brush ?? Brushes.Transparent;

        foreach (var btn in FindDescendants<Button>(root))
        {
            if (btn.Tag is not string tag)
                continue;
            bool active =
                (tag == "bold" && isBold) ||
                (tag == "italic" && isItalic) ||
                (tag == "underline" && isUnderline);

            // Only the three toggle buttons are updated. The "clear" button and untagged buttons
            // keep their styling.
            if (tag is "bold" or "italic" or "underline")
            {
                btn.Background = active ? activeBackground : Brushes.Transparent;
                btn.BorderBrush = active ? activeBorder : Brushes.Transparent;
            }
        }
    }

    private static System.Windows.FrameworkElement? FindAncestorByTag(System.Windows.DependencyObject start, string tag)
    {
        // The search starts at the parent, so the start element itself never matches. It follows
        // the visual tree only and returns the nearest match.
        for (var cur = System.Windows.Media.VisualTreeHelper.GetParent(start); cur is not null; cur = System.Windows.Media.VisualTreeHelper.GetParent(cur))
        {
            if (cur is FrameworkElement fe && (fe.Tag as string) == tag)
                return fe;
        }
        return null;
    }

    private static T? FindDescendant<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
    {
        // Depth-first search in child order that returns the first match. Given children A
        // (holding a RichTextBox) and B (a RichTextBox), the one inside A wins. It does not search
        // inside a match.
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T typed)
                return typed;
            var found = FindDescendant<T>(child);
            if (found is not null)
                return found;
        }
        return null;
    }

    private static System.Collections.Generic.IEnumerable<T> FindDescendants<T>(System.Windows.DependencyObject root)
        where T : System.Windows.DependencyObject
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T typed)
                yield return typed;
            // Unlike FindDescendant, this keeps searching below a matching element, so nested
            // buttons are also returned. Results are produced lazily as the caller enumerates.
            foreach (var sub in FindDescendants<T>(child))
                yield return sub;
        }
    }
}
