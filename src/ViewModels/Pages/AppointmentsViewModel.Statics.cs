/*
 * Holds static members shared by every instance of the appointments view model: precompiled
 * patterns for bracketed tags, email addresses and course session suffixes, a case-insensitive
 * cache, JSON and German culture settings, and a private session record.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class AppointmentsViewModel : ObservableObject
{
    /// <summary>
    /// Matches one or more suffixes at the very end of text, such as " (3. Termin von 10)" or " (2.
    /// Termin)", ignoring case, together with trailing whitespace.
    /// </summary>
    private static readonly Regex s_courseSessionSuffixRx = new(@"(\s*\(\d+\.\s*Termin(?:\s+von\s+\d+)?\))+\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The lazy .+? ends each match at the first closing bracket, so adjacent tags match
    /// separately.
    /// </summary>
    private static readonly Regex s_stripGoogleMetaRx = new(@"\[(?:G_ID:.+?|GCAL:.+?|GPRIV)\]", RegexOptions.Compiled);
    private static readonly Regex s_stripGprivRx = new(@"\s*\[GPRIV\]", RegexOptions.Compiled);
    private static readonly Regex s_emailRx = new(@"[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 captures the text inside [GSTAFF:...] up to the first closing bracket.
    /// </summary>
    private static readonly Regex s_gstaffExtractRx = new(@"\[GSTAFF:([^\]]+)\]", RegexOptions.Compiled);
    private static readonly Regex s_legacyLinkRx = new(@"\[LINK:([0-9a-fA-F]+)\]", RegexOptions.Compiled);
    /// <summary>
    /// Keys compare ignoring case, so keys that differ only in letter case share one entry.
    /// </summary>
    private static readonly Dictionary<string, string> s_blendWithWhiteCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions s_caseInsensitiveJson = new() { PropertyNameCaseInsensitive = true };
    private static readonly CultureInfo DeCulture = new("de-DE");
    /// <summary>
    /// Static, so one value is shared by every instance.
    /// </summary>
    private static int _teamUsersVersion = 0;

    private sealed partial record ResolvedCourseSession(
        CourseSessionDateItem Source,
        DateTime StartDt,
        DateTime EndDt,
        string NormStart,
        string NormEnd,
        int ChronologicalRank);
}
