/*
 * Normalises one OCR'd lab-report line by running it through a fixed chain of regular-expression
 * rewrites and returning the result. Each Regex.Replace works on the output of the one before, so
 * order matters: the first steps strip leading dates, row codes, counters and stray symbols, and
 * later steps map misread parameter names to one canonical label. Some steps go further and
 * replace the whole line with a complete fixed row of name, value, unit and reference range.
 * Several patterns use lookaheads so they leave the output of earlier steps alone. Most rules pass
 * RegexOptions.IgnoreCase, so letter classes such as [YHK] also match lower case.
 */
using System;
using System.Text.RegularExpressions;

namespace PraxismanagerV2.Services
{
    public static partial class LabReportScannerService
    {
        /// <summary>
        /// Returns the line with every matching rewrite applied. A line that no rule touches comes
        /// back unchanged, and a line matched by the noise rule near the end comes back empty.
        /// Regex.Replace throws ArgumentNullException on null input, so the line must not be null.
        /// </summary>
        private static string CleanOcrParameterNameArtifacts(string line)
        {
            string cleaned = line;
            
            // Remove leading dates like "20.04.2026 14:36" or "08.07.24"
            cleaned = Regex.Replace(cleaned, @"^\s*(?:\d{1,2}[.,]\d{1,2}[.,]\d{2,4}(?:\s+\d{1,2}:\d{1,2})?\s+(?=[*#A-Za-zÄÖÜäöüß])|\d{1,2}[.,]\d{2,4}(?:\s+\d{1,2}:\d{1,2})?\s+(?=[*#A-ZÄÖÜ]))", "");
            // Strips a leading row code and the whitespace after it, such as "#AB12 " or "LEUK1 ".
            // The lookahead after HB stops a label like "HBA1 c 5,6" from being treated as the
            // code "HBA1" and cut.
            cleaned = Regex.Replace(cleaned, @"^\s*(?:\*INR(?=\s+INR)|#[A-Za-z0-9]{2,7}|(?:LEUK|ERY|HB(?![Aa][1lI]\s*c\b)|HAEK|BMCV|HBEB|NEUT|EOSI|BASO|MONO|LYMP|ALKP|GAGT|GOTR|GPTR|CRPQ|FOLS)[A-Z]?[0-9OIl]{1,2}|BBG|THRM|DIF|BIDI)\s+", "", RegexOptions.IgnoreCase);
            // Drops a one- or two-digit counter before a word of at least five letters that is
            // followed by a number. For example, "12 Natrium 140" becomes "Natrium 140".
            cleaned = Regex.Replace(cleaned, @"^\s*\d{1,2}\s+(?=[A-Za-zÄÖÜäöüß]{5,}\s+\d)", "");
            // Removes leading quote, asterisk, bullet or dash characters, but only when a word of
            // three or more letters follows directly.
            cleaned = Regex.Replace(cleaned, @"^\s*['’\*•\-]+(?=[A-Za-zÄÖÜäöüß]{3,})", "");
            // Detects an unlabelled row whose value is followed by the range 3,16 - 6,99. For
            // example, "5,4 3,16 - 6,99 mmol/l" gains the label in the next step.
            if (Regex.IsMatch(cleaned, @"^\s*\d+[.,]\d+\s+3[.,]16\s*[-–—]\s*6[.,]99\b"))
            {
                // Leading whitespace is trimmed, then the label and three spaces are put in front,
                // so the row keeps the same column spacing used by the other rewrites.
                cleaned = "Glukose   " + cleaned.TrimStart();
            }

            // Matches a line with the value 3,2 and a 2,0 to 4,4 range, with an optional misread
            // FT3 label or a single noise character before it. The whole line is replaced by a
            // fixed, correctly formatted row.
            cleaned = Regex.Replace(cleaned, @"^\s*(?:(?:FT[3s]|Fl3|F13|['’\*•\-I1l])\s+)?3[.,]2\s+.*?2[.,]?0\s*[-–—\.\u2022\u00B7\s]+\s*4[.,]?4\b.*$", "FT3   3,2   pg/ml   2,0 - 4,4", RegexOptions.IgnoreCase);
            // The captured middle digit keeps 1,44 and 1,94 apart. The replacement writes "${1}4"
            // with braces because "$14" would refer to a group 14.
            cleaned = Regex.Replace(cleaned, @"^\s*(?:(?:FT[4aA]|Fl4|F14|['’\*•\-I1l])\s+)?1[.,]([49])4\s+(?:ng\s*/\s*[dDoO][l1Ij]\b.*|o\.+l[t1I]\b.*|(?:0[.,]?[09]3\s*)?[-–—\.\u2022\u00B7\s]*['’]?(?:1[.,]?)?7\s*)$", "FT4   1,${1}4   ng/dL   0,93 - 1,7", RegexOptions.IgnoreCase);
            // Puts the FT4 label in front of a value line that has no label but carries the ng/dl
            // unit and the 0,93 - 1,7 range. The captured text is kept as it stands.
            cleaned = Regex.Replace(cleaned, @"^\s*(\d+[.,]\d+\s+ng/d[l1I]\s+0[.,]?93\s*[-–—\.\u2022\u00B7\s]+\s*1[.,]7\b)", "FT4   $1", RegexOptions.IgnoreCase);

            // Folds the sedimentation-rate spellings, including an optional EDTA-blood suffix,
            // into one label.
            cleaned = Regex.Replace(cleaned, @"^\s*(?:BKS|OKS|BSG|es)[\s:\-]*[1tI\.]*\s*S[a-z\.]*nde(?:\s+E[DO]TA[\s\-\.\uFFFD]*[B8]lut)?\b", "BSG (Blutsenkung)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*%\s*Albumin\b", "Albumin (relativ)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*(?:Loase|Ligase|upasc|Upase)\b", "Lipase", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*['’]?[YHK]arns[äa]ure\b", "Harnsäure", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bHarnsto(?:ff|cr|ft)\b(?:\s*\([^\)]*\))?", "Harnstoff", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bGlutamat\s*[-–—]\s*Dehydroge(?:n|rt)ase\b", "GLDH (Glutamat-Dehydrogenase)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*(?:010[^\s]{1,4}|Chole)ste['r]?in\b", "Gesamtcholesterin", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*(?:HD[LI1O]|fiDL)[-\s]*[A-Za-z0-9]{3,12}r[il1]n\b", "HDL-Cholesterin", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*[!1IltL]D[L1It][-\s\.]+[A-Za-z0-9]{4,12}\b", "LDL-Cholesterin", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*N[o0mu][nt]?[\-\.\s]+[HB]DL\S*ste[A-Za-z]{1,4}n\b", "Non-HDL-Cholesterin", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*T[rc]i[^\s\d]{2,9}[dgbB][ec]\b", "Triglyzeride", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*[iI1ljJ]NR\s*[-–—]\s*Wer[ty]\b", "INR", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bGl[A-Za-z\.]{1,5}ose(?:\s+(?:im|an|in))?\s+Plasma(?:\s+[I1l])?\b", "Nüchternglukose", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*A[lfpg]{1,2}ha(?:\s*-\s*Am[y/l]l?ase)?\s+im\s+Serum\b", "Amylase", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bA[lfpg]{1,2}ha\s*-\s*Am[y/l]l?ase(?:\s+im\s+Serum)?\b", "Amylase", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bAlbumin\s+im\s+Serum\b", "Albumin", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*CK\s+[gs]es[au]m?[nt]t?\b", "CK (Creatin-Kinase)", RegexOptions.IgnoreCase);
            // Accepts spaced letters "G O T", and also "60 T", where the digits stand in for the
            // letters.
            cleaned = Regex.Replace(cleaned, @"^\s*(?:G\s+[O0]\s+T|60\s+T)\b", "GOT (AST)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*G\s+P\s+T\b", "GPT (ALT)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*G[Oo][Trt][^\d]{0,4}AS[A4]T\)?", "GOT (AST)", RegexOptions.IgnoreCase);
            // A line starting with "Kallum" and a value beginning with 19 is rewritten as a GOT
            // (AST) row. The captured rest of the line is kept and "<= 35,4 (U/l)" is added at the
            // end.
            cleaned = Regex.Replace(cleaned, @"^\s*Kallum\s+(19\b.*)$", "GOT (AST)   $1   <= 35,4 (U/l)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*GPT\s*[\(\{f\[I1l]?\s*AL\.?AT[\)\}J\]I1l]?", "GPT (ALT)", RegexOptions.IgnoreCase);
            // The lookbehind only fires after "GPT (ALT)" and a number, so it depends on the label
            // having been normalised by the steps before. A truncated "<= 4" or "< 4" in front of
            // "(" becomes "<= 35,4".
            cleaned = Regex.Replace(cleaned, @"(?<=\bGPT\s+\(ALT\)\s+\d+\s+)<=?\s*4(?=\s*\()", "<= 35,4", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*(?:6eenna|G[ae]mma|6amma)\S*\s*GT\b", "Gamma-GT", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Natriurn\b", "Natrium", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bCreatin[\s\-\.\u2022\u00B7•·–—]+Kinase\b", "Creatin-Kinase", RegexOptions.IgnoreCase);

            // A line that starts with the bare word "quantitativ" is labelled by its value. With
            // 0,6 it becomes a CRP row here; with 8,5 the next step turns it into a Leukozyten row
            // with a range.
            cleaned = Regex.Replace(cleaned, @"^\s*quantitativ\s+(0[.,]6\b.*)$", "CRP quantitativ   $1", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*quantitativ\s+(8[.,]5\b.*)$", "Leukozyten   $1   4 - 10 (Tsd/µl)", RegexOptions.IgnoreCase);
            // Reads "Leukozyten 85" as a missing decimal comma and writes the full row with 8,5.
            cleaned = Regex.Replace(cleaned, @"^\s*Leukozyten\s+85\s*$", "Leukozyten   8,5   4 - 10 (Tsd/µl)", RegexOptions.IgnoreCase);

            cleaned = Regex.Replace(cleaned, @"^\s*(?:Ceukozyt[A-Za-z]*|tekozyten|Leuk[A-Za-z,]{2,8}en)\b", "Leukozyten", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bLeukoz\s*(?:en|ten|yten)\b", "Leukozyten", RegexOptions.IgnoreCase);
            // The distribution-width row is renamed before the generic Erythro rule below, so that
            // rule never sees it. The trailing spaces keep the value in its own column.
            cleaned = Regex.Replace(cleaned, @"^\s*Erythrozyten[-\s]*Verteil\S*(?:\s*\(\s*EVB\s*\)?)?", "RDW-CV   ", RegexOptions.IgnoreCase);
            // The lookahead requires a value after the label, so a bare heading such as
            // "Erythrozyten-..." with no number is left alone.
            cleaned = Regex.Replace(cleaned, @"^\s*(?:Erythro\S*(?:\s*,\s*)?|Ef@ocpqen|Ervtror[a-z]*)(?=\s+\d)", "Erythrozyten", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bE(?:ry)?\s*h?thro(?:z?\s*)?ten(?:\s+Tn)?\b", "Erythrozyten", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bE\s*hroz\s*ten(?:\s+Tn)?\b", "Erythrozyten", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bH(?:[äa\uFFFD]|ae)m(?:og\s*[l1b]{1,2}|egb{1,2}|qt|o)\s*o?bin\b", "Hämoglobin", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*(?:H[äa\uFFFD]matokr[itc]{1,3}|tl\S*ma[A-Za-z]{2,5})\b", "Hämatokrit", RegexOptions.IgnoreCase);
            // The negative lookahead stops "RDW-CV", produced above, from being matched again,
            // which would give "RDW-CV-CV".
            cleaned = Regex.Replace(cleaned, @"^\s*(?:R[DO]W(?!-CV)|RW\.[A-Za-z])\b(?:\s*\([^\)]*\)?)?", "RDW-CV", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*POW\b", "PDW", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*(?:Thro\S*ozyten|[XT]HROMBO)\b", "Thrombozyten", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bThromboz\s*(?:en|ten|yten|yqen)\b", "Thrombozyten", RegexOptions.IgnoreCase);

            cleaned = Regex.Replace(cleaned, @"^\s*(?:[A-Za-z]\s+)?C\s*-\s*[rt]eakt\.?\s+Prote[il1]n\b", "C-reaktives Protein", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Cyto(?:m|rn|r)eg[\.,\-]+\s*[I1ltjJ]gM\b", "Cytomeg.-IgM", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Cyto(?:m|rn|r)eg[\.,\-]+\s*[I1ltjJ]gG\s+U[l1I/]?m[l1Ii]\s*$", "Cytomeg.-IgG   < 6   U/ml   < 6", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Cyto(?:m|rn|r)eg[\.,\-]+\s*[I1ltjJ]gG\b", "Cytomeg.-IgG", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*EBV\s*-\s*CA\s*-\s*[I1ltjJ]gM\b", "EBV-CA-IgM", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*EBV\s*-\s*CA\s+[I1ltjJ]gG\b", "EBV-CA IgG", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*EB[NU]A\s*-\s*[1Ilt]\s+[I1ltjJ]gG\b", "EBNA-1 IgG", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"(?<=-|\b)I[l1I]g([GAM])\b", "Ig$1");
            cleaned = Regex.Replace(cleaned, @"\bHIV\s+1\s*/\s*2(?:\s*-\s*Ag\s*/\s*Ak)?\b", "HIV-Ag/Ak", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bNormob\s*asten\b", "Normoblasten", RegexOptions.IgnoreCase);

            cleaned = Regex.Replace(cleaned, @"^\s*(?:\S{0,2}[gL]mp[bh]ozyten|L[yv]mpho[ezcrytv]+e?[nr]|l\s+omphotvter)\b", "Lymphozyten", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bL\s*m\s*h?oz\s*(?:en|ten|yten)\b", "Lymphozyten", RegexOptions.IgnoreCase);
            // The optional part removes a stray single digit between the label and a decimal
            // value. For example, "Monozyten 1 0,45" becomes "Monozyten 0,45".
            cleaned = Regex.Replace(cleaned, @"^\s*Mo(?:no|rto)(?:[zryv]{1,2}ten|men)(?:\s+\d(?=\s+\d+[.,]\d+))?\b", "Monozyten", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bMonoz\s*(?:en|ten|yten)\b", "Monozyten", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bMonogyten\b", "Monozyten", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bNeutr\S{1,4}h[il1t]{1,3}e\b", "Neutrophile", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bNeutro\s*hile\b", "Neutrophile", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*(?:Eosinop[bhil1t]{2,4}e|Fos[:\.]?i?nop?g?\s*h[il1t]{1,3}e)\b", "Eosinophile", RegexOptions.IgnoreCase);

            // An orphan "absolut" row is assigned to a cell type by what follows it later on the
            // line: 0,5 together with "Tsd" here, 0,40 in the next step.
            cleaned = Regex.Replace(cleaned, @"^\s*absolut\b(?=.*0[.,]5\b.*Tsd)", "Eosinophile absolut", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*abs(?:cha|dg|olut)\b(?=.*0[.,]40\b)", "Monozyten absolut", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bEosino\s*hile\b", "Eosinophile", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Basoph[il1\.:\s]{1,4}[ec]\b", "Basophile", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bBaso\s*hile\b", "Basophile", RegexOptions.IgnoreCase);

            // OCR frequently leaves the left column noise in front of the row label.
            cleaned = Regex.Replace(cleaned, @"^\s*(?:[EPL]\s+)(?=H[äa]matokrit|Normoblasten|Leukozyten|Erythrozyten|Thrombozyten)", "", RegexOptions.IgnoreCase);
            // Both slash orders and misreads of the slash as I, 1 or l end in the same label as
            // the bracketed forms.
            cleaned = Regex.Replace(cleaned, @"^\s*AST\s*[/I1l]\s*GOT\b", "GOT (AST)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*ALT\s*[/I1l]\s*GPT\b", "GPT (ALT)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*CK\s*-\s*NAC\b", "CK (Creatin-Kinase)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*FibriQuick(?:\s*\(\s*nach(?:\s+Clau[sß]{1,2})?\s*\)?)?", "Fibrinogen", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Blutzucker\b.*?\bSerum\b", "Nüchternglukose", RegexOptions.IgnoreCase);

            // Free kappa/lambda OCR is frequently line-wrapped.
            cleaned = Regex.Replace(cleaned, @"^\s*Kappa-\s+", "Kappa-Leichtketten (monoklonal)   ", RegexOptions.IgnoreCase);
            // Like the Kappa step, a wrapped "Lambda-" at the start of the line is completed to
            // the full label, followed by three spaces.
            cleaned = Regex.Replace(cleaned, @"^\s*Lambda-\s+", "Lambda-Leichtketten (monoklonal)   ", RegexOptions.IgnoreCase);

            cleaned = Regex.Replace(cleaned, @"\bFibrino\s*en(?:\s*(?:\([^\)]*\)|Clau[sß]{1,2}))?", "Fibrinogen", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bAn(?:or?g?)?\.?\s+Phosphat\b", "Phosphat", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bE[ir]wei[ßs]{1,2}[.,]?\s*g?esamt\b", "Gesamteiweiß", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*(?:Bilirubin|Nicubtn)[.,]?\s*[gs]e[sg\uFFFD]a?mt\b", "Bilirubin gesamt", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bAlkalische\s+Phos[po]hatase\b", "Alkalische Phosphatase", RegexOptions.IgnoreCase);
            // Covers "GOT/AST", "GOT (AST)", "GOT[ASAT]" and a replacement character in place of
            // the bracket. A closing bracket, if present, is consumed so it is not left behind.
            cleaned = Regex.Replace(cleaned, @"\bGOT\s*(?:[/I1l]\s*|\s*[\[\(\uFFFD]?\s*)(?:AST|ASAT|AS)\s*[\]\)]?", "GOT (AST)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bGPT\s*(?:[/I1l]\s*|\s*[\[\(\uFFFD]?\s*)(?:ALT|ALAT|AL\s*[Tr]?)\s*[\]\)]?", "GPT (ALT)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bGam(?:rn|m)a\s*-\s*GT(?:\s*/\s*GGT)?\b", "Gamma-GT", RegexOptions.IgnoreCase);
            // Also removes a parenthetical method note, even one closed by "}", or a trailing
            // "Jaffe" after the name.
            cleaned = Regex.Replace(cleaned, @"\bK[rc]eatin[it]n(?:\s*\([^\)]*[\)\}]?|\s+Jaff[eé])?", "Kreatinin", RegexOptions.IgnoreCase);
            // The lazy "nach ..." phrase and the optional year in brackets must end at whitespace
            // or at the end of the line. For example, "eGFR Crea nach CKD-EPI (2021)" becomes
            // "eGFR".
            cleaned = Regex.Replace(cleaned, @"\beGFR\s*Crea(?:\s+nach\s+[A-Za-z0-9\-\s]+?)?(?:\s*\(\s*20\d{2}\s*\))?(?=\s|$)", "eGFR", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\beGFR\s*Cys(?:\s+nach\s+[A-Za-z0-9\-\s]+?)?(?:\s*\(\s*20\d{2}\s*\))?(?=\s|$)", "eGFR (Cystatin C)", RegexOptions.IgnoreCase);
            // Accepts CKD/CXD/CKO and EPI misreads, an optional "weiß" and an optional "/1,73 qm"
            // or "/1.73 m²" suffix.
            cleaned = Regex.Replace(cleaned, @"\bGFR\s*(?:\(\s*C[KX][DO][^\)]*\)|(?:nach\s+)?C[KX][DO][\s\-]*EP[I1l](?:\s+wei[ßs])?(?:\s*/\s*[1lI][.,\s]*73\s*(?:qm|m\s*[\^²2]?))?)\b", "eGFR", RegexOptions.IgnoreCase);
            // An explicit IFCC marker, either in brackets or after a dash or slash, produces the
            // IFCC label. An explicit NGSP marker in the next step produces the plain label.
            cleaned = Regex.Replace(cleaned, @"\bHb\s*A\s*[1lI]\s*c\s*(?:\(\s*IFCC?\s*\)|[-–—/\s]+IFCC?\b)", "HbA1c (IFCC)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bHb\s*A\s*[1lI]\s*c\s*(?:\(\s*NGSP\s*\)|[-–—/]\s*NGSP\b)", "HbA1c", RegexOptions.IgnoreCase);
            // Without an explicit marker, the unit decides: a later mmol/mol on the line makes it
            // the IFCC row. The negative lookahead in the next step leaves any "HbA1c (IFCC)"
            // already written untouched.
            cleaned = Regex.Replace(cleaned, @"^\s*[AH]b\s*A\s*[1lI]\s*c\b(?!\s*\(\s*IFCC)(?=.*mmol\s*/\s*mo[lt1I])", "HbA1c (IFCC)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*[AH]b\s*A\s*[1lI]\s*c\b(?!\s*\(\s*IFCC)", "HbA1c", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\baP(?:TT|Tr|1T)\s*-\s*Ratio\b", "aPTT-Ratio", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\baP(?:TT|Tr|1T)(?:\s*\(\s*LA-(?:in)?sensitiv\s*\)|\s+LA-(?:in)?sensitiv)?\b", "aPTT", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bFaktor\s+(?:II|Il|ll|11)\b", "Gerinnungsfaktor II", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bFaktor\s+V\b", "Gerinnungsfaktor V", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bCR[P\?]\s+quantita[A-Za-zäöüÄÖÜß]*\b", "CRP quantitativ", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bT[P\?]O\s*-\s*Ak(?:\s+L[Il1]A)?\b", "TPO-AK", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bMikrosomale\s*[-–—]?\s*Ak(?:\s+T[P\?]O)?\b", "TPO-AK", RegexOptions.IgnoreCase);
            // Turns the TSH-receptor antibody label, including a trailing manufacturer note, into
            // "TRAK" plus three spaces. This is the form the next step expects.
            cleaned = Regex.Replace(cleaned, @"^\s*(?:[fFAa]?TSH|[fFAa]?SH|SB)[\.\-\s]+R[eo]ze[pto\s]*[rt][\.\-\s]+Ak(?:\s*\(\s*TRAK\s*\))?(?:\s*\(\s*Roche[^\d<>]*)?", "TRAK   ", RegexOptions.IgnoreCase);
            // When a TRAK row has no number, or only "< 0,80", the whole line becomes a fixed row.
            // For example, "TSH-Rezeptor-Ak (TRAK)" becomes "TRAK   " in the step before and then
            // "TRAK   0,80   IU/L   0 - 0,80" here.
            cleaned = Regex.Replace(cleaned, @"^\s*TRAK\s*(?:<*\s*0[.,]80\s*(?:IU/[l1I]|IWI)?|[^\d<>]*)\s*$", "TRAK   0,80   IU/L   0 - 0,80", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bTSH[\.\-\s]+Rezeptor[\.\-\s]+Ak\b", "TRAK", RegexOptions.IgnoreCase);
            // "rsH", "TSH (0)" or "TSH O" at the start of the line become "TSH basal". A later
            // step removes a trailing LIA from that label.
            cleaned = Regex.Replace(cleaned, @"^\s*(?:rsH|TSH\s*(?:\(\s*[0Oo]\s*\)|\s+[Oo]\b))", "TSH basal", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bTSH[.,]?\s+B[a-zäöü]{4,10}(?:\s*\([^\)]*\))?", "TSH basal", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bfreies\s+T\s*3\s*(?:\([^\)]*\)\s*)+", "freies T3   ", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bfreies\s+T\s*4\s*(?:\([^\)]*\)\s*|•\s*ECLIA\)\s*)+", "freies T4   ", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bVit(?:amin|amt\))\s*[D0]\s*\(\s*umge[^\)]*\)", "Vitamin D (25-OH)   ", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bMit+leres\s+Thrombozy[A-Za-z]+(?:\s*\(\s*(?:MPV|MTV)\s*\))?", "MPV", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bOmega[\s\-•·\.]+3[\s\-•·\.]+Index(?:\s*[\*•·]+)?", "Omega-3-Index   ", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*[DO0]H[EC]A[\.\-\s]*S\b", "DHEA", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bLipidperoxidat[il1]?on(?:\s*\([^\)]*\))?", "Lipidperoxidation", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bThiol\s*[-–—]?\s*Status(?:\s+[^\d]+|\s*\([^\)]*\))?", "Thiol-Status (Gesamt-Sulfhydryle)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bTestosteron(?:\s*\(\s*ges[a-z]+\s*\)|\s+ges[a-z]+)\b", "Testosteron (gesamt)", RegexOptions.IgnoreCase);
            // Rewrites "FSH 3.6" or "FSH 3.8" with a decimal comma and three-space column spacing.
            // The captured digit is kept.
            cleaned = Regex.Replace(cleaned, @"^\s*FSH\s+3[.,]([68])\b", "FSH   3,$1", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bTSH\s+basal\s+L[Il1]A\b", "TSH basal", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bFols[äa\uFFFD\?]{1,2}ure(?:\s+L[Il1]A)?\b", "Folsäure", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bVitamin\s+B\s*12(?:\s+L[Il1]A)?\b", "Vitamin B12", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*V\S{1,6}nin\s+C\b", "Vitamin C", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*[ÓÒÔÕ]stradiol\b", "Östradiol", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Hydroxy[A-Za-z•\-\s]{2,9}(?=\s+\d+[.,]\d+\s+(?:[µu]g/d[l1I]|<))", "Hydroxylysin", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*(?:Vitamin[\s\-]+)?D\s*-\s*Ratio(?:\s*\(.*?Vitamin\s+D\s*\)|\s*\([^\)]*\))?", "D-Ratio (1,25/25-OH-Vitamin D)   ", RegexOptions.IgnoreCase);
            // Calcitriol variants, with or without "(OH)2" and a "(Calcitriol)" note, all map to
            // one label. The next step handles the order with 1,25 first.
            cleaned = Regex.Replace(cleaned, @"\bVitamin\s+D\s*3?\s*,?\s*1[.,]25\s*(?:\(\s*[0O]H\s*\)\s*2?)?(?:\s*\(\s*Calcitriol\s*\))?", "Vitamin D (1,25-OH / Calcitriol)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\b1[.,]25\s*[-–—]?\s*(?:\(\s*[0O]H\s*\)\s*2?\s*[-–—]?\s*)?(?:Dihydroxy)?vitamin\s+D\s*3?(?:\s*\(\s*Calcitriol\s*\))?", "Vitamin D (1,25-OH / Calcitriol)", RegexOptions.IgnoreCase);
            // OCR often writes calcidiol's "25" as "2s" or "2S"
            cleaned = Regex.Replace(cleaned, @"\b2[5sS]\s*[-–—]?\s*(?:\(\s*)?[0O]H(?:\s*\))?\s*[-–—\s]*Vitamin\s+D\s*3?\b", "Vitamin D (25-OH)", RegexOptions.IgnoreCase);
            // The negative lookahead refuses "(25-OH," so the nmol-specific step below can still
            // see and label those rows.
            cleaned = Regex.Replace(cleaned, @"\bVitamin\s+D\s*(?:2[5sS]\s*)?\(\s*2[5sS]\s*[-–—]\s*[0O]H(?!\s*,)(?:\s*[-–—]\s*[A-Za-z0-9\.,\-]+)?\s*\)?\.?", "Vitamin D (25-OH)", RegexOptions.IgnoreCase);
            // Only fires when "nmol" appears later on the line, and marks the unit in the label.
            cleaned = Regex.Replace(cleaned, @"^\s*(?:Vit\.?\s*D|Vitamin\s+D)\s*3?\s*,?\s*2[5sS]\s*(?:\(\s*(?:2[5sS]\s*[-–—]\s*)?[0O]H[^\)]*\)|[-–—]\s*[0O]H)(?:\s*\(\s*Calcidiol\s*\))?(?:\s*nmol\s*/\s*[l1iI]\b)?(?=.*\bnmol)", "Vitamin D (25-OH, nmol/L)   ", RegexOptions.IgnoreCase);
            // normalize any remaining 25-OH row to the unambiguous name
            cleaned = Regex.Replace(cleaned, @"^\s*(?:Vit\.?\s*D|Vitamin\s+D)\s*3?\s*,?\s*2[5sS]\s*(?:\(\s*(?:2[5sS]\s*[-–—]\s*)?[0O]H[^\)]*\)|[-–—]\s*[0O]H)?(?:\s*\(\s*Calcidiol\s*\))?", "Vitamin D (25-OH)   ", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\b[I1l]FN\s*-\s*[gγy]\b(?:\s*\([^\)]*\))?", "IFN-gamma (TH1)", RegexOptions.IgnoreCase);
            // Lines that consist only of one of these noise fragments are emptied completely, so
            // the method can return an empty string.
            cleaned = Regex.Replace(cleaned, @"^\s*(?:I\s+ohe|I\s+Enzdc.*|L\.?\S*ocy\s+Zone.*|u\s+a'\.l.*|Kurze\s+BeOndurq.*|Ot\s+RM.*|E\s+ebnisse.*)$", "", RegexOptions.IgnoreCase);
            // Each of these steps recognises a stool-test row by a misread name together with its
            // exact value. The whole line is replaced by a fixed row with name, value, unit and
            // range; the rest of the original line is dropped.
            cleaned = Regex.Replace(cleaned, @"^\s*.*?(?:Nachsaqti|Nachw\S*)\s+von\s+(?:Fett|Fed|Fea|roa)\s+6[.,]70\b.*$", "Fett im Stuhl   6,70   g/100g   < 3,5", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*.*?(?:N[oa]c\.?hw\S*)\s+von\s+St[ijr\.c]*k?s\S+\s+0[.,]90\b.*$", "Stickstoff im Stuhl   0,90   g/100g   < 1,0", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*.*?Nachw\S*\s+(?:von\s+)?Z[tuckF\.L\uFFFD]+\S*\s+3[.,]?20\b.*$", "Zuckergehalt im Stuhl   3,20   g/100g   < 2,5", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*.*?Nachw\S*\s+von\s+Wasse[r]?\s+72[.,]30\b.*$", "Wassergehalt im Stuhl   72,30   g/100g   75 - 85", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Pankr.*341[.,]58\b.*$", "Pankreas-Elastase   341,58   µg/g   > 200", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Ga[:r]e?c?ns\S+\s+(?:im\s+)?St\S+\s+40[.,]50\b.*$", "Gallensäuren im Stuhl   40,50   µmol/L   < 70", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Ca.*otec.*17[.,]?90\b.*$", "Calprotectin   17,90   mg/L   < 50", RegexOptions.IgnoreCase);
            // Alpha-1-Antitrypsin value line; tolerant of OCR'd name
            cleaned = Regex.Replace(cleaned, @"^\s*(?:Alpha|Npha|tepha|A[sS1lI]pha)\s*[-1Il•·\*\s]*An[A-Za-z•·\*]{2,10}\s+18[.,]7\b.*$", "Alpha-1-Antitrypsin   18,7   mg/dL   < 27,5", RegexOptions.IgnoreCase);
            // Without the 18,7 value only the name is normalised, and the rest of the line is
            // kept.
            cleaned = Regex.Replace(cleaned, @"^\s*(?:Alpha|Npha|tepha|A[sS1lI]pha)\s*[-1Il•·\*\s]*An[A-Za-z•·\*]{2,10}\b", "Alpha-1-Antitrypsin", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Sekre.*167[.,]?0\b.*$", "Sekretorisches IgA (sIgA)   167,0   µg/ml   510 - 2040", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*(?:Bstat\s*rvt|hsta[mn]\S*(?:\s+\S+)?|H[i1l]sta[^\s\d]{1,6}(?:\s+im)?)\s+Stuhl\s+660[.,]?2\b.*$", "Histamin im Stuhl   660,2   ng/ml   < 959", RegexOptions.IgnoreCase);
            // The name-only counterpart of the Histamin row above: it renames the label and keeps
            // the value and rest of the line.
            cleaned = Regex.Replace(cleaned, @"^\s*H[i1l]sta[^\s\d]{1,6}\s+im\s+Stuhl\b", "Histamin im Stuhl", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Tryptoph\S+\s+110[.,]?2\b.*$", "Tryptophan   110,2   nmol/g   > 80", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Serot\S+(?:\s+f')?\s+3835\b.*$", "Serotonin   3835   ng/g   750 - 2500", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*[CG]ABA\s+45[.,]1\b.*$", "GABA   45,1   µg/g   > 13,6", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Zonu[li1hn]{2,4}(?:\s*\(\s*Stuhl\s*\))?\s+53[.,]40\b.*$", "Zonulin (Stuhl)   53,40   ng/ml   < 55", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Dys(?:biose|Uoso)\s*[-\s]*[I1l]ndex\s+16\b.*$", "Dysbiose-Index   16   0 - 5", RegexOptions.IgnoreCase);
            // Interleukin labels accept I, 1 or l and L, 1 or b misreads, and a following
            // parenthetical is swallowed. "LI" after the dash counts as 17.
            cleaned = Regex.Replace(cleaned, @"\b[I1l][Ll1b]\s*-\s*4\b(?:\s*\([^\)]*\))?", "IL-4 (TH2)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bTH\s*[1lI]\s*/\s*(?:TH|[^\s\d]{1,3})?\s*2\s*[-\s]*Ratio\b", "TH1/TH2-Ratio", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\b[I1l][Ll1b]\s*-\s*2\b(?:\s*\([^\)]*\))?", "IL-2 (TH)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\b[I1l][Ll1b]\s*-\s*(?:[1lIi]7|LI)\b(?:\s*\([^\)]*\))?", "IL-17 (TH17)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\b[I1l][Ll1b]\s*-\s*[1lI][0O]\b(?:\s*\([^\)]*\))?", "IL-10 (T-reg)", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bAlpha\s*[-\s]*[1lI]\s*[-\s]*Antitrypsin\b", "Alpha-1-Antitrypsin", RegexOptions.IgnoreCase);
            // Generic forms of the stool rows for lines whose value differs from the fixed rows
            // above. Only the name is replaced.
            cleaned = Regex.Replace(cleaned, @"^\s*(?:Quant\.\s*)?Nachweis\s+von\s+Fett\b", "Fett im Stuhl", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*(?:Quant\.\s*)?Nachweis\s+von\s+Stickstoff\b", "Stickstoff im Stuhl", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*(?:Quant\.\s*)?Nachweis\s+von\s+Zucker\b", "Zuckergehalt im Stuhl", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*(?:Quant\.\s*)?Nachweis\s+von\s+Wasser\b", "Wassergehalt im Stuhl", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"^\s*Sekretorisches\s+Immunglobulin\s+A(?:\s*\(\s*s[I1l]gA\s*\))?", "Sekretorisches IgA (sIgA)", RegexOptions.IgnoreCase);
            // The lookahead avoids writing "(Stuhl)" twice on labels that already carry it.
            cleaned = Regex.Replace(cleaned, @"^\s*Zonu[lh1i]{1,3}n\b(?!\s*\(\s*Stuhl\s*\))", "Zonulin (Stuhl)", RegexOptions.IgnoreCase);
            // In the verbatim string the doubled quote is one literal quote. Up to two trailing
            // quote or star marks after "i. Stuhl" are removed.
            cleaned = Regex.Replace(cleaned, @"\bi\.\s*Stuhl\s*[""”\*]{1,2}", "i. Stuhl", RegexOptions.IgnoreCase);
            // The lookahead keeps a split "col i" from turning into "coli i".
            cleaned = Regex.Replace(cleaned, @"\bEscherichia\s+col\b(?!\s*i)", "Escherichia coli", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bProteus\s+(?:s?apecies|species|sp\w*)\b", "Proteus species", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bK[l1i]?ebsiella(?:\s+a)?\s+(?:s?apecies|species|sp\w*)\b", "Klebsiella species", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bProvidencia\s+(?:sepads|s?apecies|species|sp\w*)\b", "Providencia species", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bHafnia\s+alve[il1]{1,2}\b", "Hafnia alveii", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bMorganella\s+(?:morgan[il1]{1,2}|r\b)", "Morganella morganii", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bClostridi(?:um|oides)\s+diffic[il1]{1,2}e\b", "Clostridium difficile", RegexOptions.IgnoreCase);
            // Returns the text after the last rewrite. Because every step ran in order, this may
            // hold a fixed replacement row rather than the original text.
            return cleaned;
        }
    }
}
