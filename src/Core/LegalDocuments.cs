/*
 * Serves three fixed German legal texts and picks one by a short type key. The texts are terms of
 * use with a licence agreement, a data processing agreement under Art. 28 GDPR, and a privacy
 * statement. GetDocument compares the key against exactly three literals and returns a tuple of a
 * .txt filename and the matching public static field. Every other key, null included, gets a
 * generic filename with empty content. The fields are readonly and set once during type
 * initialization, so nothing changes between calls. The texts cite each other's sections, so
 * changing the wording or numbering of one often needs matching changes in another.
 */
namespace PraxismanagerV2.Core;

/// <summary>
/// Declared static, so it cannot be instantiated or inherited, and every member is reached through
/// the type name. Its only data are the three readonly string fields, and no member assigns
/// anything after initialization, so concurrent callers have nothing to change. The first access to
/// any of these static fields, whether direct or through GetDocument, runs the type initializer.
/// The initializer assigns all three fields in the order they are declared, so GetDocument never
/// sees one of them unassigned.
/// </summary>
public static class LegalDocuments
{
    /// <summary>
    /// Maps a document key to a (filename, content) pair. It compares the key in turn against the
    /// literals EULA, AVV and PRIVACY and returns at the first match. The string == operator
    /// compares ordinally and case-sensitively and accepts null. So "eula", "EULA " and null miss
    /// every check and reach the fallback instead of throwing. The tuple element names let callers
    /// read result.filename and result.content. Because the three keys differ, the order of the
    /// checks never changes a result. Example: GetDocument("PRIVACY") returns the privacy filename
    /// paired with the PrivacyText field itself.
    /// </summary>
    public static (string filename, string content) GetDocument(string docType)
    {
        // Only the exact, upper-case key EULA selects the terms-of-use and licence text. The
        // content returned is the EulaText field's own reference, not a copy. Strings are
        // immutable, so a caller cannot alter what later calls receive, even though every call
        // shares the same instance.
        if (docType == "EULA") return ("SolreTo_AGB_EULA.txt", EulaText);
        // The exact key AVV selects the data processing agreement. Its parties block holds the
        // customer's practice name and address as bracketed placeholders. This method returns them
        // unfilled, so any substitution has to be done on the returned string by whoever needs a
        // completed document.
        if (docType == "AVV") return ("SolreTo_AVV_Hinweis.txt", AvvText);
        // PRIVACY is the last recognised key. A check for a further document must be placed before
        // the final return, because that return is unconditional and anything written after it
        // would be unreachable.
        if (docType == "PRIVACY") return ("SolreTo_Datenschutz.txt", PrivacyText);
        // Fallback for every unmatched key, including null, wrong case and surrounding spaces. It
        // returns a generic .txt filename and an empty string rather than null, and throws no
        // exception. A caller can therefore test content.Length without a null check, but can only
        // recognise an unknown key by the empty content or the generic name. Example:
        // GetDocument("Privacy") lands here, because the comparison with "PRIVACY" is
        // case-sensitive.
        return ("SolreTo_Dokument.txt", "");
    }

    /// <summary>
    /// Verbatim literal: backslashes stay ordinary characters, and line breaks in the source become
    /// line breaks in the string, CR LF or LF depending on how the source file is saved. An ASCII
    /// double quote inside it would end the literal unless written twice; the typographic „ “ marks
    /// used here need no doubling. The text runs in numbered sections 1 to 12 and refers to its own
    /// sections: ordering in § 3, and 5.2 for data-loss liability. It also refers to Annex 1 No. 4
    /// of the AVV text for the 90-day cloud export period. Its seat limit of 10 workstations and
    /// its 2 GB storage and 100 SMS quotas each appear in both 1.5 b) and 6, and the seat limit
    /// also appears in 2.1, so these figures must agree.
    /// </summary>
    public static readonly string EulaText = @"ALLGEMEINE NUTZUNGSBEDINGUNGEN UND LIZENZVEREINBARUNG (AGB / EULA)
Stand: 24.11.2026

Diese Vertragsbedingungen zur Softwareüberlassung (die „EULA“) gelten für alle Verträge zwischen der Beispiel Software Erika Muster, Musterweg 1, 12345 Musterstadt, Deutschland („ANBIETERIN“) und dem „KUNDEN“ über die Überlassung und Nutzung der Software SolreTo einschließlich der zugehörigen Online-Module und der browserbasierten SolreTo Ultra Web-App („SOFTWARE“). Indem der KUNDE die SOFTWARE installiert, kopiert, herunterlädt, über den Browser darauf zugreift oder sie anderweitig verwendet, erklärt er sich mit den Bestimmungen dieses EULA einverstanden und ist an diese gebunden. Ist der KUNDE mit den Bestimmungen dieses EULA nicht einverstanden, ist er nicht berechtigt, die SOFTWARE zu installieren, zu verwenden oder darauf zuzugreifen.

1. Vertragsgegenstand und Systemarchitektur
1.1. Die SOFTWARE ist eine Praxismanagement-, Büroorganisations- und Fakturierungssoftware für Heilpraktiker, Therapeuten und Coaches. Sie umfasst die Desktop-Anwendung für Windows 10 und 11 (64-Bit) sowie – in der Edition ULTRA bei aktivierter Web-Freischaltung – ergänzend die plattformunabhängige, browserbasierte SolreTo Ultra Web-App (webapp.vendor.example) für aktuelle Desktop- und Mobilbrowser (Windows, macOS, Tablet, Smartphone). Sie unterstützt den KUNDEN insbesondere bei der Verwaltung von Praxis- und Patientenstammdaten, Terminen, Kursen, Dokumentationen sowie bei der Erstellung und Verwaltung von Rechnungen und offenen Posten.
1.2. Die SOFTWARE kann über autorisierte Vertriebskanäle (insbesondere über unseren Merchant of Record Paddle.com Market Limited, bei bestehenden Altverträgen über die Digistore24 GmbH oder als Download über die Website der ANBIETERIN) bezogen werden. Unabhängig vom gewählten Vertriebskanal gelten für die Nutzung der SOFTWARE zwischen KUNDEN und ANBIETERIN die Bestimmungen dieses EULA. Ergänzend gelten für Bestellprozess und Zahlungsabwicklung die Regelungen in § 3.
1.3. Gegenstand ist die zeitlich beschränkte Überlassung der SOFTWARE zur Nutzung beim KUNDEN für die Dauer des gewählten Lizenzzeitraums sowie – je nach gebuchter Edition (Basic, Premium oder Ultra) – die Bereitstellung optionaler Online- und Cloud-Zusatzmodule einschließlich der Ultra Web-App.
1.4. Der KUNDE ist allein dafür verantwortlich, dass seine technische Umgebung für den Einsatz der SOFTWARE geeignet ist. Der KUNDE stellt auf eigene Kosten die erforderliche Hardware, Betriebssysteme, aktuelle Webbrowser, Internetanbindung (für Online- und Web-Funktionen) und sonstige Infrastruktur bereit und sorgt für deren ordnungsgemäßen Betrieb und Wartung.
1.5. Datenhaltung nach Editionen:
a) Editionen BASIC und PREMIUM („On-Premise“): Die SOFTWARE arbeitet in diesen Editionen grundsätzlich lokal auf der Hardware des KUNDEN (Windows 10/11). Praxis- und Patientendaten werden lokal und verschlüsselt auf dem System des KUNDEN gespeichert. Optionale Online-Funktionen dienen der Lizenz- und Update-Prüfung sowie als verschlüsselte Transit-Schnittstellen auf deutschen Servern (insbesondere für die Web-Anamnese sowie – ab Edition PREMIUM – für den digitalen Versand und die elektronische Unterzeichnung von Behandlungsverträgen und Aufklärungsbögen). Die ANBIETERIN hat im regulären Betrieb keinen Klartext-Zugriff auf die lokalen Praxisdaten.
b) Edition ULTRA („Hybrid-Cloud, Mehrplatz & Web-App“): In der Edition ULTRA nutzt der KUNDE eine mandantenisolierte Cloud-Datenbank sowie einen clientseitig mit AES-256 verschlüsselten Cloud-Dokumentenspeicher auf zertifizierten Servern in Deutschland (Hetzner Online GmbH). Hierüber werden insbesondere der Mehrplatzbetrieb im Praxisteam (regulär bis zu 10 Arbeitsplätze), die browserbasierte SolreTo Ultra Web-App (webapp.vendor.example), das Online-Buchungsportal (Einzeltermine sowie Kurse/Gruppentermine), die digitale Vertragsverwaltung, der digitale Therapie-Begleiter für Patient:innen, Mahnwesen & unbarer Bankabgleich, automatisierte E-Mail- und SMS-Terminerinnerungen (regulär 100 SMS/Monat inklusive, 2 GB Cloud-Speicher inklusive; Zusatzpakete optional zubuchbar) sowie optionale Kalender- und Kommunikationsschnittstellen (z. B. Google Kalender, Microsoft 365 Business / Teams sowie – sofern freigeschaltet – Zoom) bereitgestellt. Für sämtliche Verarbeitungen personenbezogener Daten im Auftrag gilt ergänzend die Vereinbarung zur Auftragsverarbeitung (AVV) nach Art. 28 DSGVO.

