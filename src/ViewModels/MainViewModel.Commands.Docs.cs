/*
 * Builds, as static data, the step lists for three guided tours of the application. The tours
 * cover the questionnaire builder with its life timeline, invoicing with collective invoices and
 * dunning, and the punch-card and treatment-series feature. Each builder creates a new list on
 * every call, so a caller can reorder or edit the returned steps without affecting later calls. A
 * step has no index field, so its position in the list is the only ordering it carries. Each step
 * pairs a Target string with an icon, a German title and body text, and sometimes an Example block
 * whose lines are separated by \n.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Anamnese-Tutorial: ausführlicher, schrittweiser Rundgang durch den
    /// Anamnese-Baukasten UND den NaturaTrack – von der Gestaltung des Bogens,
    /// dem Absenden an den Patienten, der Übernahme in die Patientenakte bis
    /// zum Lebens-Zeitstrahl.
    /// </summary>
    private static List<UltraTourStep> BuildAnamneseTutorial() => new()
    {
        new UltraTourStep
        {
            // Target strings come in several shapes, such as "nav:anamnese",
            // "an:builder:AnamneseTabBuilder" or "pt:track:TimelineSaveEventButton". They are
            // plain strings, so nothing at compile time checks them against the interface, and a
            // misspelling still builds. Some Targets occur twice: the categories list, the inbox
            // tab, the request button and the save-event button each carry two steps that explain
            // different features at the same place. An empty Target appears here, on the closing
            // step and on two explanatory steps of the invoice tour. This step's Example
            // introduces the supplement question that the later "Neue Frage erstellen" step reuses
            // in its own Example.
            Target = "",
            Icon = "📋",
            Title = "Anamnese-Baukasten & NaturaTrack",
            Text = "Wir gehen den ganzen Weg durch: Fragebogen gestalten, Link an den Patienten schicken, ausgefüllten Bogen in die Patientenakte übernehmen und den NaturaTrack (Lebens-Zeitstrahl) nutzen. Es wird nichts verändert oder angelegt. Für die Schritte in der Patientenakte öffnest du bitte vorher irgendeinen Patienten – sonst zeigen wir dir die Stelle nur in der Beschreibung.",
            Example = "Beispielfrage nur für dieses Tutorial:\n„Nehmen Sie Nahrungsergänzungsmittel?“\nTyp: Dropdown · Ja / Nein / Gelegentlich"
        },
        new UltraTourStep
        {
            Target = "nav:anamnese",
            Icon = "📍",
            Title = "Wo finde ich das?",
            Text = "In der linken Leiste unter „Addons“. Dort gibt es vier Reiter: Posteingang (ausgefüllte Bögen), Offene Anfragen (verschickte, noch nicht ausgefüllte Bögen) Verträge (per Link versendete Verträge mit Status) und Formular-Baukasten (dein Fragebogen)."
        },
        new UltraTourStep
        {
            Target = "an:builder:AnamneseTabBuilder",
            Icon = "🧱",
            Title = "Der Formular-Baukasten",
            Text = "Im Reiter „Formular-Baukasten“ baust du deinen Anamnesebogen. Rechts siehst du ihn so, wie ihn dein Patient später sieht – du klickst Texte einfach direkt an und änderst sie."
        },
        new UltraTourStep
        {
            Target = "an:builder:AnamneseBrandCard",
            Icon = "🎨",
            Title = "Marke, Design & Zeitstrahl",
            Text = "Links wählst du Hauptfarbe, Akzent und dein Praxis-Logo („Logo wählen…“). Mit dem Schalter „Zeitstrahl aktivieren“ blendest du auf dem Bogen den Lebenslauf (Krankheiten, Unfälle, Operationen …) ein – das ist die Grundlage für NaturaTrack. Mit „Vorschau im Browser“ siehst du das Ergebnis, mit „Blanko-PDF drucken“ bekommst du einen leeren Bogen fürs Wartezimmer."
        },
        new UltraTourStep
        {
            Target = "an:builder:AnamneseIntroCard",
            Icon = "✍\uFE0F",
            Title = "Begrüßungstext",
            Text = "Ganz oben stehen Titel und Beschreibung des Bogens. Klick hinein und schreib deinen eigenen Text. Ganz unten findest du genauso den Datenschutz-Text (Einwilligung), den der Patient bestätigt."
        },
        new UltraTourStep
        {
            Target = "an:builder:AnamneseCategoriesList",
            Icon = "🗂\uFE0F",
            Title = "Kategorien bearbeiten",
            Text = "Jede Karte ist eine Kategorie. Am Griff links verschiebst du sie per Drag & Drop, den Titel änderst du direkt, mit dem Schalter blendest du sie ein oder aus, mit dem Pfeil klappst du sie auf. Das Schloss bedeutet: Stammdaten-Kategorie – sie lässt sich nur ausblenden, nicht löschen. Eigene Kategorien haben einen Papierkorb."
        },
        new UltraTourStep
        {
            Target = "an:builder:AnamneseCategoriesList",
            Icon = "❓",
            Title = "Neue Frage erstellen",
            Text = "In jeder Kategorie findest du „+ Frage hinzufügen“. Tippe die Frage ein und wähle den Typ: Freitext, Skala (1-10), Dropdown oder Multiple Choice. Bei Dropdown und Multiple Choice legst du mit „+ Antwortmöglichkeit“ die Antworten an (mit „x“ entfernst du sie). Fragen verschiebst du per Drag & Drop, mit dem Schalter blendest du sie aus. Bei den mitgelieferten Fragen sind Text und Typ gesperrt – ausblenden geht aber immer.",
            Example = "Frage: Nehmen Sie Nahrungsergänzungsmittel?\nTyp: Dropdown\nAntworten: Ja · Nein · Gelegentlich\n\nSkala-Beispiel: „Wie stark sind Ihre Beschwerden?“ (1–10)"
        },
        new UltraTourStep
        {
            Target = "an:builder:AnamneseAddCategoryButton",
            Icon = "➕",
            Title = "Eigene Kategorie",
            Text = "Mit „+ Eigene Kategorie erstellen“ legst du einen neuen Abschnitt an, z. B. für ein bestimmtes Fachgebiet. Danach fügst du darin deine Fragen hinzu.",
            Example = "Beispiel-Kategorie: „Ernährung & Lebensstil“"
        },
        new UltraTourStep
        {
            Target = "an:builder:AnamneseSaveButton",
            Icon = "💾",
            Title = "Speichern nicht vergessen",
            Text = "Mit „Baukasten online speichern“ wird dein Bogen auf den Server übertragen. Erst danach sehen Patienten die Änderungen. Wenn du viel geändert hast, lohnt sich vorher ein Blick in die Vorschau."
        },
        new UltraTourStep
        {
            Target = "pt:anamnese:AnamneseRequestButton",
            Icon = "📨",
            Title = "Link an den Patienten senden",
            Text = "Öffne die Patientenakte → Reiter „Anamnese“ → „Neue Anamnese anfordern“. Im Fenster erhältst du einen persönlichen Einladungslink. Mit „Kopieren“ fügst du ihn in eine Nachricht ein, mit „Direkt per E-Mail an Patienten senden“ geht er sofort raus. Der Patient füllt den Bogen am Smartphone oder PC aus. Die Buttons „Neuen Bogen versenden“ im Addon führen dich zu diesem Weg."
        },
        new UltraTourStep
        {
            Target = "an:requests:AnamneseTabRequests",
            Icon = "⏳",
            Title = "Offene Anfragen",
            Text = "Hier siehst du alle Patienten, die einen Link bekommen, den Bogen aber noch nicht ausgefüllt haben. Rechtsklick: „Erneut senden / Link anzeigen“, „Zur Patientenakte wechseln“ oder „Anfrage stornieren“. Sobald der Bogen ausgefüllt ist, verschwindet der Eintrag automatisch."
        },
        new UltraTourStep
        {
            Target = "an:inbox:AnamneseTabInbox",
            Icon = "📥",
            Title = "Posteingang",
            Text = "Ausgefüllte Bögen landen im Reiter „Posteingang“. Mit „Server aktualisieren“ holst du neue ab. Rechts siehst du eine Schnellvorschau (Kontaktdaten, Hauptbeschwerde, Anmerkungen). Doppelklick oder „Vollständig öffnen & Verarbeiten“ öffnet den kompletten Bogen."
        },
        new UltraTourStep
        {
            Target = "an:inbox:AnamneseTabInbox",
            Icon = "🗃\uFE0F",
            Title = "In die Patientenakte übernehmen",
            Text = "Im geöffneten Bogen klickst du auf „In Patientenakte übernehmen“. Passt Vorname, Nachname und Geburtsdatum zu einem vorhandenen Patienten, wird er automatisch gefunden. Sonst fragt dich das Fenster „Web-Anamnese zuordnen“: „Eine komplett neue Patientenakte anlegen“ (Adresse, Telefon, E-Mail und Versicherung werden übernommen) oder „Die Anamnese zu einer bestehenden Akte hinzufügen“. Zum Schluss wirst du gefragt, ob der Bogen endgültig vom Online-Server gelöscht werden soll – aus Datenschutzgründen empfehlenswert, sobald er in der Akte liegt."
        },
        new UltraTourStep
        {
            Target = "pt:anamnese:AnamneseRequestButton",
            Icon = "📝",
            Title = "Anamnese in der Akte & Notizen",
            Text = "In der Akte siehst du den Bogen im Reiter „Anamnese“: oben „Ausgefüllt am“, mit „Nur Ausgefülltes anzeigen“ blendest du leere Fragen aus, „PDF Drucken“ druckt den Bogen. Pro Kategorie machst du mit „Kategorie-Notiz bearbeiten“ eigene Notizen. Eigene Gedanken des Patienten stehen unter „Sonstige Bemerkungen des Patienten“."
        },
        new UltraTourStep
        {
            Target = "pt:track:TimelineSaveEventButton",
            Icon = "🕰\uFE0F",
            Title = "NaturaTrack: der Zeitstrahl",
            Text = "Zeitstrahl-Fragen sind die Lebensereignisse auf dem Bogen (Krankheiten, Unfälle, Operationen, Lebensumstände). Bei der Übernahme werden sie automatisch als Ereignisse im Reiter „NaturaTrack“ der Patientenakte gespeichert – inklusive der Anmerkung des Patienten. Du siehst alles auf einer Zeitachse und erkennst Zusammenhänge zu heutigen Beschwerden."
        },
        new UltraTourStep
        {
            Target = "pt:track:TimelineSaveEventButton",
            Icon = "➕",
            Title = "Neues Ereignis hinzufügen",
            Text = "Trage entweder das „Alter (Jahre)“ ODER die „Jahreszahl“ ein, beschreibe das Ereignis und klicke auf „Ereignis speichern“ (oder drücke Enter). Die Farbe richtet sich nach der Kategorie. Tabelle: Ereignisse mit Rechtsklick oder den Aktionen bearbeiten oder löschen. Die Legende kannst du anklicken, um Kategorien ein- oder auszublenden.",
            Example = "Alter: 12\nEreignis: Mandelentzündung, mehrfach Antibiotika\n→ Kategorie „Hormone / Immun“"
        },
        new UltraTourStep
        {
            Target = "pt:track:TimelineImportButton",
            Icon = "📲",
            Title = "Aus Anamnese importieren",
            Text = "Mit „Aus Anamnese importieren“ holst du Ereignisse aus dem Anamnesebogen nachträglich in den NaturaTrack. Doppelte Einträge werden übersprungen; Haupt- und Nebenbeschwerde werden in den Stammdaten aktualisiert."
        },
        new UltraTourStep
        {
            Target = "pt:track:TimelineCategoryButton",
            Icon = "🎨",
            Title = "Kategorien anpassen",
            Text = "Die Zuordnung zu Kategorien (Psych. Belastungen, Körperliche Erkrankungen, Operationen / Unfälle, Hormone / Immun, Toxine / Impfungen, Lebensstil) erfolgt automatisch. Stimmt sie nicht, klickst du auf „Manuelle Anpassung“ und ziehst Ereignisse per Drag & Drop in die richtige Spalte. Mit „Änderungen speichern“ merkt sich das Programm das auch für den Ausdruck."
        },
        new UltraTourStep
        {
            Target = "pt:track:TimelinePrintButton",
            Icon = "🖨\uFE0F",
            Title = "NaturaTrack ausdrucken",
            Text = "„Detaillierte Lebensschnur öffnen (A4)“ zeigt die Druckansicht im DIN-A4-Querformat. Mit +/– passt du den Zoom an, „Auf DIN A4 Drucken / als PDF speichern“ druckt oder erzeugt eine PDF-Datei für den Patienten."
        },
        new UltraTourStep
        {
            Target = "",
            Icon = "🎉",
            Title = "Geschafft!",
            Text = "Das war der Anamnese-Baukasten mit NaturaTrack. Du kannst dieses Tutorial jederzeit unter Einstellungen → Hilfe erneut starten."
        },
    };

    /// <summary>
    /// Rechnungs-Tutorial: ausführliche, schrittweise Erklärung
    /// aller Kern-Funktionen rund um Rechnungen, Sammelrechnungen,
    /// Buchhaltung und Mahnwesen.
    /// </summary>
    private static List<UltraTourStep> BuildInvoiceTutorial() => new()
    {
        new UltraTourStep
        {
            // The invoice tour numbers its form steps "1." to "8." inside the Title strings
            // instead of deriving the numbers from list position. Inserting or removing a step
            // between the patient card and the action buttons therefore means renumbering the
            // later titles by hand. This Example sets up a scenario of three sessions for one
            // sample patient. The later "Was ist eine Sammelrechnung?" step completes it by
            // merging three drafts into one collective invoice, so the two Examples should stay
            // consistent. The Text names two permissions by their display wording, so it must
            // match how those rights are labelled elsewhere.
            Target = "",
            Icon = "🧾",
            Title = "Rechnungen & Sammelrechnungen",
            Text = "Wir gehen durch, wie du eine Rechnung schreibst, mehrere Behandlungen später zu einer Sammelrechnung zusammenfasst und wie du Zahlungen und Mahnungen verfolgst. Es wird nichts verändert oder angelegt. Für die Schritte im Rechnungs-Fenster brauchst du das Recht „Rechnungen erstellen“, für die Buchhaltung das Recht „Buchhaltung ansehen“ – sonst zeigen wir dir die Stelle nur in der Beschreibung.",
            Example = "Beispiel für dieses Tutorial:\nFrau Muster kommt im Mai dreimal. Du schreibst nach jeder Sitzung eine Rechnung als Entwurf und machst im Juni daraus EINE Sammelrechnung."
        },
        new UltraTourStep
        {
            Target = "nav:invoices",
            Icon = "📍",
            Title = "Wo schreibe ich Rechnungen?",
            Text = "In der linken Leiste unter „Rechnung schreiben“. Rechnungen, Entwürfe, Zahlungen und Mahnungen findest du danach in der „Buchhaltung“ – auch in der linken Leiste."
        },
        new UltraTourStep
        {
            Target = "inv:InvPatientCard",
            Icon = "👤",
            Title = "1. Patient wählen",
            Text = "Links suchst du den Patienten und wählst ihn aus. Die Rechnung geht an seine Anschrift aus der Patientenakte. Soll sie an jemand anderen gehen (z. B. Eltern bei einem Kind), nutzt du „Abweichende Anschrift“."
        },
        new UltraTourStep
        {
            Target = "inv:InvDetailsCard",
            Icon = "📝",
            Title = "2. Rechnungsdetails",
            Text = "Hier wählst du das Abrechnungs-Profil, siehst die Rechnungsnummer (wird automatisch vergeben), stellst das Rechnungsdatum und das Behandlungsdatum ein. Mit den Schaltern kannst du Datum oder Diagnose auf dem PDF ausblenden."
        },
        new UltraTourStep
        {
            Target = "inv:InvDiagnoseCard",
            Icon = "🩺",
            Title = "3. Diagnosen & Zusatztext",
            Text = "Trage hier Diagnosen und einen freien Zusatztext ein. Beides erscheint auf der Rechnung (außer du blendest die Diagnose aus)."
        },
        new UltraTourStep
        {
            Target = "inv:TxtSchnellsuche",
            Icon = "🔎",
            Title = "4. Leistungen hinzufügen",
            Text = "Tippe Ziffer oder Name der Leistung in die Schnellsuche und wähle sie aus. Sie landet in der Positionsliste darunter.",
            Example = "Suche: „Erstanamnese“ → Leistung wird mit ihrem Preis aus „Leistungen & Preise“ übernommen."
        },
        new UltraTourStep
        {
            Target = "inv:InvItemsGrid",
            Icon = "📋",
            Title = "5. Positionen anpassen",
            Text = "In der Liste änderst du Anzahl, Steigerungsfaktor und Einzelpreis direkt in der Zeile. Die Summe rechnet sich automatisch neu."
        },
        new UltraTourStep
        {
            Target = "inv:InvToolbar",
            Icon = "🧰",
            Title = "6. Werkzeugleiste",
            Text = "Hier findest du Leistungsketten (Pakete, die du mit einem Klick einfügst, und „Als Kette speichern“), die Sortierung, die Besteuerung (Heilpraktiker § 4 Nr. 14, Kleinunternehmer § 19 oder keine Befreiung), die MwSt., die XML-Option für Firmenkunden (B2B) und einen Rabatt in Euro oder Prozent."
        },
        new UltraTourStep
        {
            Target = "inv:InvTotals",
            Icon = "∑",
            Title = "7. Summen",
            Text = "Netto, MwSt. und der Rechnungsbetrag auf einen Blick – so steht es später auch auf dem PDF."
        },
        new UltraTourStep
        {
            Target = "inv:InvActions",
            Icon = "✅",
            Title = "8. Speichern oder abschließen",
            Text = "„Vorschau“ zeigt dir das PDF vorab. „Rechnung abschließen“ fragt nach der Zahlungsart und erstellt die endgültige Rechnung mit Rechnungsnummer. „Als Entwurf speichern“ hält die Rechnung zurück – genau das brauchst du für eine Sammelrechnung. Abgeschlossene Rechnungen lassen sich nicht mehr ändern, nur stornieren."
        },
        new UltraTourStep
        {
            Target = "",
            Icon = "📚",
            Title = "Was ist eine Sammelrechnung?",
            Text = "Eine Sammelrechnung fasst mehrere zurückgehaltene Entwürfe EINES Patienten zu einer einzigen Rechnung zusammen. Auf dem PDF steht dann jede Behandlung als Überschrift „Behandlung vom TT.MM.JJJJ“ mit ihren Leistungen. Der Weg: pro Sitzung „Als Entwurf speichern“ – später in der Buchhaltung die Entwürfe zusammenfassen.",
            Example = "5. Mai: Entwurf 1 · 12. Mai: Entwurf 2 · 19. Mai: Entwurf 3\n→ Juni: eine Sammelrechnung mit drei Behandlungen"
        },
        new UltraTourStep
        {
            Target = "acc:held:AccHeldInfo",
            Icon = "🗂\uFE0F",
            Title = "Offene Sammelrechnungen",
            Text = "In der Buchhaltung ist der erste Reiter „Offene Sammelrechnungen“. Dort stehen alle zurückgehaltenen Entwürfe, nach Patient gruppiert. Rechtsklick auf einen Patienten → „Sammelrechnung für diesen Patienten generieren“. Rechtsklick oder Doppelklick auf einen Entwurf → „Entwurf bearbeiten“ oder „Entwurf verwerfen / löschen“."
        },
        new UltraTourStep
        {
            Target = "",
            Icon = "⚙\uFE0F",
            Title = "Sammelrechnung erzeugen",
            Text = "Es öffnet sich ein Fenster, in dem du die Entwürfe auswählst, die in die Sammelrechnung sollen, und auf „Sammelrechnung generieren“ klickst. Du siehst eine PDF-Vorschau und bestätigst mit „verbindlich erstellen“. Dann bekommt die Sammelrechnung ihre Nummer und die gewählten Entwürfe sind verbraucht. Alternativ geht es auch in der Patientenakte → Finanzen per Rechtsklick „Sammelrechnung aus Entwürfen erstellen“.\n\nWichtig: Sagst du einen Termin ab, der Teil einer Sammelrechnung ist, fragt dich das Programm, ob die ganze Sammelrechnung storniert werden soll."
        },
        new UltraTourStep
        {
            Target = "acc:out:AccTabOutbox",
            Icon = "📤",
            Title = "Rechnungsausgang",
            Text = "Hier stehen alle erstellten Rechnungen mit Datum, Nummer, Patient, Betrag, Offen, Zahlart und Status; oben kannst du suchen. Rechtsklick auf eine Rechnung: PDF ansehen, per E-Mail senden, als bezahlt markieren, Mahnung senden, Mahngebühr erlassen oder stornieren."
        },
        new UltraTourStep
        {
            Target = "acc:dunning:AccTabDunning",
            Icon = "⏰",
            Title = "Mahnwesen",
            Text = "Überfällige Rechnungen erscheinen automatisch im Reiter „Mahnwesen“. Per Rechtsklick verbuchst du einen Zahlungseingang, erzeugst die Mahnung als PDF oder per E-Mail, erlässt die Mahngebühr oder öffnest die Rechnung."
        },
        new UltraTourStep
        {
            Target = "",
            Icon = "🎉",
            Title = "Geschafft!",
            Text = "Das war der Weg von der Rechnung bis zur Mahnung. Du kannst dieses Tutorial jederzeit unter Einstellungen → Hilfe erneut starten."
        },
    };

    // ==========================================
    // 5er-/10er-Karten & Behandlungsserien
    // ==========================================
    /// <summary>
    /// Interaktiver Release-Notes-Rundgang für die neuen 5er-/10er-Karten &
    /// Behandlungsserien. Die Schritte zeigen, wohin man klicken muss
    /// (Stempelkarten-Vorlagen, Vorkasse vs. Behandlungsserie, Abstempeln,
    /// Sammelrechnung, Kopf-/Spickzettel-Schnellaktionen).
    /// </summary>
    private static List<UltraTourStep> BuildReleaseNotesTour(bool isUltra)
    {
        // Returns eight steps: an introduction, six steps numbered "1." to "6." in their titles,
        // and a closing step. Only the first step has an empty Target. The closing step points at
        // a settings entry instead of using an empty Target as the other two tours do. Target keys
        // here use a hyphenated style such as "settings-passcards" or "passcard:create-prepaid"
        // rather than the area:tab:Element pattern. The closing Text quotes the menu path for
        // restarting the tour, including this tour's own title, so renaming the feature means
        // updating that text as well.
        return new List<UltraTourStep>
        {
            new UltraTourStep
            {
                Target = "", Icon = "🎟\uFE0F", Title = "Neu: 5er-/10er-Karten & Behandlungsserien",
                Text = "Willkommen zur interaktiven Tour rund um das neue Modul für 5er-/10er-Karten & Behandlungsserien!\n\nOb Vorkasse-Stempelkarte für Selbstzahler, Yoga-/Präventionskurse und Wellness oder eine GebüH-/GOÄ-Behandlungsserie über mehrere Sitzungen mit automatischen Rechnungs-Entwürfen und Sammelrechnung am Ende – wir zeigen dir Schritt für Schritt alle Funktionen.\n\nDeine echten Praxisdaten bleiben während dieser Tour völlig unverändert.",
                Example = "Highlights dieser Tour:\n• 🎟\uFE0F Eigene Karten-Vorlagen unter Einstellungen → 5er/10er-Karten\n• 💳 Variante A: Vorkasse-Karte (Festpreis vorab + optionales 1-Klick-Anlegen der Vorkasse-Rechnung)\n• 📋 Variante B: Behandlungsserie (Sammelrechnung am Ende + automatischer Entwurf bei jedem Stempel)\n• ⚡ Direkt-Abstempeln im Patienten-Kopf, im 10-Sekunden-Spickzettel & per Rechtsklick am Termin"
            },
            new UltraTourStep
            {
                Target = "settings-passcards",
                Icon = "⚙\uFE0F",
                Title = "1. Stempelkarten-Vorlagen vorbereiten",
                Text = "Unter Einstellungen → 5er/10er-Karten kannst du wiederkehrende Karten und Serien als Vorlage speichern:\n• Lege Titel (z. B. „10er-Karte Akupunktur“ oder „10er-Karte Yoga“), Anzahl der Einheiten (z. B. 5, 10 oder frei wählbar) und das Abrechnungsmodell fest.\n• Bei einer Vorkasse-Vorlage hinterlegst du den Gesamtpreis.\n• Bei einer Behandlungsserien-Vorlage wählst du direkt aus deinem Leistungskatalog die Ziffern & Leistungen aus, die später bei jedem Abstempeln automatisch als Entwurf vorbereitet werden sollen.",
                Example = "Praktisch: Einmal als Vorlage angelegt, wählst du sie später beim Patienten mit einem einzigen Klick aus – oder erstellst jederzeit spontan eine individuelle Karte ohne Vorlage."
            },
            new UltraTourStep
            {
                Target = "pt:actions",
                Icon = "⚡",
                Title = "2. Karte oder Serie beim Patienten öffnen",
                Text = "In der Patientenakte öffnest du oben rechts das Menü „⚡ Aktionen“ und klickst auf „🎟\uFE0F 5er-/10er-Karte / Serie“.\n\nDadurch öffnet sich die Stempelkarten-Verwaltung für diesen Patienten. Sobald eine Karte aktiv ist, erscheint zusätzlich direkt oben in der Kopfzeile der Patientenakte eine kompakte Stempel-Leiste!",
                Example = "Zwei Wege zur Karten-Verwaltung:\n1. Oben rechts über „⚡ Aktionen → 🎟\uFE0F 5er-/10er-Karte / Serie“\n2. Direkt per Klick auf die Stempel-Leiste oben im Patienten-Kopf"
            },
            new UltraTourStep
            {
                Target = "passcard:create-prepaid",
                Icon = "💳",
                Title = "3. Variante A: Vorkasse-Karte (Selbstzahler, Kurse & Pakete)",
                Text = "Im Bereich „Neue Karte oder Behandlungsserie anlegen“ wählst du oben optional eine deiner Vorlagen oder tippst Titel & Einheiten frei ein.\n\nMit „💳 Vorkasse-Karte (Festpreis vorab)“ erstellst du eine klassische Guthaben-Karte:\n• Du trägst den Gesamtpreis (z. B. 350,00 €) ein.\n• Ist das Häkchen „Direkt Vorkasse-Rechnung im Rechnungsgenerator öffnen“ gesetzt, erstellt SolreTo beim Anlegen sofort die passende Rechnung über das Gesamtpaket.\n• Die einzelnen Sitzungen stempelst du danach einfach ab – ohne dass pro Termin weitere Rechnungen entstehen.",
                Example = "Ideal für:\nSelbstzahler-Pakete · 5er-/10er-Karten Massage · Yoga- & Präventionskurse · Coaching-Pakete"
            },
            new UltraTourStep
            {
                Target = "passcard:create-postpaid",
                Icon = "📋",
                Title = "4. Variante B: Behandlungsserie (Sammelrechnung am Ende)",
                Text = "Für Heilpraktiker- oder Privatpatienten (GebüH / GOÄ / Beihilfe), die eine zusammenhängende Serie absolvieren und erst am Ende oder zwischendurch eine Sammelrechnung mit allen Einzelterminen erhalten sollen, wählst du „📋 Behandlungsserie (Sammelrechnung)“:\n• Du hinterlegst die gewünschte Diagnose (für alle Sitzungen der Serie) sowie die Standard-Leistungen je Sitzung.\n• Der Clou: Bei jedem Klick auf „✓ Einheit abstempeln“ legt SolreTo im Hintergrund automatisch einen fertigen Rechnungs-Entwurf mit dem jeweiligen Sitzungsdatum, der Diagnose und den Serien-Leistungen an!",
                Example = "Kein doppeltes Eintippen mehr:\nStempel 1 am 18.10. → Entwurf vom 18.10.\nStempel 2 am 25.10. → Entwurf vom 25.10.\nAm Ende: 1 Klick auf „🧾 Sammelrechnung generieren“!"
            },
            new UltraTourStep
            {
                Target = "passcard:active",
                Icon = "🎟\uFE0F",
                Title = "5. Abstempeln, Stempel zurück, Diagnose & Sammelrechnung",
                Text = "Oben im Fenster siehst du alle aktiven Karten mit visuellen Stempel-Punkten (● eingelöst / ○ offen) und Verlauf:\n• „✓ Einheit abstempeln“: Stempelt die nächste Einheit mit Datum & optionaler Notiz ab (bei Behandlungsserien inkl. automatischem Rechnungs-Entwurf).\n• „↩ Letzten Stempel zurück“: Macht den letzten Stempel rückgängig und entfernt bei Behandlungsserien auch den zugehörigen Entwurf sauber wieder.\n• „🩺 Diagnose ändern“: Passt die Diagnose einer laufenden Behandlungsserie an und aktualisiert gleich alle noch offenen Entwürfe dieser Serie mit.\n• „🧾 Sammelrechnung generieren“: Öffnet direkt das Sammelrechnungs-Fenster für die gesammelten Sitzungen.",
                Example = "Neu bei Sammelrechnungen:\nJe nach Besteuerung steht auf dem PDF automatisch „Behandlung vom …“ (Heilbehandlung § 4 Nr. 14 UStG) oder „Termin vom …“ (Kleinunternehmer / MwSt. – ideal z. B. für Yoga- oder Präventionskurse!)."
            },
            new UltraTourStep
            {
                Target = "pt:passcard-header",
                Icon = "⚡",
                Title = "6. Schnell-Abstempeln im Kopf, Spickzettel & Kalender",
                Text = "Sobald ein Patient eine aktive Karte besitzt, musst du für das tägliche Abstempeln nicht einmal das Verwaltungsfenster öffnen:\n• Patienten-Kopfzeile: Direkt neben dem Namen zeigt dir die kompakte Stempel-Leiste den Stand (z. B. „🎟\uFE0F 10er-Karte Akupunktur · 3/10“). Mit dem kleinen „✓“-Button rechts daneben stempelst du mit 1 Klick sofort ab!\n• 10-Sekunden-Spickzettel: Auch im Spickzettel siehst du aktive Karten und kannst direkt dort abstempeln.\n• Terminkalender: Per Rechtsklick auf einen Termin im Kalender stempelst du die Karte direkt vom Termin aus ab (das Termindatum wird automatisch übernommen).",
                Example = "3 Blitz-Wege im Praxisalltag:\n1. Kleiner „✓“-Button direkt oben im Patienten-Kopf\n2. Im „📋 Spickzettel“ vor der Sitzung\n3. Rechtsklick auf den Termin im Kalender"
            },
            new UltraTourStep
            {
                Target = "settings-hilfe-release",
                Icon = "🎉",
                Title = "Jederzeit unter „Release Notes“ & „Tutorials“ abrufbar",
                Text = "Geschafft! Unter Einstellungen → Hilfe & Support kannst du diese Tour über „Release Notes“ (oder oben unter „Tutorials → 🎟\uFE0F 5er-/10er-Karten & Behandlungsserien“) jederzeit noch einmal starten."
            }
        };
    }
}
