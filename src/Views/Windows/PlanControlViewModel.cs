/*
 * Plain data holders for plan views: a dropdown entry that pairs a label with practice settings,
 * default intro and closing texts, and a named template of plan items.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using Microsoft.Data.Sqlite;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public class PlanProfileDropdownItem
    {
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty settings object rather than null.
        /// </summary>
        public PracticeSettingsModel PraxisModel { get; set; } = new();
    }

    public class PlanSettingsModel
    {
        public string StandardEinleitung { get; set; } = "";
        public string StandardSchluss { get; set; } = "";
    }

    public class PlanTemplate
    {
        public string Name { get; set; } = string.Empty;
        public List<PlanItem> Items { get; set; } = new List<PlanItem>();
    }
}
