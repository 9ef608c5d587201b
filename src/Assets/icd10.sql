-- ICD-10-GM catalogue: schema read by IcdDbContext and the ICD search, and the codes most used
-- in the practice. IcdDbContext builds icd10.db from this script when no installed catalogue
-- file is there. SearchNorm holds code, code without separators and text in lower case.
CREATE TABLE IF NOT EXISTS Icd10Codes (
  Id INTEGER NOT NULL CONSTRAINT PK_Icd10Codes PRIMARY KEY AUTOINCREMENT,
  Code TEXT NOT NULL,
  Description TEXT NOT NULL,
  ValidFrom INTEGER NOT NULL,
  ValidTo INTEGER NULL,
  SearchNorm TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_Icd10Codes_Code ON Icd10Codes (Code);
CREATE INDEX IF NOT EXISTS IX_Icd10Codes_Description ON Icd10Codes (Description);
INSERT INTO Icd10Codes (Code, Description, ValidFrom, ValidTo, SearchNorm) VALUES
  ('E03.9', 'Hypothyreose, nicht näher bezeichnet', 2020, NULL, 'e03.9 e039 hypothyreose, nicht näher bezeichnet'),
  ('E11.90', 'Diabetes mellitus, Typ 2: Ohne Komplikationen: Nicht als entgleist bezeichnet', 2020, NULL, 'e11.90 e1190 diabetes mellitus, typ 2: ohne komplikationen: nicht als entgleist bezeichnet'),
  ('E66.9', 'Adipositas, nicht näher bezeichnet', 2020, NULL, 'e66.9 e669 adipositas, nicht näher bezeichnet'),
  ('F32.9', 'Depressive Episode, nicht näher bezeichnet', 2020, NULL, 'f32.9 f329 depressive episode, nicht näher bezeichnet'),
  ('F41.1', 'Generalisierte Angststörung', 2020, NULL, 'f41.1 f411 generalisierte angststörung'),
  ('F43.0', 'Akute Belastungsreaktion', 2020, NULL, 'f43.0 f430 akute belastungsreaktion'),
  ('F51.0', 'Nichtorganische Insomnie', 2020, NULL, 'f51.0 f510 nichtorganische insomnie'),
  ('G43.9', 'Migräne, nicht näher bezeichnet', 2020, NULL, 'g43.9 g439 migräne, nicht näher bezeichnet'),
  ('G44.2', 'Spannungskopfschmerz', 2020, NULL, 'g44.2 g442 spannungskopfschmerz'),
  ('I10.90', 'Essentielle Hypertonie, nicht näher bezeichnet: Ohne Angabe einer hypertensiven Krise', 2020, NULL, 'i10.90 i1090 essentielle hypertonie, nicht näher bezeichnet: ohne angabe einer hypertensiven krise'),
  ('J06.9', 'Akute Infektion der oberen Atemwege, nicht näher bezeichnet', 2020, NULL, 'j06.9 j069 akute infektion der oberen atemwege, nicht näher bezeichnet'),
  ('J30.1', 'Allergische Rhinopathie durch Pollen', 2020, NULL, 'j30.1 j301 allergische rhinopathie durch pollen'),
  ('K21.9', 'Gastroösophageale Refluxkrankheit ohne Ösophagitis', 2020, NULL, 'k21.9 k219 gastroösophageale refluxkrankheit ohne ösophagitis'),
  ('K58.9', 'Reizdarmsyndrom ohne Diarrhoe', 2020, NULL, 'k58.9 k589 reizdarmsyndrom ohne diarrhoe'),
  ('L20.9', 'Atopisches [endogenes] Ekzem, nicht näher bezeichnet', 2020, NULL, 'l20.9 l209 atopisches [endogenes] ekzem, nicht näher bezeichnet'),
  ('L70.0', 'Acne vulgaris', 2020, NULL, 'l70.0 l700 acne vulgaris'),
  ('M54.2', 'Zervikalneuralgie', 2020, NULL, 'm54.2 m542 zervikalneuralgie'),
  ('M54.5', 'Kreuzschmerz', 2020, NULL, 'm54.5 m545 kreuzschmerz'),
  ('M79.7', 'Fibromyalgie', 2020, NULL, 'm79.7 m797 fibromyalgie'),
  ('N95.1', 'Zustände im Zusammenhang mit der Menopause und dem Klimakterium', 2020, NULL, 'n95.1 n951 zustände im zusammenhang mit der menopause und dem klimakterium'),
  ('R51', 'Kopfschmerz', 2020, NULL, 'r51 r51 kopfschmerz'),
  ('R53', 'Unwohlsein und Ermüdung', 2020, NULL, 'r53 r53 unwohlsein und ermüdung');