1.6. Keine medizinische Entscheidungsstützung / Assistenzfunktionen / Keine Zahlungsabwicklung:
1.6.1. Die SOFTWARE ist ausschließlich als administratives Praxismanagement-, Dokumentations- und Fakturierungswerkzeug bestimmt. Sie stellt kein Medizinprodukt dar, bietet keine medizinische Entscheidungsstützung und gibt weder Diagnosen, Therapieempfehlungen noch Prognosen aus. Dies gilt ausdrücklich auch für unterstützende Assistenz-, Diktat-, Texterkennungs- (Labor-OCR) und organisatorische Hilfsfunktionen (z. B. Holi-Assistent): Sämtliche automatisch erkannten, vorstrukturierten oder vorgeschlagenen Inhalte sind vom KUNDEN vor Übernahme bzw. Verwendung stets eigenverantwortlich fachlich zu prüfen. Medizinische und therapeutische Entscheidungen erfolgen allein in eigener fachlicher Verantwortung des KUNDEN.
1.6.2. Die in der SOFTWARE enthaltene Rechnungs- und Buchhaltungsfunktion dient ausschließlich der Erstellung von Abrechnungsdokumenten und der internen Übersicht offener Posten für die eigene Buchhaltung des KUNDEN. Die SOFTWARE bietet keinerlei Zahlungsabwicklung (Payment Processing), Geldtransfer oder Finanzdienstleistungen zwischen dem KUNDEN und dessen Patient:innen/Klient:innen an.

1.7. Ausschließlich unbare Abrechnung / Kein Kassensystem (KassenSichV):
1.7.1. Die SOFTWARE ist ausdrücklich KEIN elektronisches Aufzeichnungssystem mit Kassenfunktion im Sinne der KassenSichV / § 146a AO (keine TSE) und unterfällt nicht der DSFinV-K. Sie ist ausschließlich für unbare Zahlungswege (z. B. Überweisung, Kartenzahlung, SEPA-Lastschrift, PayPal) konzipiert und enthält kein elektronisches Kassenbuch und keine Funktionen zur Erfassung oder Verwaltung von Bargeschäften.
1.7.2. Sofern der KUNDE außerhalb der SOFTWARE Bargeld entgegennimmt, stellt er eine gesetzlich konforme Kassenführung (z. B. manuelle offene Ladenkasse mit täglichem Kassenbericht in Abstimmung mit seinem Steuerberater) vollständig eigenverantwortlich und außerhalb der SOFTWARE sicher.

2. Nutzungsrechte
2.1. Die ANBIETERIN räumt dem KUNDEN für die Dauer der vereinbarten und bezahlten Lizenzlaufzeit ein einfaches (nicht ausschließliches), nicht übertragbares und nicht unterlizenzierbares Recht ein, die SOFTWARE für eigene interne Praxiszwecke einzusetzen:
- In den Editionen BASIC und PREMIUM berechtigt die Lizenz zum Einsatz durch eine einzelne nutzende Person zur gleichen Zeit auf einem Windows-Endgerät (Einzelplatzlizenz).
- In der Edition ULTRA berechtigt die Lizenz zum Mehrplatzeinsatz innerhalb derselben Praxis über die integrierte rollenbasierte Benutzerverwaltung (Mitarbeiterkonten, regulär bis zu 10 Arbeitsplätze) sowie – bei aktivierter Web-Freischaltung – zum Zugriff über die SolreTo Ultra Web-App (webapp.vendor.example) im vertraglich vereinbarten Umfang.
2.2. Der KUNDE darf die lokal installierbare SOFTWARE nur vervielfältigen, soweit dies für die vertragsgemäße Installation und Datensicherung erforderlich ist. Urheberrechts- und Schutzvermerke dürfen nicht verändert oder entfernt werden.
2.3. Alle weitergehenden Rechte an der SOFTWARE verbleiben bei der ANBIETERIN. Dem KUNDEN ist es untersagt, die SOFTWARE über die gesetzlich zwingend zulässigen Fälle (§§ 69d, 69e UrhG) hinaus zu bearbeiten, zu dekompilieren, nachzukonstruieren (Reverse Engineering), zu vermieten, weiterzuverkaufen oder Dritten außerhalb der eigenen Praxis zugänglich zu machen.
2.4. Der KUNDE stellt durch geeignete Maßnahmen sicher, dass auch seine Mitarbeitenden diese Lizenzbedingungen einhalten, schützt sämtliche Zugangsdaten (insbesondere für die Ultra Web-App, idealerweise mittels Zwei-Faktor-Authentifizierung / 2FA) vor unbefugtem Zugriff und informiert die ANBIETERIN unverzüglich bei Kenntnis eines unbefugten Zugriffs auf Lizenz- oder Cloud-Zugangsdaten.

