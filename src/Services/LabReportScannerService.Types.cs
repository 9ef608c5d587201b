/*
 * Holds the shared static state and private data shapes for the lab report scanner: built-in
 * parameter definitions, a lock object, one reused HTTP client, and a regex for qualitative result
 * tokens. Built-in definitions use fixed synonym arrays, while learned entries and alias redirects
 * use growable collections.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace PraxismanagerV2.Services
{
    public static partial class LabReportScannerService
    {
        /// <summary>
        /// Filled once, during type initialisation, by BuildDefinitions.
        /// </summary>
        private static readonly List<KnownLabParameterDef> BuiltInDefinitions = BuildDefinitions();

        private static readonly object MemoryLock = new object();

        /// <summary>
        /// One client is reused across calls rather than created per request; any request running
        /// past 15 seconds is cancelled.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Alternatives are tried left to right, so multi-word phrases such as "nicht nachgewiesen"
        /// come before "nachgewiesen", and "stark erhöht" before "erhöht". The lookarounds reject a
        /// match glued to a letter or digit, so the "+" in "3+" is skipped. "neg." and "pos." match
        /// only when followed by whitespace or the end of the text. Matching ignores case.
        /// </summary>
        private static readonly Regex QualitativeTokenRegex = new Regex(
            "(?<![A-Za-zÄÖÜäöüß0-9])(nicht\\s+nachgewiesen|nicht\\s+nachweisbar|n\\.\\s*nachgewiesen|kein\\s+nachweis|schwach\\s+positiv|stark\\s+erhöht|stark\\s+erhoeht|deutlich\\s+erhöht|deutlich\\s+erhoeht|mäßig\\s+erhöht|maessig\\s+erhoeht|leicht\\s+erhöht|leicht\\s+erhoeht|weich\\s*-\\s*geformt|schafskotartig|fettglänzend|mittelbraun|dunkelbraun|hellbraun|lehmfarben|teerartig|negativ|neg\\.(?=\\s|$)|positiv|pos\\.(?=\\s|$)|nachgewiesen|grenzwertig|unauffällig|unauffaellig|auffällig|auffaellig|pathologisch|normal|erhöht|erhoeht|keine|spuren|vereinzelt|fraglich|mäßig|maessig|reichlich|massenhaft|geformt|fest|weich|breii?g|flüssig|fluessig|wässrig|waessrig|hart|schleimig|blutig|schaumig|braun|schwarz|rötlich|grünlich|gelblich|entfärbt|acholisch|o\\.\\s*b\\.?|ø|\\(\\+\\)|\\(\\+/-\\)|\\+/-|\\+{1,4})(?![A-Za-zÄÖÜäöüß0-9])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private sealed class KnownLabParameterDef
        {
            public string CanonicalName { get; set; } = string.Empty;
            public string Category { get; set; } = "Allgemein";
            public string DefaultUnit { get; set; } = string.Empty;
            /// <summary>
            /// Range bounds are kept as text, not parsed numbers.
            /// </summary>
            public string NormMin { get; set; } = string.Empty;
            public string NormMax { get; set; } = string.Empty;
            public string OptMin { get; set; } = string.Empty;
            public string OptMax { get; set; } = string.Empty;
            public string[] Synonyms { get; set; } = Array.Empty<string>();
        }

        private sealed class LearnedLabParameterEntry
        {
            public string CanonicalName { get; set; } = string.Empty;
            public string Category { get; set; } = "Allgemein";
            public string DefaultUnit { get; set; } = string.Empty;
            public string NormMin { get; set; } = string.Empty;
            public string NormMax { get; set; } = string.Empty;
            public string OptMin { get; set; } = string.Empty;
            public string OptMax { get; set; } = string.Empty;
            public List<string> Synonyms { get; set; } = new List<string>();
        }

        private sealed class LabOcrMemoryData
        {
            public List<LearnedLabParameterEntry> Parameters { get; set; } = new List<LearnedLabParameterEntry>();
            /// <summary>
            /// Keys are compared ignoring case, so "HB" and "Hb" are the same key.
            /// </summary>
            public Dictionary<string, string> AliasRedirects { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class NormalizedOcrWord
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double W { get; set; }
            public double H { get; set; }
            /// <summary>
            /// Vertical midpoint of the word box; for example, Y=0.20 and H=0.04 give 0.22.
            /// </summary>
            public double CenterY => Y + H * 0.5;
            public string Text { get; set; } = string.Empty;
        }
    }
}
