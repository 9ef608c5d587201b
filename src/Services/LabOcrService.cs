/*
 * Defines the data carried by a lab report scan. ScannedLabItem is one editable, bindable result
 * row: changing its value, unit or any range string re-runs LabRangeEvaluator and raises change
 * notifications for the derived status badge properties. LabOcrWordBox, LabScannedPagePreview,
 * LabScanProgressInfo and LabScanReportResult are plain containers for word positions, page
 * images, progress updates and the final result list.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using OpenCvSharp;
using Sdcb.PaddleOCR;
using Sdcb.PaddleOCR.Models;
using Tesseract;
using System.Windows.Media.Imaging;
using ICSharpCode.SharpZipLib.Zip;
using PraxismanagerV2.Core.Models;
namespace PraxismanagerV2.Services
{
    public class ScannedLabItem : ObservableObject
    {
        private bool _isSelected = true;
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        private string _category = "Allgemein";
        public string Category { get => _category; set => SetProperty(ref _category, value); }

        private string _parameterName = string.Empty;
        public string ParameterName { get => _parameterName; set => SetProperty(ref _parameterName, value); }

        private string _value = string.Empty;
        public string Value
        {
            get => _value;
            set
            {
                // SetProperty returns true only when the stored string actually changes, so
                // assigning the same value again does not re-evaluate or raise status
                // notifications.
                if (SetProperty(ref _value, value))
                {
                    RefreshEvaluation();
                }
            }
        }

        private string _unit = string.Empty;
        public string Unit
        {
            get => _unit;
            set
            {
                if (SetProperty(ref _unit, value))
                {
                    RefreshEvaluation();
                }
            }
        }

        private string _normMin = string.Empty;
        public string NormMin
        {
            get => _normMin;
            set
            {
                if (SetProperty(ref _normMin, value))
                {
                    RefreshEvaluation();
                }
            }
        }

        private string _normMax = string.Empty;
        public string NormMax
        {
            get => _normMax;
            set
            {
                if (SetProperty(ref _normMax, value))
                {
                    RefreshEvaluation();
                }
            }
        }

        private string _optMin = string.Empty;
        public string OptMin
        {
            get => _optMin;
            set
            {
                if (SetProperty(ref _optMin, value))
                {
                    RefreshEvaluation();
                }
            }
        }

        private string _optMax = string.Empty;
        public string OptMax
        {
            get => _optMax;
            set
            {
                if (SetProperty(ref _optMax, value))
                {
                    RefreshEvaluation();
                }
            }
        }

        public string SourceLine { get; set; } = string.Empty;
        public string OriginalParameterName { get; set; } = string.Empty;
        public Dictionary<DateTime, string> ValuesByDate { get; set; } = new();

        /// <summary>
        /// These derived properties have private setters and are written only by RefreshEvaluation,
        /// so a new item keeps their defaults until Value, Unit or a range property changes or
        /// Clone runs; setting ParameterName or Category alone never refreshes them.
        /// </summary>
        public LabValueStatus EvaluationStatus { get; private set; }
        public string StatusIndicator { get; private set; } = string.Empty;
        public string StatusBackgroundHex { get; private set; } = "Transparent";
        public string StatusForegroundHex { get; private set; } = "#6B7280";
        public string StatusTooltip { get; private set; } = string.Empty;
        /// <summary>
        /// Computed on each read from EvaluationStatus, so it has no setter to raise its own
        /// notification and RefreshEvaluation raises it explicitly.
        /// </summary>
        public bool IsAbnormal => EvaluationStatus == LabValueStatus.Suboptimal || EvaluationStatus == LabValueStatus.OutOfRange;

        public void RefreshEvaluation()
        {
            var eval = LabRangeEvaluator.Evaluate(Value, NormMin, NormMax, OptMin, OptMax, Unit);
            EvaluationStatus = eval.Status;
            // A blank indicator becomes an em dash so the badge never shows empty text.
            StatusIndicator = string.IsNullOrWhiteSpace(eval.Indicator) ? "—" : eval.Indicator;
            StatusBackgroundHex = eval.BadgeBackgroundHex;
            StatusForegroundHex = eval.BadgeForegroundHex;
            StatusTooltip = eval.Tooltip;
            // Private setters do not notify, so every derived property is raised by hand, and only
            // after all of them are assigned, so a listener reacting to one notification already
            // sees the full new state.
            OnPropertyChanged(nameof(EvaluationStatus));
            OnPropertyChanged(nameof(IsAbnormal));
            OnPropertyChanged(nameof(StatusIndicator));
            OnPropertyChanged(nameof(StatusBackgroundHex));
            OnPropertyChanged(nameof(StatusForegroundHex));
            OnPropertyChanged(nameof(StatusTooltip));
        }

        public ScannedLabItem Clone()
        {
            // Each assignment to Value, Unit or a range that differs from the empty default fires
            // RefreshEvaluation during initialization. ValuesByDate is copied into a new
            // dictionary so adding or removing dates on the clone leaves the source untouched, and
            // a null source becomes an empty dictionary.
            var item = new ScannedLabItem
            {
                IsSelected = this.IsSelected,
                Category = this.Category,
                ParameterName = this.ParameterName,
                Value = this.Value,
                Unit = this.Unit,
                NormMin = this.NormMin,
                NormMax = this.NormMax,
                OptMin = this.OptMin,
                OptMax = this.OptMax,
                SourceLine = this.SourceLine,
                OriginalParameterName = this.OriginalParameterName,
                ValuesByDate = this.ValuesByDate != null ? new Dictionary<DateTime, string>(this.ValuesByDate) : new()
            };
            // Needed when all evaluated fields are empty: their setters then saw no change, so
            // without this call the clone's status fields would stay at their defaults.
            item.RefreshEvaluation();
            return item;
        }
    }

    public class LabOcrWordBox
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; }
        public double H { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    public class LabScannedPagePreview
    {
        public BitmapSource? Image { get; set; }
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to an empty list so callers can add words without a null check.
        /// </summary>
        public List<LabOcrWordBox> OcrWords { get; set; } = new();
    }

    public class LabScanProgressInfo
    {
        public int Percent { get; set; }
        public string StatusText { get; set; } = string.Empty;
        /// <summary>
        /// Null when a progress update only reports percent and status text without a finished
        /// page.
        /// </summary>
        public LabScannedPagePreview? NewPagePreview { get; set; }
    }

    public class LabScanReportResult
    {
        public DateTime? DetectedDate { get; set; }
        public List<DateTime> DetectedDates { get; set; } = new();
        public int PageCount { get; set; }
        /// <summary>
        /// Used as the label when nothing else replaces it.
        /// </summary>
        public string SuggestedLabel { get; set; } = "Laborbefund";
        public List<ScannedLabItem> Items { get; set; } = new();
        public string RawExtractedText { get; set; } = string.Empty;
        public List<LabScannedPagePreview> PagePreviews { get; set; } = new();
    }
}