3. Bestellung und Zahlungsabwicklung über Paddle sowie Digistore24 (Bestandskunden)
3.1. Neubestellungen über Paddle: Der Bestellprozess und die Zahlungsabwicklung für Lizenzen, Abonnements und Zusatzpakete erfolgen über unseren autorisierten Online-Reseller und Merchant of Record Paddle.com Market Limited (Judd House, 18-29 Mora Street, London EC1V 8BT, Vereinigtes Königreich; „Paddle“). Paddle tritt bei diesen Bestellungen als Verkäufer/Reseller gegenüber dem KUNDEN auf, stellt die Rechnungen (inkl. etwaiger anfallender lokaler Umsatzsteuer/MwSt.) aus, wickelt die Zahlungen ab und bearbeitet Rückerstattungen. Es gelten ergänzend die Käuferbedingungen von Paddle (Paddle Buyer Terms: https://www.paddle.com/legal/checkout-buyer-terms) sowie die Datenschutzrichtlinie von Paddle (https://www.paddle.com/legal/privacy). Im Einklang mit den Paddle Buyer Terms gilt für Käufe über Paddle ein 14-tägiges Widerrufs- und Rückgaberecht (14-Day Refund Policy) ab Kaufdatum ohne Angabe von Gründen. Hinweis zum Anbieterstatus: Für etwaige Direktleistungen der ANBIETERIN (Beispiel Software Erika Muster) gilt die Kleinunternehmerregelung gemäß § 19 UStG.
3.2. Bestehende Verträge über Digistore24 (Bestandskunden): Soweit der KUNDE sein Abonnement bzw. seine Lizenz über den Zahlungs- und Vertriebspartner Digistore24 GmbH („Digistore24“) abgeschlossen hat, bleibt Digistore24 Vertragspartner für die Zahlungsabwicklung, Rechnungsstellung und Abonnementverwaltung gemäß den vereinbarten Allgemeinen Geschäftsbedingungen von Digistore24.
3.3. Dieser EULA regelt in beiden Fällen die Nutzungsrechte, Pflichten und Haftung bezüglich der SOFTWARE im Verhältnis zwischen KUNDEN und ANBIETERIN.

4. Gewährleistung
4.1. Dem KUNDEN ist bekannt, dass es nach dem Stand der Technik nicht möglich ist, komplexe Software für alle Anwendungs-, Browser- und Systemkonstellationen vollständig fehlerfrei bereitzustellen.
4.2. Die ANBIETERIN stellt die SOFTWARE in der jeweils aktuellen Vertragsfassung bereit und gewährleistet, dass sie bei vertragsgemäßem Einsatz im Wesentlichen den beschriebenen Funktionsumfang erfüllt.
4.3. Mängel werden nach Wahl der ANBIETERIN durch Nachbesserung (Patch/Update) oder Bereitstellung einer fehlerbereinigten Version behoben.
4.4. Der KUNDE meldet auftretende Mängel unverzüglich in nachvollziehbarer Form und unterstützt die Analyse in zumutbarem Umfang.
4.5. Keine Mängelansprüche bestehen bei Abweichungen infolge unsachgemäßer Nutzung, eigenmächtiger Änderungen durch den KUNDEN oder Einsatzes in nicht freigegebenen System- oder Browserumgebungen.
4.6. Die Gewährleistungsfrist gegenüber Unternehmern (§ 14 BGB) beträgt zwölf (12) Monate ab Bereitstellung; Schadensersatzansprüche nach § 5 sowie zwingende gesetzliche Ansprüche bleiben unberührt.

5. Haftungsbeschränkung
5.1. Bei Vorsatz und grober Fahrlässigkeit sowie bei Verletzung von Leben, Körper oder Gesundheit haftet die ANBIETERIN unbeschränkt nach den gesetzlichen Vorschriften.
5.2. Bei einfacher Fahrlässigkeit haftet die ANBIETERIN nur bei Verletzung einer wesentlichen Vertragspflicht (Kardinalpflicht); in diesem Fall ist die Haftung auf den vertragstypischen, vorhersehbaren Schaden begrenzt. Im Übrigen ist die Haftung bei einfacher Fahrlässigkeit ausgeschlossen. Die verschuldensunabhängige Haftung für bereits bei Vertragsschluss vorhandene Mängel (§ 536a Abs. 1 Alt. 1 BGB) wird ausgeschlossen.
5.3. Zwingende gesetzliche Haftungstatbestände (z. B. Produkthaftungsgesetz, Arglist) bleiben unberührt.
5.4. Datensicherung & Master-Passwort: Für Datenverluste haftet die ANBIETERIN im Rahmen von Ziff. 5.2 nur auf den Aufwand, der bei ordnungsgemäßer und regelmäßiger Datensicherung durch den KUNDEN zur Wiederherstellung erforderlich gewesen wäre. Der KUNDE ist verpflichtet, regelmäßige eigene Backups anzulegen und sein Master-Passwort bzw. Wiederherstellungsschlüssel sicher aufzubewahren. Aufgrund der starken Verschlüsselung kann die ANBIETERIN lokal verschlüsselte Daten bei Verlust des Master-Passworts technisch nicht wiederherstellen.
5.5. Buchhaltung & Steuerrecht: Die ANBIETERIN erbringt keine Steuer- oder Rechtsberatung und haftet nicht für steuerliche Nachteile aufgrund fehlerhafter Buch- oder Kassenführung des KUNDEN.
5.6. Die vorstehenden Haftungsbeschränkungen gelten gleichermaßen zugunsten der gesetzlichen Vertreter, Mitarbeitenden und Erfüllungsgehilfen der ANBIETERIN.

6. Vergütung und Leistungskontingente
Die Nutzung der SOFTWARE erfolgt im Rahmen eines Abomodells gemäß den bei Bestellung ausgewiesenen Tarifen (Abrechnung über Paddle bzw. bei bestehenden Altverträgen über Digistore24), derzeit regulär:
- Basic: monatlich 29,99 €, jährlich 290,00 €, 2 Jahre 580,00 € (1 Windows-Arbeitsplatz)
- Premium: monatlich 49,99 €, jährlich 500,00 €, 2 Jahre 950,00 € (1 Windows-Arbeitsplatz)
- Ultra: monatlich 99,99 €, jährlich 990,00 €, 2 Jahre 1.700,00 € (bis zu 10 Arbeitsplätze, inkl. Ultra Web-App, 2 GB Cloud-Speicher und 100 SMS/Monat; optionale Speicher- und SMS-Zusatzpakete gesondert zubuchbar)
Etwaige Aktions- oder Vorzugskonditionen ergeben sich aus der jeweiligen Bestellübersicht beim Checkout.

7. Laufzeit, Kündigung und Datenrückgabe
7.1. Das Nutzungsrecht beginnt mit Freischaltung bzw. Bereitstellung des Lizenzschlüssels und läuft für den gebuchten Abrechnungszeitraum (1 Monat, 1 Jahr oder 2 Jahre).
7.2. Kündigung:
a) Über Paddle abgeschlossene Abonnements können jederzeit in Textform – direkt über das Paddle-Kundenportal oder per E-Mail an info@vendor.example – mit Wirkung zum Ende des laufenden Abrechnungszeitraums gekündigt werden; anderenfalls verlängert sich das Abonnement jeweils um den gebuchten Zeitraum.
b) Für bestehende Altverträge über Digistore24 gelten die beim jeweiligen Vertragsschluss mit Digistore24 vereinbarten Laufzeiten, Kündigungsfristen und Kündigungswege (über Digistore24 bzw. in Textform).
7.3. Das Recht beider Parteien zur außerordentlichen Kündigung aus wichtigem Grund bleibt unberührt.
7.4. Kündigungen bedürfen der Textform (z. B. E-Mail oder Kündigungsfunktion im Kundenportal des Zahlungsabwicklers).
7.5. Nach Vertragsende schaltet die SOFTWARE (Desktop und Ultra Web-App) in den schreibgeschützten Lesemodus, sodass der KUNDE seine bestehenden Aufzeichnungen und Rechnungen im Rahmen seiner gesetzlichen Aufbewahrungspflichten weiterhin einsehen und exportieren kann. Für Cloud-Daten der Edition ULTRA gilt die 90-tägige Export- und anschließende Löschfrist gemäß Ziff. 4 der Anlage 1 zur AVV.

8. Softwarepflege, Updates, Verfügbarkeit und Drittanbieter-Schnittstellen
8.1. Während eines laufenden Abonnements stellt die ANBIETERIN Sicherheits- und Funktionsupdates für Desktop- und Web-Komponenten nach eigenem pflichtgemäßem Ermessen bereit.
8.2. Für die Online-Module und die SolreTo Ultra Web-App (webapp.vendor.example) strebt die ANBIETERIN eine hohe technische Verfügbarkeit im Jahresmittel an. Hiervon ausgenommen sind angekündigte oder aus dringenden Sicherheitsgründen erforderliche Wartungsfenster sowie Störungen, die außerhalb des Einflussbereichs der ANBIETERIN liegen (z. B. höhere Gewalt, Störungen beim Internetzugang des KUNDEN oder bei externen Drittanbietern).
8.3. Soweit der KUNDE optionale Schnittstellen zu Drittanbietern aktiviert (insbesondere Google Kalender, Microsoft 365 Business / Microsoft Teams / Exchange oder – sofern freigeschaltet – Zoom), setzt dies ein eigenes Konto des KUNDEN beim jeweiligen Drittanbieter voraus. Die Verfügbarkeit und Funktionsweise dieser externen APIs richten sich ergänzend nach den Bedingungen des jeweiligen Drittanbieters.

