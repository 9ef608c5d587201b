/*
 * Holds one feedback attachment as plain strings: its full path, its file name and its size as
 * display text.
 */
using System.Text.Json;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui;

namespace PraxismanagerV2.ViewModels.Pages;
public sealed class FeedbackAttachmentItem
{
    public string FullPath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// SizeText is text, not a number, so whoever fills the item must format the size.
    /// </summary>
    public string SizeText { get; set; } = string.Empty;
}
