-- GebüH fee catalogue: schema of GebuehDbContext and its basic rows. GebuehDbContext builds
-- gebueh.db from this script when no installed catalogue file is there. The rows are starting
-- values: check texts and amounts against the current GebüH before billing; they can be changed in
-- the services page of the program.
CREATE TABLE IF NOT EXISTS GebuehCodes (
  Id INTEGER NOT NULL CONSTRAINT PK_GebuehCodes PRIMARY KEY AUTOINCREMENT,
  Ziffer TEXT NOT NULL,
  Leistung TEXT NOT NULL,
  Faktor REAL NOT NULL,
  Betrag REAL NOT NULL,
  IsCustom INTEGER NOT NULL,
  Profil TEXT NOT NULL DEFAULT 'Standard'
);
CREATE INDEX IF NOT EXISTS IX_GebuehCodes_Ziffer ON GebuehCodes (Ziffer);
CREATE INDEX IF NOT EXISTS IX_GebuehCodes_Leistung ON GebuehCodes (Leistung);
INSERT INTO GebuehCodes (Ziffer, Leistung, Faktor, Betrag, IsCustom, Profil) VALUES
  ('1', 'Eingehende, das gewöhnliche Maß übersteigende Untersuchung mit Erhebung der Anamnese', 1.0, 20.50, 0, 'Standard'),
  ('2', 'Untersuchung eines Organsystems', 1.0, 10.30, 0, 'Standard'),
  ('3', 'Eingehende Beratung, die das gewöhnliche Maß übersteigt (mind. 15 Minuten)', 1.0, 15.40, 0, 'Standard'),
  ('4', 'Beratung, auch telefonisch', 1.0, 7.70, 0, 'Standard'),
  ('5', 'Kurze Information oder Verordnung, auch telefonisch', 1.0, 4.10, 0, 'Standard'),
  ('6', 'Schriftlicher Befundbericht oder Gutachten', 1.0, 20.50, 0, 'Standard'),
  ('8', 'Besuch beim Patienten (Hausbesuch) einschließlich Beratung', 1.0, 25.60, 0, 'Standard'),
  ('9', 'Wegegeld bei Hausbesuch, je Kilometer (Hin- und Rückweg)', 1.0, 0.80, 0, 'Standard'),
  ('9.1', 'Wegegeld bei Hausbesuch bis 2 km Entfernung', 1.0, 4.10, 0, 'Standard'),
  ('10', 'Zuschlag für Hausbesuch außerhalb der Sprechstunde', 1.0, 12.80, 0, 'Standard'),
  ('17.1', 'Neuraltherapie, je Sitzung', 1.0, 20.50, 0, 'Standard'),
  ('20.1', 'Chiropraktische bzw. manualtherapeutische Behandlung', 1.0, 15.40, 0, 'Standard'),
  ('21.1', 'Injektion, subkutan oder intramuskulär', 1.0, 5.20, 0, 'Standard'),
  ('22.1', 'Infusion, intravenös', 1.0, 15.40, 0, 'Standard'),
  ('25.1', 'Blutentnahme aus der Vene', 1.0, 3.60, 0, 'Standard'),
  ('27', 'Schröpfen, je Sitzung', 1.0, 10.30, 0, 'Standard'),
  ('30.1', 'Akupunktur, je Sitzung', 1.0, 20.50, 0, 'Standard'),
  ('31', 'Psychotherapeutische Behandlung, je Sitzung (mind. 50 Minuten)', 1.0, 46.00, 0, 'Standard');
