/*
 * Holds one document color category for display: its key, label, hex color, built-in flag, and
 * dot, tint and border brushes. These default to slate gray and transparent.
 */
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Helpers;

public sealed class DocumentColorCategoryInfo
{
    public string Key   { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string ColorHex { get; init; } = "#94A3B8";
    public bool IsBuiltIn { get; init; }
    public SolidColorBrush DotBrush { get; init; } = Brushes.SlateGray;
    public SolidColorBrush TintBrush { get; init; } = Brushes.Transparent;
    public SolidColorBrush BorderBrush { get; init; } = Brushes.Transparent;
}