9. Datenschutz und Auftragsverarbeitung
9.1. Soweit die ANBIETERIN im Rahmen optionaler Online- und Cloud-Module sowie der Ultra Web-App personenbezogene Daten im Auftrag des KUNDEN verarbeitet, erfolgt dies ausschließlich auf Grundlage der beigefügten und bei Einrichtung abgeschlossenen Vereinbarung zur Auftragsverarbeitung (AVV) gemäß Art. 28 DSGVO.
9.2. Die ANBIETERIN erwirbt keinerlei eigene Rechte an den Praxis- und Patientendaten des KUNDEN.

10. Vertraulichkeit
Beide Parteien verpflichten sich, alle im Rahmen des Vertragsverhältnisses bekannt werdenden Geschäfts- und Betriebsgeheimnisse der jeweils anderen Partei – einschließlich nicht öffentlicher technischer Dokumentationen, Lizenzschlüssel und Zugangsdaten – zeitlich unbegrenzt vertraulich zu behandeln.

11. Anwendbares Recht und Gerichtsstand
11.1. Es gilt ausschließlich das Recht der Bundesrepublik Deutschland unter Ausschluss des UN-Kaufrechts (CISG).
11.2. Ist der KUNDE Kaufmann, juristische Person des öffentlichen Rechts oder öffentlich-rechtliches Sondervermögen, ist ausschließlicher Gerichtsstand für alle Streitigkeiten aus oder im Zusammenhang mit diesem Vertrag München (Deutschland).

12. Schlussbestimmungen und Open-Source-Hinweise
12.1. Änderungen und Ergänzungen bedürfen der Textform, sofern gesetzlich keine strengere Form vorgeschrieben ist.
12.2. Sollte eine Bestimmung dieses Vertrages unwirksam sein oder werden, bleibt die Wirksamkeit der übrigen Bestimmungen unberührt.
12.3. Die ANBIETERIN ist berechtigt, diese EULA mit einer Ankündigungsfrist von mindestens sechs (6) Wochen in Textform anzupassen, soweit dies aus triftigen Gründen (z. B. Gesetzesänderungen, Erweiterung optionaler Funktionen, Sicherheitsanforderungen) erforderlich ist und das Äquivalenzverhältnis nicht zulasten des KUNDEN verschoben wird. Widerspricht der KUNDE nicht innerhalb von sechs Wochen nach Zugang der Mitteilung, gelten die Änderungen als genehmigt; hierauf weist die ANBIETERIN gesondert hin.
12.4. Die SOFTWARE verwendet ausgewählte Open-Source- und Drittanbieter-Bibliotheken unter permissiven Lizenzen (insbesondere MIT-, Apache-2.0- und BSD-Lizenzen), jedoch keine Komponenten unter strengen Copyleft-Lizenzen, die eine Offenlegung des Quellcodes von Systemen oder Daten des KUNDEN erfordern. Lizenzhinweise stellt die ANBIETERIN auf Anfrage gerne zur Verfügung.";

    public static readonly string AvvText = @"Vereinbarung zur Auftragsverarbeitung (AVV) gem. Art. 28 DSGVO
Stand: 24.11.2026

zwischen 
[Praxis oder Therapeut/in], [Anschrift]
- Auftraggeber (Verantwortlicher) -

und
Beispiel Software Erika Muster (SolreTo), Musterweg 1, 12345 Musterstadt 
- Auftragnehmer (Auftragsverarbeiter) -

Präambel 
Diese Vereinbarung konkretisiert die Verpflichtungen der Vertragsparteien zum Datenschutz, die sich aus der Nutzung der optionalen Online- und Cloud-Module sowie der browserbasierten SolreTo Ultra Web-App (webapp.vendor.example) im Rahmen des Hauptvertrags ergeben. Sie findet Anwendung auf alle in Anlage 1 beschriebenen Tätigkeiten, bei denen Systeme des Auftragnehmers oder durch den Auftragnehmer eingesetzte Subunternehmer personenbezogene Daten („Daten“) im Auftrag des Auftraggebers verarbeiten.

1. Gegenstand, Dauer und Spezifizierung der Auftragsverarbeitung
Gegenstand, Dauer, Art und Zweck der Verarbeitung sowie die Kategorien personenbezogener Daten und betroffener Personen sind in Anlage 1 dokumentiert.

2. Anwendungsbereich und Verantwortlichkeit 
2.1 Der Auftragnehmer verarbeitet personenbezogene Daten ausschließlich im Auftrag und nach dokumentierter Weisung des Auftraggebers. Der Auftraggeber bleibt im Verhältnis zu seinen Patientinnen und Patienten alleiniger Verantwortlicher im Sinne von Art. 4 Nr. 7 DSGVO und ist für die Rechtmäßigkeit der Datenverarbeitung (inkl. Informationspflichten und ggf. erforderlicher Einwilligungen) verantwortlich.
2.2 Die Weisungen werden anfänglich durch den Hauptvertrag und diese Vereinbarung festgelegt und können vom Auftraggeber durch Nutzung der entsprechenden Software-Funktionen oder in Textform geändert, ergänzt oder widerrufen werden (Einzelweisung).

3. Pflichten des Auftragnehmers
3.1 Der Auftragnehmer verarbeitet Daten betroffener Personen ausschließlich im Rahmen des Auftrages und der dokumentierten Weisungen des Auftraggebers, außer es besteht eine gesetzliche Verpflichtung nach Unionsrecht oder dem Recht der Mitgliedstaaten (Art. 28 Abs. 3 lit. a DSGVO).
3.2 Der Auftragnehmer gestaltet seine innerbetriebliche Organisation datenschutzkonform und setzt die in Anlage 2 beschriebenen technischen und organisatorischen Maßnahmen (TOMs) gemäß Art. 32 DSGVO um, um Vertraulichkeit, Integrität, Verfügbarkeit und Belastbarkeit der Systeme dauerhaft zu gewährleisten.
3.3 Änderungen der technischen und organisatorischen Maßnahmen bleiben dem Auftragnehmer zur Anpassung an den technischen Fortschritt vorbehalten, sofern das vereinbarte Schutzniveau nicht unterschritten wird.
3.4 Der Auftragnehmer unterstützt den Auftraggeber im Rahmen seiner technischen Möglichkeiten bei der Erfüllung von Betroffenenrechten (Kapitel III DSGVO) sowie der Pflichten nach Art. 32 bis 36 DSGVO.
3.5 Alle mit der Verarbeitung befassten Personen sind gemäß Art. 28 Abs. 3 lit. b DSGVO sowie im Hinblick auf § 203 StGB vor Aufnahme der Tätigkeit zur strengen Vertraulichkeit und Verschwiegenheit verpflichtet; diese Verpflichtung besteht auch nach Vertragsende fort.
3.6 Der Auftragnehmer unterrichtet den Auftraggeber unverzüglich (Art. 33 Abs. 2 DSGVO), wenn ihm eine Verletzung des Schutzes personenbezogener Daten des Auftraggebers bekannt wird, und ergreift umgehend geeignete Gegenmaßnahmen.
3.7 Ansprechpartner für Datenschutzfragen beim Auftragnehmer: Erika Muster, Musterweg 1, 12345 Musterstadt, E-Mail: info@vendor.example.
3.8 Der Auftragnehmer überprüft regelmäßig die Wirksamkeit seiner technischen und organisatorischen Maßnahmen (Art. 32 Abs. 1 lit. d DSGVO).
3.9 Der Auftragnehmer berichtigt, sperrt oder löscht vertragsgegenständliche Daten weisungsgemäß bzw. stellt dem Auftraggeber hierfür entsprechende Selbstbedienungsfunktionen direkt in der Software bereit.
3.10 Nach Beendigung des Auftrags werden sämtliche im Auftrag gespeicherten Cloud-Daten nach Maßgabe von Anlage 1 Ziff. 4 zur Rückgabe (Export) bereitgehalten und anschließend datenschutzkonform und unwiderruflich gelöscht.
3.11 Die Verarbeitung findet grundsätzlich in der Bundesrepublik Deutschland / innerhalb der EU und des EWR statt. Eine Übermittlung an Drittanbieter mit Bezug zu einem Drittland (insbesondere bei vom Auftraggeber selbst verknüpften Konten wie Google Kalender, Microsoft 365 Business oder – sofern aktiviert – Zoom) erfolgt ausschließlich auf ausdrückliche Veranlassung des Auftraggebers nach Maßgabe von Anlage 1 Ziff. 5 unter Einhaltung von Kapitel V DSGVO.

