/*
 * Handles the lifecycle and editing events of the treatment documentation window. On load, the
 * window is fitted to the work area, the patient header is filled, all patient data is loaded, and
 * then any active tour step is resumed. Resizing repositions the tour without animation, and
 * moving the window re-clamps it. Text edits in the left sheet schedule a draft autosave. After a
 * documentation change, notes are reloaded before the pass-card button and the parent callback are
 * updated.
 */
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Wpf.Ui.Controls;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels;
using PraxismanagerV2.ViewModels.Pages;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace PraxismanagerV2.Views.Windows
{
    /// <summary>
    /// Wpf.Ui Fenster: Behandlungsdokumentation (Split-View links / Spick-Zettel rechts).
    /// </summary>
    public partial class TreatmentSessionWindow : FluentWindow
    {
        private async void TreatmentSessionWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ClampWindowToWorkArea();
            PopulatePatientHeader();
            // The tour step is shown only after this load finishes, so it appears over a fully
            // populated window.
            await LoadAllPatientDataAsync();
            if (_activeTourStep != null)
                await ShowTourStepAsync(_activeTourStep);
        }

        private void TreatmentSessionWindow_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // This runs only while a tour step is active, and the position is applied without
            // animation on every size change.
            if (_activeTourStep != null)
                PositionTreatmentTour(_activeTourStep, animate: false);
        }

        private void TreatmentSessionWindow_LocationChanged(object? sender, EventArgs e) => ClampWindowToWorkArea();

        private async Task NotifyParentAboutDocumentationChangeAsync()
        {
            // The note list is refreshed first so that the button update and the parent callback
            // both run after the latest notes are in _allNotes.
            _allNotes = await _databaseService.GetNotesForPatientAsync(_patient.Id);
            UpdateSessionPassCardButtonUi();
            if (_onDataChangedCallback is not null)
                await _onDataChangedCallback();
        }

        private void LeftTextSheet_TextChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Edits are ignored until the first draft is loaded, while it is loading, and while
            // sync is suppressed, so those changes never trigger an autosave.
            if (!_initialDraftLoaded || _isLoadingInitialDraft || _suppressTextChangedSync)
                return;
            ScheduleAutoSaveDraft();
        }

        /// <summary>
        /// Stored form of a session draft. Text and diagnosis default to empty, treatment date to
        /// today and save time to now; marker state and lists may be null.
        /// </summary>
        private sealed class SessionDraftStorageDto
        {
            public string? MarkerState { get; set; }
            public List<string>? BodyMapImages { get; set; }
            public List<BehandlungPositionData>? Positions { get; set; }
            public string Text { get; set; } = string.Empty;
            public string Diagnose { get; set; } = string.Empty;
            public DateTime TreatmentDate { get; set; } = DateTime.Today;
            public DateTime SavedAt { get; set; } = DateTime.Now;
            public string SavedBy { get; set; } = string.Empty;
        }
    }
}
