/*
 * Supplies static data and helpers for the settings view model: a case-insensitive table from
 * plan-and-period keys to price identifiers, a factory that fills permission groups with items,
 * and a private result shape.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Keys are built as Tier_Period. Because the comparer ignores case, a lookup for
    /// "premium_year" finds the "Premium_Year" entry.
    /// </summary>
    private static readonly Dictionary<string, string> PaddlePlanPrices = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Basic_Month"] = "pri_PLACEHOLDER_BASIC_MONTH",
        ["Basic_Year"] = "pri_PLACEHOLDER_BASIC_YEAR",
        ["Basic_TwoYears"] = "pri_PLACEHOLDER_BASIC_TWOYEARS",
        ["Premium_Month"] = "pri_PLACEHOLDER_PREMIUM_MONTH",
        ["Premium_Year"] = "pri_PLACEHOLDER_PREMIUM_YEAR",
        ["Premium_TwoYears"] = "pri_PLACEHOLDER_PREMIUM_TWOYEARS",
        ["Ultra_Month"] = "pri_PLACEHOLDER_ULTRA_MONTH",
        ["Ultra_Year"] = "pri_PLACEHOLDER_ULTRA_YEAR",
        ["Ultra_TwoYears"] = "pri_PLACEHOLDER_ULTRA_TWOYEARS",
        ["Storage10GB_Month"] = "pri_PLACEHOLDER_STORAGE10GB_MONTH",
        ["Storage10GB_Year"] = "pri_PLACEHOLDER_STORAGE10GB_YEAR",
        ["Storage10GB_TwoYears"] = "pri_PLACEHOLDER_STORAGE10GB_YEAR",
        ["Storage20GB_Month"] = "pri_PLACEHOLDER_STORAGE20GB_MONTH",
        ["Storage20GB_Year"] = "pri_PLACEHOLDER_STORAGE20GB_YEAR",
        ["Storage20GB_TwoYears"] = "pri_PLACEHOLDER_STORAGE20GB_YEAR",
    };

    /// <summary>
    /// Items are added in argument order. Calling with no items gives a group whose Items
    /// collection is empty.
    /// </summary>
    internal static PermissionGroupViewModel CreateGroup(string icon, string title, params PermissionItemViewModel[] items)
    {
        var g = new PermissionGroupViewModel { Icon = icon, Title = title };
        foreach (var i in items) g.Items.Add(i);
        return g;
    }

    /// <summary>
    /// Holds a success flag, a message and a list of suggestions.
    /// </summary>
    private class ApiResultLocal
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<string> Suggestions { get; set; }
    }
}