4. Pflichten des Auftraggebers
4.1 Der Auftraggeber informiert den Auftragnehmer unverzüglich, wenn er bei der Prüfung der Auftragsergebnisse Fehler oder datenschutzrechtliche Unregelmäßigkeiten feststellt.
4.2 Bei Ansprüchen betroffener Personen nach Art. 82 DSGVO unterstützen sich die Parteien gegenseitig bei der Sachverhaltsaufklärung und Abwehr unberechtigter Ansprüche.
4.3 Der Auftraggeber verwaltet seine Zugangsdaten, Master-Passwörter sowie Benutzer- und Rollenberechtigungen seiner Mitarbeitenden sorgfältig und nutzt für die Web-App die empfohlene Zwei-Faktor-Authentifizierung (2FA).

5. Anfragen Betroffener
Wendet sich eine betroffene Person (z. B. Patient/in) unmittelbar an den Auftragnehmer mit Anträgen auf Auskunft, Berichtigung oder Löschung, leitet der Auftragnehmer die Anfrage unverzüglich an den Auftraggeber weiter, sofern eine Zuordnung möglich ist, und beantwortet sie nicht eigenmächtig ohne Weisung.

6. Nachweismöglichkeiten und Kontrollen
6.1 Der Auftragnehmer weist die Einhaltung der Pflichten aus Art. 28 DSGVO auf Anfrage durch geeignete Dokumentationen, Sicherheitskonzepte sowie Zertifikate der eingesetzten Rechenzentren (z. B. ISO/IEC 27001 der Hetzner Online GmbH) nach.
6.2 Erforderliche Inspektionen durch den Auftraggeber oder einen zur Verschwiegenheit verpflichteten, nicht im Wettbewerb zum Auftragnehmer stehenden Prüfer erfolgen nach angemessener Voranmeldung zu den üblichen Geschäftszeiten ohne Störung des Betriebsablaufs.
6.3 Für Kontrollunterstützungen darf der Auftragnehmer eine angemessene aufwandsbezogene Vergütung verlangen, sofern kein begründeter Verdacht eines Datenschutzverstoßes durch den Auftragnehmer vorliegt.

7. Subunternehmer (weitere Auftragsverarbeiter)
7.1 Der Auftraggeber stimmt den bei Vertragsschluss in Anlage 1 Ziff. 6 benannten Subunternehmern zu. Vor Hinzuziehung neuer oder Ersetzung bestehender Subunternehmer informiert der Auftragnehmer den Auftraggeber mit einer Frist von mindestens zwei (2) Wochen in Textform. Der Auftraggeber kann aus wichtigem datenschutzrechtlichem Grund innerhalb dieser Frist in Textform widersprechen.
7.2 Der Auftragnehmer verpflichtet sämtliche Subunternehmer vertraglich gemäß Art. 28 Abs. 4 DSGVO auf ein diesem Vertrag entsprechendes Datenschutzniveau.

8. Informationspflichten bei Maßnahmen Dritter, Textform, Rechtswahl
8.1 Werden Daten des Auftraggebers beim Auftragnehmer durch Pfändung, Beschlagnahme, Insolvenzverfahren oder sonstige Maßnahmen Dritter gefährdet, informiert der Auftragnehmer den Auftraggeber unverzüglich und weist Dritte darauf hin, dass die Datenhoheit ausschließlich beim Auftraggeber liegt.
8.2 Änderungen und Ergänzungen dieser Vereinbarung bedürfen der Textform (einschließlich elektronischer Bestätigung in der Software).
8.3 Im Falle von Widersprüchen gehen die datenschutzrechtlichen Regelungen dieser AVV dem Hauptvertrag vor. Es gilt deutsches Recht.

Anlage 1 – Spezifizierung der Auftragsverarbeitung

1. Gegenstand, Art und Zweck der Auftragsverarbeitung
Der Auftragnehmer stellt die Praxissoftware „SolreTo“ (Desktop-Software sowie in der Edition ULTRA ergänzend die browserbasierte SolreTo Ultra Web-App unter webapp.vendor.example) bereit. Bei rein lokaler Nutzung (On-Premise ohne Online-Module) verbleiben sämtliche Daten verschlüsselt auf dem lokalen Endgerät des Verantwortlichen; hierfür findet keine Auftragsverarbeitung statt.
Diese Vereinbarung regelt ausschließlich die Verarbeitung personenbezogener Daten bei Nutzung der optionalen Online- und Cloud-Module sowie der Ultra Web-App:
- Web-Anamnese (alle Editionen im Rahmen des jeweiligen Kontingents): Verschlüsseltes Durchgangspostfach bzw. direkte Mandanten-Synchronisation zur Übermittlung digital ausgefüllter Anamnesebögen an die Praxis.
- Digitale Behandlungsverträge, Aufklärungsbögen & elektronische Signaturen (ab Edition PREMIUM sowie in ULTRA): Bereitstellung personalisierter Formular-Links zur digitalen Einsicht und Unterzeichnung durch Patient:innen sowie verschlüsselter Rücktransfer an die Praxis.
- Cloud-Datenbank, Cloud-Dokumentenspeicher & SolreTo Ultra Web-App (Edition ULTRA): Mandantenisolierte PostgreSQL-Datenbank, AES-256-verschlüsselter Dokumentenspeicher sowie browserbasierte Web-Anwendung (webapp.vendor.example) mit Echtzeit-Synchronisation (SignalR), serverseitiger PDF-Erstellung, E-Mail-Versand über das Praxiskonto, Mahnwesen, unbarem Bankabgleich sowie unterstützenden Labor-OCR-/Assistenzfunktionen für den Mehrplatzbetrieb im Praxisteam.
- Online-Buchungsportal für Einzeltermine sowie Kurse/Gruppentermine & automatische Terminerinnerungen per E-Mail und SMS sowie optionaler SMS-PIN-/Passwortversand (Edition ULTRA).
- Digitaler Therapie-Begleiter / Patienten-Portal (Edition ULTRA): PIN-geschützter Web-Zugang für Patient:innen zum Abruf freigegebener Therapie- und Einnahmepläne, zum Führen eines Verlaufs-/Symptom-Tagebuchs, zum verschlüsselten Dokumenten-Upload an die Praxis sowie zur Einsicht in eigene 5er-/10er-Karten und offene Rechnungsbeträge.
- Optionale Drittanbieter-Schnittstellen auf aktive Verknüpfung durch den Verantwortlichen: Google Kalender, Microsoft 365 Business (Microsoft Teams-Besprechungslinks, Outlook-Kalenderabgleich und E-Mail-Versand über das eigene Business-Postfach) sowie – sofern freigeschaltet und vom Verantwortlichen aktiviert – Zoom-Videokonferenzen.

