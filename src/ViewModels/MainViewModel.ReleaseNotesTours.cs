/*
 * Builds the content of three release-notes walkthroughs as plain data. Each static builder
 * returns a new, ordered list of UltraTourStep objects, one per step, and fills in a Target key,
 * an Icon, a German Title, a body Text and usually an Example. The code reads and writes no
 * instance or shared state, so the builders can be called in any order and any number of times.
 * Their only input is the isUltra flag, and it changes the output only in the 9.2.5 tour. Every
 * tour starts with a step whose Target is empty and ends with a step targeting
 * "settings-hilfe-release".
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views;

namespace PraxismanagerV2.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Returns the ten-step 9.3.12 tour: an intro, eight steps whose titles carry hand-written
        /// numbers "1." to "8.", and a closing step. The numbers are literal text inside each
        /// Title, so adding, removing or reordering a step means renumbering the later titles by
        /// hand. Otherwise the list order and the visible numbering drift apart. Except for
        /// "pt:actions" at step 1 and the closing "settings-hilfe-release", the Targets here use
        /// the "treat:" prefix, while the other two tours use "pt:", "dashboard-" and "settings-"
        /// keys.
        /// </summary>
        private static List<UltraTourStep> BuildReleaseNotesTour_9_3_12(bool isUltra)
        {
            // The collection initializer creates a new list on every call. A caller can therefore
            // reorder or drop steps without affecting the next call. The step texts are fixed
            // strings, so facts they state are not derived from code and must be edited by hand if
            // those things change. These facts include the F9/F10/F11 shortcuts, the six patient
            // areas and the QR-code flow. Paragraphs within Text are separated by "\n\n" and
            // bullet lines by "\n" followed by "•".
            return new List<UltraTourStep>
            {
                new UltraTourStep
                {
                    Target = "",
                    Icon = "🩺",
                    Title = "Neu: Behandlungs-Arbeitsplatz & Tablet-Spiegelung",
                    Text = "Willkommen zur interaktiven Tour rund um den neuen Behandlungs-Arbeitsplatz („Neue Behandlung“) und die DSGVO-konforme Live-Spiegelung aufs Tablet!\n\n" +
                           "Wir zeigen dir Schritt für Schritt, wie du während der Sitzung im Split-Screen links durch alle wichtigen Patienten-Bereiche blätterst, rechts auf dem „Leeren Blatt“ frei mitschreibst oder diktierst – und wie du das Ganze ohne App per QR-Code live auf dein iPad oder Android-Tablet im Praxis-WLAN spiegelst.\n\n" +
                           "Deine echten Praxisdaten bleiben während dieser Tour völlig unverändert.",
                    Example = "Highlights dieser Tour:\n" +
                              "• ⚡ Start über „Aktionen → Neue Behandlung“ in der Patientenakte\n" +
                              "• ◫ Split-Screen & Vollbild: Links 6 Akten-Bereiche, rechts dein „Leeres Blatt“\n" +
                              "• 📋 1-Klick-Übernahme ins Blatt, Schnell-Bausteine, KI-Diktat & Umwandeln in Doku oder Notiz\n" +
                              "• 📱 100 % DSGVO-konforme Live-Spiegelung aufs Tablet per QR-Code im lokalen WLAN"
                },
                new UltraTourStep
                {
                    Target = "pt:actions",
                    Icon = "⚡",
                    Title = "1. So startest du eine „Neue Behandlung“",
                    Text = "In der Patientenakte findest du oben rechts den Button „⚡ Aktionen“. Ganz oben im Menü wartet der neue Punkt „🩺 Neue Behandlung“.\n\n" +
                           "Ein Klick öffnet den eigenen Behandlungs-Arbeitsplatz für den ausgewählten Patienten – ideal, wenn der Patient vor dir sitzt und du gleichzeitig in der Akte nachschlagen und frei mitschreiben möchtest.",
                    Example = "Weg zum Behandlungs-Arbeitsplatz:\nPatientenakte → oben rechts auf „⚡ Aktionen“ → „🩺 Neue Behandlung“"
                },
                new UltraTourStep
                {
                    Target = "treat:modes",
                    Icon = "◫",
                    Title = "2. Split-Screen & Vollbild-Umschalter",
                    Text = "Das Behandlungsfenster öffnet sich standardmäßig im übersichtlichen Split-Screen: Links deine Patientenakte zum Nachschlagen, rechts dein „Leeres Blatt“ zum Schreiben.\n\n" +
                           "Über den Umschalter oben in der Mitte (oder über die „⛶ Vollbild“-Buttons in den beiden Spaltenköpfen sowie per F9 / F10 / F11) wechselst du jederzeit mit einem Klick:\n" +
                           "• ◧ Akte Vollbild: Nur die linke Seite groß anzeigen (z. B. um gemeinsam den Zeitstrahl anzusehen)\n" +
                           "• ◫ Split-Screen: Beide Seiten nebeneinander (mit frei verschiebbarem Trenner in der Mitte)\n" +
                           "• ◨ Blatt Vollbild: Voller Fokus aufs Schreiben",
                    Example = "Tastenkürzel für schnelles Umschalten:\nF9 = Akte Vollbild   ·   F10 = Split-Screen   ·   F11 = Blatt Vollbild"
                },
                new UltraTourStep
                {
                    Target = "treat:tabs",
                    Icon = "🗂\uFE0F",
                    Title = "3. Links: Alle 6 Akten-Bereiche direkt griffbereit",
                    Text = "Oben links wechselst du während des Gesprächs ohne horizontales Scrollen zwischen allen sechs Bereichen deines Patienten hin und her – ohne deine Schreibfläche rechts aus den Augen zu verlieren:\n" +
                           "• 📋 Spickzettel: CAVE/Warnhinweise, Hauptbeschwerde, offene To-Dos (direkt abhakbar), auffällige Laborwerte & aktive Medikation\n" +
                           "• 📝 Anamnese: Alle Antworten aus dem Anamnesebogen mit Suchfilter\n" +
                           "• ⏳ NaturaTrack: Der visuelle Lebens-Zeitstrahl samt Ereignisliste\n" +
                           "• 📖 Doku & 🗒\uFE0F Notizen: Alle bisherigen Behandlungsdokumentationen und Notizen\n" +
                           "• 📱 Begleiter: 14-Tage Einnahme-Treue, Symptom-Trends & Ernährungstagebuch",
                    Example = "Praktisch: Du kannst jederzeit zwischen Anamnese, NaturaTrack und alter Doku wechseln, während dein angefangener Text rechts auf dem Blatt unberührt stehen bleibt."
                },
                new UltraTourStep
                {
                    Target = "treat:naturatrack",
                    Icon = "⏳",
                    Title = "4. NaturaTrack-Zeitstrahl & 1-Klick-Übernahme ins Blatt",
                    Text = "Im Reiter „NaturaTrack“ siehst du oben direkt den interaktiven Lebens-Zeitstrahl (inkl. klickbarer Kategorie-Legende zum Filtern) und darunter alle chronologischen Lebensphasen und Ereignisse.\n\n" +
                           "Besonders zeitsparend in allen linken Reitern: Über die Buttons „📋 Übernehmen“ (oder im Spickzettel „Letzte Doku ins Blatt übernehmen“) fügst du einzelne Ereignisse, Vorbefunde, Medikamente oder frühere Einträge mit einem Klick rechts in dein Blatt ein. Der Text wird dabei nicht markiert und der Cursor springt automatisch in die nächste Zeile darunter – du kannst sofort weiterschreiben!",
                    Example = "Klick auf „📋 Übernehmen“ bei einem Eintrag links:\n→ Baustein landet im Blatt rechts + Cursor blinkt direkt in der neuen Zeile darunter."
                },
                new UltraTourStep
                {
                    Target = "treat:sheet",
                    Icon = "✍\uFE0F",
                    Title = "5. Rechts: Dein „Leeres Blatt“ mit Bausteinen & Diktat",
                    Text = "Rechts arbeitest du auf einem freien Blatt wie auf einem Notizblock – unterstützt durch clevere Werkzeuge:\n" +
                           "• Schnell-Bausteine: Ein Klick auf „+ Anamnese / Verlauf“, „+ Befund / Status“, „+ Therapie / Behandlung“ oder „+ Procedere / Empfehlung“ fügt sofort eine saubere Überschrift mit Aufzählungspunkt ein.\n" +
                           "• 🎙\uFE0F Offline-Diktat: Über „Diktieren“ sprichst du deine Notizen einfach ein – die lokale KI-Spracherkennung wandelt sie direkt in Text um.\n" +
                           "• Datumswahl: Oben rechts stellst du das Behandlungsdatum ein (standardmäßig heute).",
                    Example = "Tipp: Klickst du irgendwo in den freien Bereich des Blatts, wird jede Textmarkierung sofort aufgehoben und der Cursor ans Ende gesetzt."
                },
                new UltraTourStep
                {
                    Target = "treat:convert",
                    Icon = "📖",
                    Title = "6. In Dokumentation oder Notiz umwandeln",
                    Text = "Am Ende der Behandlung entscheidest du unten rechts mit einem einzigen Klick, wie dein geschriebenes Blatt in der Patientenakte gespeichert werden soll:\n" +
                           "• 📖 In neue Dokumentation umwandeln: Speichert deinen Text als offiziellen Dokumentationseintrag zum gewählten Behandlungsdatum (oder hängt ihn als Abschnitt an, falls für diesen Tag bereits eine Doku existiert).\n" +
                           "• 🗒\uFE0F In Notiz umwandeln: Speichert den Text als freie Patienten-Notiz.\n\n" +
                           "Die linke Seite (und die Hauptakte im Hintergrund) aktualisiert sich dabei sofort automatisch!",
                    Example = "Nach dem Klick auf „In neue Dokumentation umwandeln“:\n→ Eintrag erscheint sofort links unter „📖 Doku“ & im „📋 Spickzettel“."
                },
                new UltraTourStep
                {
                    Target = "treat:tabletbtn",
                    Icon = "📱",
                    Title = "7. Der Move: Live-Spiegelung aufs Tablet (iPad & Android)",
                    Text = "Du möchtest dich während der Behandlung entspannt mit dem iPad oder einem Android-Tablet zum Patienten setzen, gemeinsam in den NaturaTrack-Zeitstrahl schauen oder mit Tastatur bzw. Stift (z. B. Apple Pencil Kritzel-Funktion) auf dem Tablet mitschreiben?\n\n" +
                           "Ein Klick oben rechts auf „📱 Auf Tablet spiegeln (QR-Code)“ startet die Direkt-Spiegelung – komplett ohne App-Installation!",
                    Example = "Funktioniert mit jedem modernen Tablet:\niPad (Safari) · Android-Tablet (Chrome) · Surface / Notebook im gleichen WLAN"
                },
                new UltraTourStep
                {
                    Target = "treat:tabletpopup",
                    Icon = "🔒",
                    Title = "8. 100 % DSGVO-konform per QR-Code im lokalen WLAN",
                    Text = "So einfach und sicher funktioniert die Tablet-Spiegelung:\n" +
                           "1. Kamera-App am iPad oder Tablet öffnen und den QR-Code scannen.\n" +
                           "2. Der komplette Behandlungs-Arbeitsplatz (Split-Screen, Vollbild-Umschalter, alle 6 Akten-Reiter & das leere Blatt) öffnet sich sofort live im Browser.\n" +
                           "3. Echtzeit-Sync in beide Richtungen: Was du am Tablet tippst, übernimmst oder als Doku/Notiz speicherst, ist sofort live am PC sichtbar – und umgekehrt!\n\n" +
                           "🔒 Warum 100 % DSGVO-konform?\nEs werden keinerlei Patientendaten ins Internet oder in eine Cloud hochgeladen. Dein Praxis-PC stellt die Ansicht ausschließlich lokal in deinem eigenen Praxis-WLAN über einen kryptografischen Einmal-Schlüssel bereit (ohne Browser-Speicherung / No-Store). Sobald du das Fenster schließt, erlischt die Verbindung sofort.",
                    Example = "Hinweis beim allerersten Mal:\nFalls die Windows-Firewall die Verbindung im WLAN blockiert, gibt der Button „🛡\uFE0F WLAN-Port in Firewall freigeben“ unten im Fenster den lokalen Port mit einem Klick frei."
                },
                new UltraTourStep
                {
                    Target = "settings-hilfe-release",
                    Icon = "🎉",
                    Title = "Jederzeit unter „Release Notes“ & „Tutorials“ abrufbar",
                    Text = "Geschafft! Unter Einstellungen → Hilfe & Support kannst du diese Tour über „Release Notes“ (oder oben unter „Tutorials“) jederzeit noch einmal starten."
                }
            };
        }

        /// <summary>
        /// Returns the thirteen-step 9.3.3 tour. Unlike 9.3.12, these titles carry no step numbers,
        /// so steps can be reordered without editing titles. The intro text promises that a live
        /// example is shown when the patient has no active companion plan. This method only builds
        /// strings and does not inspect any patient, so that promise depends on whoever runs the
        /// tour. Six of the Targets share the "pt:begleiter" prefix, and a third colon-separated
        /// segment such as "BegleiterHeaderCard" names a specific card within that area.
        /// </summary>
        private static List<UltraTourStep> BuildReleaseNotesTour_9_3_3(bool isUltra)
        {
            // The list order is the tour order. It runs from the intro to the design settings, the
            // dashboard "Heute dran" button, the Spickzettel, and sending a therapy plan from the
            // "Erstellen" tab. Next come the Begleiter button, then its cards from top to bottom:
            // header, history bar, adherence, symptom diary, nutrition and uploads. The closing
            // step is last. As in the other two tours, the closing step sets no Example.
            return new List<UltraTourStep>
            {
                new UltraTourStep
                {
                    // The version string "9.3.3" appears as literal text in this Title, in the
                    // Example header and in the closing step's Text, as well as in the method
                    // name. A version bump or copy of this tour has to change all four places,
                    // since nothing derives them from one value. The names, times and dates used
                    // in later Examples, such as the dashboard pills and the plan-history dates,
                    // are fixed sample text, not data read from the practice database.
                    Target = "",
                    Icon = "🚀",
                    Title = "Neu in Version 9.3.3: Therapie-Begleiter, Spickzettel & 10 Farbwelten",
                    Text = "Willkommen zur Tour durch das große Update 9.3.3! Wir zeigen dir die 10 neuen Farbwelten, das Tages-Briefing „Heute dran“ & den 10-Sekunden-Spickzettel sowie ausführlich das neue Highlight für deine Patientenbetreuung: den interaktiven Therapie-Begleiter fürs Smartphone.\n\n" +
                           "Falls beim ausgewählten Patienten noch kein aktiver Begleiter hinterlegt ist, blenden wir für diese Tour automatisch ein Live-Beispiel ein – deine echten Daten bleiben unverändert.",
                    Example = "Highlights in Version 9.3.3:\n" +
                              "• 📱 Interaktiver Therapie-Begleiter fürs Smartphone (Einnahme-Checkliste, Symptom- & Ernährungstagebuch, Befund-Upload mit OCR & PDF-Bericht)\n" +
                              "• 📋 „Heute dran“ auf dem Dashboard & „10-Sekunden-Spickzettel“ in der Patientenakte\n" +
                              "• 🎨 10 wählbare Farbwelten (kombinierbar mit Hell- & Dunkelmodus) & modernisiertes Praxis-Design"
                },
                new UltraTourStep
                {
                    Target = "settings-design",
                    Icon = "🎨",
                    Title = "Einstellungen → Design: 10 Farbwelten für deine Praxis",
                    Text = "Unter Einstellungen → Design & Branding kannst du unter „Farbwelt (Software)“ jetzt aus 10 abgestimmten Farbwelten wählen – von Natura Grün, Mint & Eukalyptus, Nordic Ocean und Warm Terracotta über Royal Berry, Pink & Rosé und Lila & Violett bis hin zu Edle Grautöne, Anthrazit & Bronze sowie Schwarz & Gold.\n\n" +
                           "Jede Farbwelt lässt sich frei mit dem Hell- oder Dunkelmodus kombinieren. Buttons, Kalender/Datumsauswahl, Akzente und dezente Scrollbalken passen sich sofort in der gesamten Software an.",
                    Example = "Auswählbare Farbwelten:\n" +
                              "🌿 Natura Grün · 🌱 Mint & Eukalyptus · 🌊 Nordic Ocean · 🏺 Warm Terracotta · 🍷 Royal Berry · 🌸 Pink & Rosé · 💜 Lila & Violett · 🪨 Edle Grautöne · 🏛 Anthrazit & Bronze · ✨ Schwarz & Gold"
                },
                new UltraTourStep
                {
                    Target = "dashboard-today",
                    Icon = "📋",
                    Title = "Neu auf dem Dashboard: „Heute dran“",
                    Text = "Auf dem Dashboard findest du oben rechts in der Kachel „Kommende Termine“ den neuen Button „📋 Heute dran“. Ein Klick öffnet dein Tages-Briefing: Oben in der Schnellwechsler-Leiste siehst du alle heutigen Termine chronologisch als anklickbare Pills mit Uhrzeit und Namen – und blätterst mit einem Klick oder über die Pfeiltasten ◀ / ▶ direkt von Patient zu Patient durch deinen Praxistag.",
                    Example = "Ideal zur schnellen Vorbereitung morgens oder zwischen zwei Terminen:\n09:00 Maria Muster  →  10:30 Thomas Beispiel  →  14:00 Sabine Test"
                },
                new UltraTourStep
                {
                    Target = "pt:spickzettel",
                    Icon = "⚡",
                    Title = "Der 10-Sekunden-Spickzettel in der Patientenakte",
                    Text = "Direkt neben dem Patientennamen öffnet der Button „📋 Spickzettel“ jederzeit das kompakte 2×2-Kurz-Briefing vor der Behandlung:\n" +
                           "• Oben links: CAVE / Warnhinweise, Haupt- & Nebenbeschwerden sowie offene Rechnungen oder Entwürfe.\n" +
                           "• Oben rechts: Offene Patienten-To-Dos (direkt abhakbar + Schnelleingabe per Enter) & der letzte Dokumentationseintrag.\n" +
                           "• Unten links: Auffällige Labor- & Vitalwerte (Kritisch & Suboptimal auf einen Blick).\n" +
                           "• Unten rechts: Aktive Medikation, eigene Tinkturen, letzter Therapieplan sowie direkt der Schnellzugriff auf die „📊 Begleiter-Zusammenfassung / PDF“!\n\n" +
                           "Unten im Spickzettel-Fenster springst du per Direkt-Button sofort in den gewünschten Reiter.",
                    Example = "Tipp: Du kannst im Spickzettel To-Dos direkt abhaken und dir mit einem Klick die komplette Auswertung des Smartphone-Begleiters anzeigen lassen."
                },
                new UltraTourStep
                {
                    Target = "pt:erstellen:plan",
                    Icon = "📱",
                    Title = "Vom Therapieplan aufs Smartphone: „Als Begleiter senden“",
                    Text = "Im Reiter „Erstellen“ öffnest du wie gewohnt den Therapieplan-Generator (oder wählst links im scrollbaren Verlauf einen gespeicherten Plan). Dort findest du den neuen Button „📱 Als Begleiter senden“:\n" +
                           "• Dein Patient erhält seinen Therapieplan als interaktive Web-App direkt aufs Smartphone – ohne App-Store-Installation oder Registrierung.\n" +
                           "• Der Zugang ist durch einen persönlichen Link (oder QR-Code zum Abscannen in der Praxis) plus 6-stelligen PIN und Ende-zu-Ende-Verschlüsselung geschützt.\n" +
                           "• Praktisch: Bearbeitest du denselben Plan später oder klickst erneut auf „Teilen“, bleiben Link und PIN für den Patienten unverändert!",
                    Example = "So kommt der Begleiter aufs Handy:\n" +
                              "1. Im Therapieplan-Generator auf „📱 Als Begleiter senden“ klicken\n" +
                              "2. Patient scannt den QR-Code oder erhält Link + PIN per 1-Klick-E-Mail\n" +
                              "3. Auf dem Smartphone öffnet sich sofort die tägliche Checkliste (Morgens · Mittags · Abends · Nachts · Allgemein)"
                },
                new UltraTourStep
                {
                    Target = "pt:begleiter",
                    Icon = "🔔",
                    Title = "Der neue Button „📱 Begleiter“ oben in der Patientenakte",
                    Text = "Oben rechts in der Patientenakte – direkt neben dem Spickzettel – findest du den neuen hervorgehobenen Button „📱 Begleiter“ (Ultra). Ein Klick öffnet das Begleiter-Dashboard deines Patienten.\n\n" +
                           "Ist ein Begleiter-Plan aktiv, zeigt der Button einen kleinen Status-Punkt. Sobald der Patient von unterwegs einen neuen Laborbefund oder ein Foto hochlädt, erscheint direkt am Button ein farbiger Zähler-Badge (und zusätzlich eine Meldung im Notification Centre deiner Glocke oben rechts).",
                    Example = "Anzeige am Kopfzeilen-Button bei neuem Patienten-Upload:\n📱 Begleiter • [1]  →  Ein Blick zeigt sofort, dass eine neue Datei zur Prüfung bereitliegt."
                },
                new UltraTourStep
                {
                    Target = "pt:begleiter:BegleiterHeaderCard",
                    Icon = "📌",
                    Title = "Kompakte Kopfleiste: Kennzahlen, Teilen, Sync & PDF-Bericht",
                    Text = "Die obere Steuerleiste im Begleiter bleibt beim Scrollen immer fest im Blick. Hier siehst du den Titel des aktiven Therapieplans, den aktuellen PIN, die Restgültigkeit sowie direkt die drei Kennzahlen (14-Tage-Treue, Heute erledigt & Letzter Sync).\n\n" +
                           "Rechts stehen dir drei zentrale Aktionen zur Verfügung:\n" +
                           "• „Auswertung / PDF“: Öffnet die Gesamtauswertung des aktuellen Begleiters (auch als PDF druck-/speicherbar).\n" +
                           "• „Sync“: Ruft sofort alle neuen Einnahme-Häkchen, Symptom-Check-ins, Ernährungsdaten und Uploads vom Server ab.\n" +
                           "• „QR-Code / PIN / Link“: Zeigt dir jederzeit erneut QR-Code, Link und PIN oder versendet die Zugangsdaten per E-Mail.",
                    Example = "Hinweis: Auch wenn der Patient auf dem Smartphone nur sein Ernährungstagebuch oder einen Symptom-Check-in speichert, wird dies sofort mit SolreTo synchronisiert."
                },
                new UltraTourStep
                {
                    Target = "pt:begleiter:BegleiterHistoryBar",
                    Icon = "🗂\uFE0F",
                    Title = "Plan-Verlauf (Archiv) & Zugangs-Gültigkeit steuern",
                    Text = "Was passiert, wenn du nach einigen Wochen einen neuen Therapieplan (z. B. Phase 2) erstellst und an den Begleiter sendest?\n" +
                           "• Der bisherige Plan geht nicht verloren, sondern wird samt allen Einnahme-Häkchen, Symptom-Werten und Tagebucheinträgen automatisch im „Plan-Verlauf“ archiviert!\n" +
                           "• Über das Auswahlfeld „Plan-Verlauf“ wechselst du jederzeit zwischen dem aktuellen Plan und früheren Therapiephasen hin und her.\n" +
                           "• Rechts daneben legst du die Zugangs-Gültigkeit fest (14, 30, 60, 90, 180 Tage oder Unbegrenzt), verlängerst sie mit einem Klick oder sperrst den Smartphone-Zugang über „Sperren“ sofort.",
                    Example = "Beispiel Plan-Verlauf:\n🟢 Aktuell: Darmsanierung & Mikronährstoff-Aufbau (seit 06.10.2026)\n🕓 Archiv: Phase 1: Entlastung & Ausleitung (21.08.2026 – 05.10.2026)"
                },
                new UltraTourStep
                {
                    Target = "pt:begleiter:BegleiterAdherenceCard",
                    Icon = "📊",
                    Title = "14-Tage Einnahme-Rückblick, 4-Tageszeit-Felder & „Plan bearbeiten“",
                    Text = "In der Kachel „14-Tage Einnahme-Rückblick & Präparate“ siehst du oben im kompakten 14-Tage-Grid für jeden Tag auf einen Blick, wie viele Positionen abgehakt wurden (inkl. Tooltip mit allen eingenommenen Mitteln).\n\n" +
                           "Darunter zeigt dir die Präparate-Auswertung pro Mittel vier sich selbst füllende Prozent-Felder (🌅 Morgens · ☀\uFE0F Mittags · 🌙 Abends · 🌌 Nachts). Möchtest du ein vergessenes Präparat ergänzen oder die Dosierung ändern, öffnet „✏\uFE0F Plan bearbeiten“ oben rechts direkt den Therapieplan-Generator – Link und PIN des Patienten bleiben beim Aktualisieren unverändert!",
                    Example = "Übersichtlich ohne Balken-Flut:\nPro Mittel 1 Zeile mit 4 selbstfüllenden Tageszeit-Feldern (🌅 Morgens | ☀\uFE0F Mittags | 🌙 Abends | 🌌 Nachts)."
                },
                new UltraTourStep
                {
                    Target = "pt:begleiter:BegleiterDiaryCard",
                    Icon = "📈",
                    Title = "Symptom-Tagebuch („Wie geht’s dir heute?“) & eigene Kategorien",
                    Text = "Du legst individuell pro Patient fest, welche Symptome oder Wohlbefindens-Faktoren er auf seinem Smartphone täglich von 1 bis 10 bewertet:\n" +
                           "• Wähle aus 10 Vorlagen (z. B. ⚡ Energie & Antrieb, 😴 Schlafqualität, 🌿 Bauchgefühl / Verdauung, 🤕 Kopfschmerzen, 🌸 Hautbild, 🧘 Stresslevel) oder tippe ein ganz eigenes Thema ein.\n" +
                           "• Darunter berechnet SolreTo für jede Kategorie automatisch die Verlaufskachel (aktueller Wert, Veränderung zum vorherigen Eintrag und Verlaufskette).\n" +
                           "• Einzelne Check-ins samt Freitext-Notiz übernimmst du mit einem Klick auf das runde Buch-Symbol direkt in die Akten-Dokumentation.",
                    Example = "Automatische Trend-Kachel:\n🌿 Bauchgefühl / Verdauung:  9 / 10 (↑ +4)   ·   Verlauf: 5 → 7 → 8 → 9"
                },
                new UltraTourStep
                {
                    Target = "pt:begleiter:BegleiterNutritionCard",
                    Icon = "🥗",
                    Title = "Ernährungs- & Trink-Tagebuch sowie PDF-Zusammenfassung",
                    Text = "Auf dem Smartphone kann dein Patient täglich seine Trinkmenge (per Klick auf die Wasser-Gläser à 250 ml) sowie Frühstück, Mittagessen, Abendessen, Snacks und die Bekömmlichkeit eintragen. Hier siehst du alle Einträge übersichtlich mit Trinkmenge in Litern und übernimmst sie bei Bedarf per Klick in die Akte.\n\n" +
                           "Highlight für die Besprechung: Über „Auswertung / PDF“ (oben in der Kopfleiste oder direkt im 10-Sekunden-Spickzettel) öffnest du eine strukturierte Gesamtauswertung des aktuellen Begleiters und erstellst daraus mit einem Klick ein edles PDF!",
                    Example = "Zwei Wege zur Begleiter-Auswertung & PDF:\n1. Im Begleiter oben rechts auf „Auswertung / PDF“\n2. Im „10-Sekunden-Spickzettel“ unten in der Begleiter-Kapsel oder in der Kachel „Medikation & Therapieplan“"
                },
                new UltraTourStep
                {
                    Target = "pt:begleiter:BegleiterUploadsCard",
                    Icon = "📄",
                    Title = "Verschlüsselte Patienten-Uploads mit Vorschau & 1-Klick-OCR",
                    Text = "Dein Patient kann auf dem Smartphone über „Befund oder Foto an Praxis senden“ Laborbefunde (PDF/Foto), Arztbriefe oder Verlaufsfotos (z. B. Hautbild) auswählen, sieht vor dem Absenden direkt eine Vorschau und schickt die Datei Ende-zu-Ende verschlüsselt an deine Praxis.\n\n" +
                           "In SolreTo erhältst du sofort eine Meldung über die Glocke, siehst im Begleiter das Vorschaubild samt Kommentar und hast drei Möglichkeiten:\n" +
                           "• „Vorschau“ (oder Klick aufs Vorschaubild): Öffnet die entschlüsselte Datei direkt zur Ansicht.\n" +
                           "• „Per OCR ins Laborblatt“: Prüft den Befund im OCR-Kontrollfenster, übernimmt die Werte ins Laborblatt und legt die Datei automatisch verschlüsselt unter „Dokumente“ ab.\n" +
                           "• „In Dokumente ablegen“: Speichert Fotos oder Berichte direkt verschlüsselt in der Dokumenten-Akte.",
                    Example = "Unterstützte Uploads:\nFotos (werden auf dem Smartphone automatisch optimiert) & PDF-Dokumente bis 20 MB – übertragen in sicheren, verschlüsselten Paketen."
                },
                new UltraTourStep
                {
                    Target = "settings-hilfe-release",
                    Icon = "📖",
                    Title = "Jederzeit unter „Release Notes“ abrufbar",
                    Text = "Unter Einstellungen → Hilfe & Support → „Release Notes“ kannst du alle Neuerungen aus Version 9.3.3 in Ruhe nachlesen und sowohl diese Tour als auch frühere Update-Touren jederzeit erneut starten!"
                }
            };
        }

        /// <summary>
        /// Returns the seven-step 9.2.5 tour, the only one of the three whose output depends on
        /// isUltra. The steps go from the intro to the "pt:labor" tab and then through four
        /// "pt:labor:" sub-targets in on-screen workflow order: import button, toolbar card,
        /// comparison card and legend filter bar. A closing step points users to the written
        /// release notes. Titles carry no step numbers, so steps can be reordered without
        /// renumbering.
        /// </summary>
        private static List<UltraTourStep> BuildReleaseNotesTour_9_2_5(bool isUltra)
        {
            // Chooses the security bullet for the intro Example. With isUltra true, it describes
            // session and database isolation for the Ultra team account. With isUltra false, it
            // describes separating live data, backups and demo mode, plus stability. Both strings
            // begin with "• " to match the neighbouring bullets and end without a newline, because
            // the interpolated template puts "\n" on both sides of the insertion point.
            string securityBullet = isUltra
                ? "• Sicherheitspatches: Strikte Sitzungs- und Datenbank-Isolation zwischen deinem Ultra-Teamkonto, lokalen Backups und dem Sandbox-/Demomodus"
                : "• Sicherheitspatches: Strikte Trennung zwischen deinem Live-Datenbestand, Backups und dem Sandbox-/Demomodus sowie verbesserte Stabilität";

            // The numbers inside these step texts are fixed strings and are not computed here.
            // Examples are the vitamin D case converting 120 nmol/l to 48,0 ng/ml and the ferritin
            // ranges 15–150 and 70–120 ng/ml. If the import or colour rules elsewhere change,
            // these examples will not follow automatically. The numbers use German decimal commas,
            // matching the rest of the user-facing text.
            return new List<UltraTourStep>
            {
                new UltraTourStep
                {
                    // The Example uses string interpolation so that securityBullet becomes the
                    // second bullet line. For isUltra true, the result is the header "Highlights
                    // in Version 9.2.5:", then the optics bullet, then the Ultra isolation bullet,
                    // then the "Labor & Werte" bullet, then the release-notes bullet. That gives
                    // four bullet lines in total, and only the second one differs between the two
                    // cases. The version number is literal here, as in the 9.3.3 tour.
                    Target = "",
                    Icon = "🚀",
                    Title = "Neu in SolreTo: Optik, Sicherheit & Laborwerte",
                    Text = "Willkommen zur interaktiven Tour durch das neue Update! Neben spürbaren optischen Verfeinerungen (wie der modernisierten Datumsauswahl, klar gegliederten Eingabefeldern ohne abgeschnittene Texte und einem sanfteren PDF-Design) enthält dieses Update wichtige Sicherheitspatches für deine Praxisdaten sowie das neue Modul „Labor & Werte“ mit automatischer Befund-Erkennung.\n\nFalls beim ausgewählten Patienten noch keine Laborwerte hinterlegt sind, blenden wir für diese Tour automatisch ein Beispiel ein – deine echten Daten bleiben unverändert.",
                    Example = $"Highlights in Version 9.2.5:\n• Optische Verbesserungen (neue Kalender-/Datumsauswahl, aufgeräumte Ansichten & edles PDF-Design)\n{securityBullet}\n• Neuer Reiter „Labor & Werte“ mit automatischem PDF-/Foto-Scan & Einheiten-Umrechnung\n• Neue schriftliche Release-Notes-Übersicht mit abrufbaren Touren"
                },
                new UltraTourStep
                {
                    Target = "pt:labor",
                    Icon = "🧪",
                    Title = "Der neue Reiter „Labor & Werte“",
                    Text = "In der Patientenakte findest du direkt hinter „NaturaTrack“ den neuen Reiter „Labor & Werte“ (ab Premium). Hier dokumentierst du Blut-, Speichel- und Stuhlbefunde übersichtlich im zeitlichen Verlauf – und stellst dem klassischen Labor-Normbereich deinen ganzheitlichen Optimalbereich gegenüber.",
                    Example = "Position in der Patientenakte:\n… → Anamnese → NaturaTrack → Labor & Werte"
                },
                new UltraTourStep
                {
                    Target = "pt:labor:LabImportButton",
                    Icon = "📄",
                    Title = "Laborbefunde automatisch einlesen (PDF & Bild)",
                    Text = "Über den Button „Befund einlesen (PDF/Bild)“ – oder einfach per Drag & Drop direkt in den Labor-Reiter – liest du Laborbefunde automatisch ein. SolreTo verarbeitet sowohl ein- und mehrseitige PDF-Befunde als auch Fotos oder Scans lokal auf deinem PC, erkennt Parameter, Messwerte, Einheiten, Normbereiche sowie das Befunddatum und zeigt dir alles vorab in einem übersichtlichen Vorschau-Fenster zur Prüfung an.",
                    Example = "Ablauf:\n1. PDF oder Foto auswählen (oder per Drag & Drop hineinziehen)\n2. Erkannte Werte & Datum im Vorschau-Dialog prüfen\n3. Mit einem Klick in die Verlaufstabelle übernehmen"
                },
                new UltraTourStep
                {
                    Target = "pt:labor:LabToolbarCard",
                    Icon = "🔄",
                    Title = "Einheiten-Umrechnung, Vorlagen & eigene Werte",
                    Text = "Was passiert, wenn zwei Labore denselben Wert in unterschiedlichen Einheiten liefern (z. B. Vitamin D einmal in ng/ml und einmal in nmol/l) oder Sonderzeichen wie „µg/l“ verwendet werden?\n• SolreTo erkennt abweichende Einheiten automatisch und fragt dich vor der Übernahme: Auf Wunsch werden Wert und Normbereich direkt passend umgerechnet – oder als separate zweite Zeile angelegt.\n• Über die 1-Klick-Vorlagen links (z. B. „Mikronährstoffe & Vitamine“ oder „Schilddrüse komplett“) oder die Eingabezeile darunter kannst du jederzeit auch manuell Parameter und neue Messdatum-Spalten anlegen.",
                    Example = "Beispiel Einheiten-Abgleich:\nBisher in Tabelle: 25-OH-Vitamin D3 in ng/ml\nNeuer Befund liefert: 120 nmol/l\n→ Rückfrage beim Import: Automatisch in 48,0 ng/ml umrechnen oder als zweite Zeile anlegen"
                },
                new UltraTourStep
                {
                    Target = "pt:labor:LabComparisonCard",
                    Icon = "🚦",
                    Title = "Vorher/Nachher-Vergleich & Ampelsystem",
                    Text = "In der Vergleichstabelle siehst du alle Messzeitpunkte nebeneinander. Jeder eingegebene Messwert wird automatisch mit Labor-Norm und ganzheitlichem Optimalbereich abgeglichen und farbig markiert:\n• Grün (✓): Wert liegt im ganzheitlichen Optimalbereich.\n• Gelb (↓/↑): Wert liegt zwar noch in der klinischen Labor-Norm, aber außerhalb des Optimalbereichs (Graubereich).\n• Rot (↓/↑): Wert liegt außerhalb des Labor-Normbereichs.\nNorm- und Optimalbereiche kannst du bei Bedarf direkt in der Zeile individuell anpassen.",
                    Example = "Ferritin (Labor-Norm 15–150 · Optimal 70–120 ng/ml):\n• 12,0 ng/ml → Rot ↓ (unter Labor-Norm)\n• 24,0 ng/ml → Gelb ↓ (in Labor-Norm, aber unter Optimalbereich)\n• 85,0 ng/ml → Grün ✓ (im Optimalbereich)"
                },
                new UltraTourStep
                {
                    Target = "pt:labor:LabLegendFilterBar",
                    Icon = "🟢",
                    Title = "Grüne Werte ausblenden & PDF-Verlaufsbogen",
                    Text = "Bei umfangreichen Befunden möchtest du oft nur die auffälligen Werte besprechen: Klicke – genau wie im NaturaTrack – einfach auf das grüne Feld „✓ Grün: Im ganzheitlichen Optimalbereich“ in der Legende oder setze rechts das Häkchen „Grüne Werte ausblenden“. Dadurch werden alle optimalen Parameter sofort ausgeblendet.\n\nDer Clou: Wenn du anschließend oben rechts auf „Labor-Verlaufsbogen (PDF)“ klickst, wird dieser Filter automatisch auch auf dem Patienten-PDF übernommen!",
                    Example = "Optionen für den PDF-Verlaufsbogen:\n☑ Grüne Werte ausblenden (zeigt in Tabelle & PDF nur gelbe/rote Befunde)\n☑ Optimalbereich auf PDF drucken\n☑ Therapeuten-Notiz auf PDF drucken"
                },
                new UltraTourStep
                {
                    Target = "settings-hilfe-release",
                    Icon = "📖",
                    Title = "Neu: Schriftliche Release Notes & Touren nachholen",
                    Text = "Unter Einstellungen → Hilfe & Support → „Release Notes“ öffnet sich ab sofort eine schriftliche Übersicht aller Updates. Dort kannst du jede Änderung in Ruhe nachlesen und bei Bedarf sowohl diese Tour als auch frühere Touren (z. B. zu Medikamenten, Rezepturen, QR-Codes & Google-Kalender) jederzeit per Klick noch einmal starten, falls du etwas verpasst hast!"
                }
            };
        }
    }
}