2. Art der personenbezogenen Daten
- Stammdaten (Name, Geburtsdatum, Anschrift, Kundennummer)
- Kontaktdaten (Telefonnummer, Mobilfunknummer, E-Mail-Adresse)
- Gesundheits- und Behandlungsdaten gem. Art. 9 DSGVO (Anamneseangaben, Diagnosen nach ICD-10/Alpha-ID-SE, Medikations- und Therapiepläne, Laborwerte, Befunde, Behandlungsdokumentation)
- Daten im Therapie-Begleiter (freigegebene Maßnahmen-/Medikationspläne, Einnahme-Abhakstatus, Symptom- und Tagebucheinträge, vom Patienten hochgeladene Dateien/Fotos, Stand von 5er-/10er-Karten/Serien sowie Übersicht offener Rechnungen)
- Vertrags-, Abrechnungs-, Zahlungs- und Signaturdaten (digitale Behandlungsverträge, Honorarvereinbarungen, Einwilligungen, elektronische Unterschriften, Rechnungs-, Mahn- und unbare Kontoauszugs-/Buchungsbelege bei Cloud-Nutzung)
- Termin-, Kurs- und Online-Buchungsdaten (Name, Kontakt, gewählte Leistung bzw. Kurs/Gruppentermin, Teilnehmerstatus, Behandler/Raum, Terminzeitpunkt, Anliegen)
- SMS-Nachrichtendaten (Empfänger-Mobilfunknummer, Praxisname, Terminhinweis bzw. Sicherheitscode/PIN)
- Beschäftigten-/Teamdaten im Mehrplatz- und Web-App-Betrieb (ULTRA: Benutzername, Rolle, Berechtigungen, 2FA-Status, Sitzungs- und Änderungsprotokoll/Audit-Log)
- Verschlüsselte OAuth-Zugangs-/Refresh-Tokens des Verantwortlichen bei aktivierter Verknüpfung eigener Drittkonten (Google Kalender, Microsoft 365 Business sowie – sofern aktiviert – Zoom)
- Technische Verbindungs- und Sicherheitsprotokolle (IP-Adresse, Zeitstempel, Hash-Signaturen)

3. Kategorien betroffener Personen
- Patientinnen, Patienten und Klientinnen/Klienten des Verantwortlichen
- Kursteilnehmerinnen und Kursteilnehmer sowie Interessentinnen und Interessenten, die das Online-Buchungsportal nutzen
- Ggf. gesetzliche Vertreter / Kontaktpersonen
- Mitarbeitende / Teammitglieder der Praxis (bei Nutzung der Mehrplatzverwaltung / Ultra Web-App)

4. Dauer der Auftragsverarbeitung, Rückgabe und Löschung
Die Laufzeit richtet sich nach der Laufzeit des Hauptvertrags.
- Transit-Module (Web-Anamnese, Vertragsunterzeichnung im Nicht-Cloud-Betrieb): Daten werden unmittelbar nach erfolgreichem Abruf in die Praxissoftware bzw. nach Ablauf der eingestellten Gültigkeitsfrist automatisiert vom Server gelöscht.
- Therapie-Begleiter: Sitzungen enden automatisch mit Ablauf der von der Praxis festgelegten Gültigkeitsdauer oder sofort bei Widerruf/Archivierung durch die Praxis.
- Cloud-Datenbank, Cloud-Dokumentenspeicher & Ultra Web-App (ULTRA):
  a) Nach Kündigung, Lizenzablauf oder Tarifwechsel stehen die Cloud-Daten 90 Tage im schreibgeschützten Lesemodus zum vollständigen Export/Download bereit.
  b) Nach Ablauf dieser 90 Tage werden Cloud-Datenbank, Cloud-Dokumente und Datenbankzugänge gelöscht (Erinnerung 30 Tage und 7 Tage vorab per E-Mail; eine letzte verschlüsselte Sicherheitskopie wird nach weiteren 14 Tagen endgültig vernichtet).
  c) Bei Wechsel in BASIC oder PREMIUM unterstützt die Software die automatische Rückführung der Cloud-Daten in die lokale verschlüsselte Datenbank.
  d) Gesetzliche Aufbewahrungspflichten (insb. § 630f BGB, § 147 AO) verbleiben beim Verantwortlichen.

5. Ort der Verarbeitung und Drittlandstransfer
Serverstandort für sämtliche SolreTo-Cloud-, Web-App- (`webapp.vendor.example`), Buchungs-, Vertrags-, Anamnese- und Begleiter-Dienste sowie das SMS-Gateway ist Deutschland. Ein Drittlandstransfer durch SolreTo findet im Regelfall nicht statt.
Ausnahmen bestehen ausschließlich dann, wenn der Verantwortliche eigenständig eines seiner folgenden externen Konten verknüpft (Einzelweisung gem. Ziff. 3.11):
- Google Kalender (Google Ireland Limited, Irland / Google LLC, USA): Übermittlung ausschließlich anonymisierter Terminblöcke („Praxis-Termin (Blockiert)“, Datum/Uhrzeit; keine Namen, Kontaktdaten oder Gesundheitsdaten). Rechtsgrundlage Drittland: EU-US Data Privacy Framework (DPF) bzw. EU-Standardvertragsklauseln (SCC).
- Microsoft 365 Business & Microsoft Teams (Microsoft Ireland Operations Limited, Irland / Microsoft Corporation, USA): Nur bei Verknüpfung eines eigenen Microsoft-365-Business-Kontos des Verantwortlichen zur Erstellung von Teams-Besprechungslinks, zum Outlook-Kalenderabgleich und/oder zum E-Mail-Versand direkt über das eigene Exchange-/M365-Postfach des Verantwortlichen. Bei automatischen Teams-Links im Buchungsportal werden neutrale Meeting-Parameter verwendet. Rechtsgrundlage Drittland: EU-US Data Privacy Framework (DPF) bzw. EU-Standardvertragsklauseln (SCC) sowie das eigene Microsoft-DPA des Verantwortlichen.
- Zoom Videokonferenzen (Zoom Video Communications, Inc., USA – sofern die Schnittstelle in SolreTo freigeschaltet und vom Verantwortlichen aktiv verknüpft wurde): Übermittlung ausschließlich von Zeitpunkt, Dauer und neutraler Bezeichnung „Praxis-Termin“ (keine Patientennamen, Kontaktdaten oder Gesundheitsdaten). Rechtsgrundlage Drittland: EU-US Data Privacy Framework (DPF) bzw. EU-Standardvertragsklauseln (SCC).

6. Genehmigte Subunternehmer
- Hetzner Online GmbH, Industriestr. 25, 91710 Gunzenhausen, Deutschland (ISO-27001-zertifiziertes Server-Hosting in Deutschland für Cloud-Datenbank, verschlüsselten Cloud-Dokumentenspeicher, SolreTo Ultra Web-App webapp.vendor.example, Online-Buchungsportal, Web-Anamnese, digitale Verträge und Therapie-Begleiter)
- Seven Communications GmbH & Co. KG, Willestr. 4–6, 24103 Kiel, Deutschland (SMS-Gateway für Terminerinnerungen, Buchungs-SMS und SMS-Sicherheitscodes; Serverstandort Deutschland)
- STRATO AG, Otto-Ostrowski-Straße 7, 10249 Berlin, Deutschland (Web-, Lizenz- und System-E-Mail-Infrastruktur in Deutschland)
- Optional auf eigene Verknüpfung des Verantwortlichen (weitere Empfänger / Drittdienste des Verantwortlichen):
  * Google Ireland Limited, Gordon House, Barrow Street, Dublin 4, Irland (nur bei aktivierter Google-Kalender-Synchronisierung)
  * Microsoft Ireland Operations Limited, One Microsoft Place, South County Business Park, Leopardstown, Dublin 18, Irland (nur bei aktivierter Microsoft-365-Business-/Teams-/Mail-Verknüpfung)
  * Zoom Video Communications, Inc., 55 Almaden Boulevard, San Jose, CA 95113, USA (nur sofern verfügbar und bei vom Verantwortlichen aktivierter Zoom-Verknüpfung)

Anlage 2 – Technische und Organisatorische Maßnahmen (TOMs gem. Art. 32 DSGVO)

I. Vertraulichkeit (Zutritts-, Zugangs- und Zugriffskontrolle)
1. Organisatorische Maßnahmen
- Verpflichtung aller befugten Personen auf Vertraulichkeit und Datengeheimnis.
- Dokumentiertes, feingranulares Rollen- und Berechtigungskonzept für Mehrplatz-Praxen (Master vs. individuelle Mitarbeiterrechte je Modul, Raum und Behandler – durchgängig in Desktop und Web-App).
- Strenge Mandantentrennung: Jede ULTRA-Praxis erhält eine eigene isolierte Datenbankinstanz bzw. getrennte Datenbankbenutzer, isolierte Speicherbereiche sowie eine strikte Mandantenbindung pro HTTP-Anfrage und SignalR-Sitzung in der Web-App.

2. Technische Maßnahmen
- Hosting ausschließlich in nach ISO/IEC 27001 zertifizierten deutschen Rechenzentren (Hetzner Online GmbH) mit physischer Zutrittskontrolle, 24/7-Überwachung und mehrstufigem Perimeterschutz.
- Lokale Datenbankverschlüsselung mittels SQLCipher (AES-256); Passwort-Hashing mit speicherhartem Argon2id und individuellem Salt; lokale Schlüsselbindung über Windows DPAPI (master.dat).
- Gesicherte Web-App-Authentifizierung (webapp.vendor.example) mittels signierter JWT-Sitzungen, optionaler Zwei-Faktor-Authentifizierung (2FA / TOTP) für Benutzerkonten sowie automatischen Sitzungs- und Kontosperren bei Fehlversuchen.
- Durchgehende Transportverschlüsselung über TLS 1.2 / TLS 1.3 (HTTPS / WSS / SSL-gesicherte PostgreSQL-Verbindungen).
- Clientseitige bzw. mandantenisolierte AES-256-Verschlüsselung sämtlicher Patientendokumente, Befunde und signierten Behandlungsverträge im Cloud-Dokumentenspeicher (.aes-Blobs).
- Schutz des Therapie-Begleiters durch kryptografisch zufällige Sitzungs-IDs, zusätzlichen PIN-Schutz, konfigurierbare Ablauffristen und jederzeitige Sperrmöglichkeit durch die Praxis.
- OAuth-Tokens externer Dienste (Google, Microsoft 365 sowie – sofern aktiviert – Zoom) werden ausschließlich stark verschlüsselt (AES-256-GCM bzw. DPAPI) gespeichert und beim Trennen der Verbindung sofort gelöscht.
- Datenminimierung bei externen Kalender-/Videodiensten (Übertragung ausschließlich neutraler/anonymisierter Terminblöcke ohne Patientennamen oder Diagnosen).
- TLS-gesicherte Übermittlung an das deutsche SMS-Gateway (Seven.io) ohne dauerhafte Inhaltsspeicherung beim Auftragnehmer.

II. Integrität (Weitergabe- und Eingabekontrolle)
- Manipulationssicheres GoBD-/DSGVO-Änderungsprotokoll (Audit-Log) mit kryptografischer SHA-256-Hash-Verkettung unter Einschluss von Zeitstempel, Aktion, Datensatz und handelndem Benutzer.
- Protokollierung von Stammdaten-, Dokumentations-, Medikations-, Termin-, Rechnungs-, Zahlungs-/Beleg-, Cloud-Dokumenten-, Backup- und Benutzeränderungen.
- Unveränderbarkeit festgeschriebener Rechnungen (Korrektur ausschließlich über nachvollziehbare Storno-/Gutschrift-Gegenbuchung).

III. Verfügbarkeit und Belastbarkeit
- Tägliche automatisierte Server-Snapshots und redundante Datenhaltung im deutschen Rechenzentrum (ULTRA) sowie integrierte lokale/manuelle Voll-Backup-Funktion (ZIP-Rotation) in der Software.
- Firewall-Härtung, Rate-Limiting und Schutzmechanismen an allen Web-Endpunkten (Web-App, Buchung, Anamnese, Verträge, Begleiter).

IV. Verfahren zur regelmäßigen Überprüfung, Bewertung und Evaluierung
- Regelmäßige Überprüfung der eingesetzten kryptografischen Verfahren, Abhängigkeiten und Server-Konfigurationen nach dem Stand der Technik.
- Regelmäßige Kontrolle der Backup- und Wiederherstellungsprozesse sowie Sicherheitsprüfungen der Systemumgebung.";

    /// <summary>
    /// Same verbatim-literal rules as the other two texts. It has numbered sections 1 to 6,
    /// followed by two unnumbered closing paragraphs. Several descriptions repeat statements in the
    /// AVV text, so editing one without the other leaves the delivered documents contradicting each
    /// other. Section 1 on local encryption and key binding, and section 5 on encrypted storage and
    /// deletion of linked-account tokens, repeat technical measures in Annex 2 part I.2. Section
    /// 4's list of online modules mirrors the processing activities in Annex 1 No. 1. Section 5's
    /// limit on what reaches linked third-party calendars and video services mirrors Annex 1 No. 5.
    /// </summary>
    public static readonly string PrivacyText = @"DATENSCHUTZERKLÄRUNG ZUR NUTZUNG DER SOFTWARE SOLRETO (DESKTOP & WEB-APP)
Stand: 24.11.2026

Verantwortliche Stelle (bezüglich Lizenzierung & Bereitstellung der Software):
Beispiel Software Erika Muster
Musterweg 1
12345 Musterstadt, Deutschland
E-Mail: info@vendor.example

Der Schutz Ihrer Praxisdaten und der Gesundheitsdaten Ihrer Patientinnen und Patienten hat für uns höchste Priorität. SolreTo folgt konsequent dem Grundsatz „Privacy by Design & by Default“. Hinsichtlich der in Ihrer Praxis verarbeiteten Patientendaten bleiben Sie als Praxisinhaber/in Verantwortliche/r im Sinne von Art. 4 Nr. 7 DSGVO; soweit Sie optionale Online-, Cloud-Module oder die SolreTo Ultra Web-App nutzen, werden wir für Sie streng weisungsgebunden als Auftragsverarbeiter (Art. 28 DSGVO) tätig.

1. Lokale Datenspeicherung in den Editionen BASIC und PREMIUM
Im lokalen Betrieb werden sämtliche Praxis- und Patientendaten (Stammdaten, Anamnesen, Diagnosen nach ICD-10 / Alpha-ID-SE, Laborwerte, Medikamentenpläne, Dokumentationen, Termine, 5er-/10er-Karten und Rechnungen) in einer mit SQLCipher (AES-256) verschlüsselten Datenbank auf Ihrem Endgerät gespeichert. Ihr Master-Passwort wird mittels Argon2id gehasht; der lokale Schlüssel wird über die Windows Data Protection API (DPAPI) an Ihr Windows-Benutzerkonto gebunden. Wir haben keinen Zugriff auf Ihre lokalen Daten.

2. Lizenzprüfung, Software-Updates und Zahlungsabwicklung
Zur Prüfung Ihrer Lizenz und zur Bereitstellung von Software-Updates kommuniziert SolreTo über eine TLS-verschlüsselte Verbindung mit unserem deutschen Lizenzserver (STRATO AG / Hetzner Online GmbH). Verarbeitet werden dabei Lizenzschlüssel, gekürzte/gehashte Hardware-Kennung, Editions-/Speicherstatus, installierte Programmversion und kurzzeitig Ihre IP-Adresse (Rechtsgrundlage: Art. 6 Abs. 1 lit. b DSGVO – Vertragserfüllung). Zudem wird zur Lizenzverwaltung, IT-Sicherheit, Update-Unterstützung und technischen Kapazitätsplanung auf Lizenzebene jeweils ausschließlich der Zeitpunkt der letzten Lizenzprüfung bzw. Web-Anmeldung gespeichert; jeder neue Kontakt überschreibt den vorherigen Zeitstempel (es erfolgt keine Profilbildung und keine Auswertung einzelner Benutzerkonten oder Patientendaten; Rechtsgrundlage: Art. 6 Abs. 1 lit. b und lit. f DSGVO).
Die Bestell- und Zahlungsabwicklung erfolgt bei Neubestellungen über unseren Merchant of Record Paddle.com Market Limited (Judd House, 18-29 Mora Street, London EC1V 8BT, Vereinigtes Königreich; Datenschutzhinweise: https://www.paddle.com/legal/privacy). Die Übermittlung in das Vereinigte Königreich ist durch den Angemessenheitsbeschluss der Europäischen Kommission gemäß Art. 45 DSGVO abgesichert. Bei bestehenden Altverträgen erfolgt die Abwicklung über die Digistore24 GmbH (Hildesheim, Deutschland) gemäß deren Datenschutzbestimmungen (Art. 6 Abs. 1 lit. b, c DSGVO).

3. E-Mail-Versand (SMTP oder Microsoft 365 Business)
Sie können ausgehende E-Mails (z. B. Rechnungen, Terminbestätigungen, Therapiepläne) entweder direkt über Ihren eigenen SMTP-Server oder durch optionale Verknüpfung Ihres eigenen Microsoft-365-Business-Kontos (Microsoft Graph / Exchange Online) versenden. Der Versand erfolgt unmittelbar über Ihr eigenes Postfach; Ihre Zugangsdaten werden stark verschlüsselt gespeichert.

4. Optionale Online-Module, Ultra-Cloud & Web-App (Auftragsverarbeitung gem. Art. 28 DSGVO)
Je nach Edition und Ihren aktiven Einstellungen stellt SolreTo folgende Module auf ISO-27001-zertifizierten Servern in Deutschland (Hetzner Online GmbH, Gunzenhausen) bereit:
- Web-Anamnese & Digitale Behandlungsverträge / Signaturen (Verträge ab Edition PREMIUM): Über verschlüsselte Einmal-/Zeitlinks können Patient:innen Anamnesebögen ausfüllen oder Behandlungs- und Honorarverträge digital unterzeichnen. Die Daten dienen im lokalen Betrieb als reines „Durchgangspostfach“ und werden nach Übernahme in Ihre Praxissoftware vom Server bereinigt.
- ULTRA Cloud-Datenbank, Cloud-Dokumentenspeicher & SolreTo Ultra Web-App (webapp.vendor.example): In der Edition ULTRA werden Praxisdaten für das Praxisteam in einer mandantenisolierten PostgreSQL-Datenbank in Deutschland gehalten und über Desktop sowie – bei aktivierter Web-Freischaltung – über die browserbasierte Ultra Web-App bereitgestellt. Sämtliche Dokumente, Befunde und Vertrags-PDFs werden AES-256-verschlüsselt im Cloud-Dokumentenspeicher abgelegt. Zugriffe und Änderungen werden im manipulationssicheren GoBD-Audit-Log mit Benutzerkennung protokolliert. In der Web-App werden ausschließlich technisch erforderliche Daten im lokalen Browserspeicher (localStorage: Sitzungs-Token, letzte Praxisnummer, gewählte Darstellungs-/Theme-Einstellung) gemäß § 25 Abs. 2 Nr. 2 TDDDG gespeichert; es werden keine Werbe- oder Tracking-Cookies eingesetzt.
- Online-Buchungsportal (Einzeltermine & Kurse/Gruppentermine) & Therapie-Begleiter (ULTRA): Über das Buchungsportal können Patient:innen und Kursteilnehmer:innen online Termine bzw. Kursplätze anfragen/buchen. Über den optionalen, PIN-geschützten Therapie-Begleiter können Sie einzelnen Patient:innen gezielt Therapie-/Einnahmepläne, ein Symptom-Tagebuch, eine Dokumenten-Upload-Möglichkeit sowie eine Übersicht über 5er-/10er-Karten und offene Rechnungen bereitstellen; der Zugang ist zeitlich befristet und jederzeit durch Sie widerrufbar.
- SMS-Versand (Seven.io): Bei aktiviertem SMS-Versand (Terminerinnerungen, Buchungsbestätigungen, SMS-PINs) werden Empfänger-Mobilfunknummer und Nachrichtentext TLS-verschlüsselt über unseren deutschen Gateway-Partner Seven Communications GmbH & Co. KG (Kiel, Serverstandort Deutschland) zugestellt.
- Assistenz-, Diktat- & Labor-OCR-Funktionen: Die integrierten Texterkennungs- und Assistenzfunktionen verarbeiten Daten ausschließlich zweckgebunden innerhalb der jeweiligen Praxisumgebung bzw. des deutschen Mandanten-Servers ohne Weiterverwendung zum Training fremder KI-Modelle.

5. Optionale Drittanbieter-Verknüpfungen (nur auf Ihre aktive Einrichtung)
- Google Kalender: Bei Verknüpfung Ihres Google-Kontos wird Ihr Token für den Server-Abgleich mit AES-256-GCM verschlüsselt gespeichert. Es werden ausschließlich anonymisierte Terminblöcke („Praxis-Termin (Blockiert)“, Zeitfenster – keinerlei Namen, Kontaktdaten oder Gesundheitsdaten) an Google Ireland Limited / Google LLC (EU-US Data Privacy Framework / SCC) übertragen.
- Microsoft 365 Business & Microsoft Teams: Bei Verknüpfung Ihres Microsoft-365-Business-Kontos können Sie automatisch Microsoft-Teams-Besprechungslinks für Online-Termine erzeugen, Termine mit Ihrem Outlook-Kalender abgleichen und E-Mails über Ihr Business-Konto versenden (Anbieter: Microsoft Ireland Operations Limited / Microsoft Corporation, USA auf Grundlage des EU-US Data Privacy Framework / SCC).
- Zoom Videokonferenzen (sofern freigeschaltet und von Ihnen verknüpft): Bei künftiger/aktivierter Verknüpfung Ihres Zoom-Kontos wird Ihr Token mit AES-256-GCM verschlüsselt hinterlegt, um für Online-Termine automatisch Meetings anzulegen. An Zoom Video Communications, Inc. (USA; EU-US Data Privacy Framework / SCC) werden dabei ausschließlich Zeitpunkt, Dauer und die neutrale Bezeichnung „Praxis-Termin“ übermittelt – keine Patientennamen, Kontaktdaten oder Gesundheitsdaten.
Alle Drittanbieter-Verknüpfungen sind freiwillig und können jederzeit in den Einstellungen getrennt werden, wodurch gespeicherte Tokens gelöscht werden.

6. Freiwillige Fehlerberichte, Katalog-Teilen & lokale Backups
Ein Absturz-/Diagnosebericht oder das Teilen eigener Vorlagen/Katalogbausteine wird ausschließlich dann an unseren deutschen Server übertragen, wenn Sie dies im jeweiligen Dialog aktiv selbst auslösen. Lokale Datensicherungen (ZIP-Backups) werden auf Ihrem eigenen System bzw. Ihrem gewählten Sicherungslaufwerk abgelegt.

Hinweis für Ihre Praxis: Bitte informieren Sie Ihre Patientinnen und Patienten in Ihrer eigenen Praxis-Datenschutzerklärung über die von Ihnen konkret eingesetzten Online-Funktionen (z. B. Online-Buchung, Kurse, Web-Anamnese, digitale Verträge, Therapie-Begleiter oder Videotermine via Microsoft Teams / ggf. Zoom). Gerne unterstützt Sie der integrierte VVT-Generator in den Einstellungen bei Ihrer Dokumentation nach Art. 30 DSGVO.

Ihre Betroffenenrechte bezüglich Ihrer eigenen Kundendaten (Auskunft, Berichtigung, Löschung, Einschränkung, Datenübertragbarkeit, Widerspruch sowie Beschwerderecht bei einer Datenschutzaufsichtsbehörde, Art. 15–21, 77 DSGVO) können Sie jederzeit unter info@vendor.example geltend machen.";
}
