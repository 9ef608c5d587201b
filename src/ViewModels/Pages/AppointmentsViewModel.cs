/*
 * Loads an existing appointment into the shared appointment-form state and opens the popup, and
 * clears that state again when editing is cancelled. EditAppointment first redirects a
 * group-course follow-up session to the primary appointment of its series. It then checks
 * editability and the billing lock. Next it copies entity values into the NewAppt* and course
 * fields, raises change notifications and refreshes the dependent previews. CancelEdit resets the
 * fields and closes the popups. EditingAppointmentId and _editingDisplayModel together mark edit
 * mode, so both methods must set or clear them as a pair.
 */
using System;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Pages;
using System.Globalization;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core;
using Wpf.Ui;
using Wpf.Ui.Controls;
using System.Text.RegularExpressions;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AppointmentsViewModel
    {
        [RelayCommand]
        public void EditAppointment(AppointmentDisplayModel model)
        {
            // Null and external entries are ignored without any feedback to the user.
            if (model == null || model.IsExternal) return;
            if (model.Appointment != null && model.Appointment.IsGroupCourse
                && !string.IsNullOrWhiteSpace(model.Appointment.CourseOptionsJson))
            {
                // Folgesitzungen eines Gruppenkurses verweisen auf den Primärtermin —
                // bearbeitet wird dann immer die Primär-Entität der Serie.
                var editCourseOpts = CoursePortalOptionsModel.FromJson(model.Appointment.CourseOptionsJson);
                // Only sessions whose course options name a primary appointment id are redirected;
                // other group courses are edited as they are.
                if (!string.IsNullOrWhiteSpace(editCourseOpts.PrimaryCourseAppointmentId))
                {
                    // The primary is looked up by id, case-insensitively, among all loaded
                    // entities, skipping null entries.
                    var primaryEntity = _allAppointmentEntities.FirstOrDefault(a =>
                        a != null && string.Equals(a.Id, editCourseOpts.PrimaryCourseAppointmentId, StringComparison.OrdinalIgnoreCase));
                    if (primaryEntity != null)
                    {
                        // An existing course display model is preferred; if none matches, the bare
                        // entity is wrapped in a new display model whose AppointmentId equals the
                        // entity id.
                        model = _allCourseDisplayModels.FirstOrDefault(m =>
                            m?.Appointment != null
                            && string.Equals(m.Appointment.Id, primaryEntity.Id, StringComparison.OrdinalIgnoreCase))
                            ?? new AppointmentDisplayModel { AppointmentId = primaryEntity.Id, Appointment = primaryEntity };
                    }
                    else
                    {
                        // Primärtermin nicht mehr vorhanden — Verknüpfung lösen
                        editCourseOpts.PrimaryCourseAppointmentId = string.Empty;
                        // The link is cleared and the session suffix stripped on the loaded entity
                        // object in memory, so the session is then treated as a standalone course;
                        // this method does not save the change.
                        model.Appointment!.CourseOptionsJson = editCourseOpts.ToJson();
                        model.Appointment!.Titel = StripCourseSessionSuffix(model.Appointment!.Titel);
                    }
                }
            }
            // Runs after the redirect, so the check applies to the appointment actually being
            // opened rather than the clicked session.
            if (!EnsureCanEdit(model, showInfo: true)) return;

            // Billed appointments are locked: a danger snackbar shows for three seconds and the
            // form is not opened.
            if (model.Appointment.IsAbgerechnet)
            {
                _snackbar.Show("Gesperrt", "Dieser Termin ist bereits abgerechnet und kann nicht mehr bearbeitet werden.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Lock24), TimeSpan.FromSeconds(3));
                return;
            }

            // Uses the display model's id when set, otherwise the entity id.
            EditingAppointmentId = !string.IsNullOrEmpty(model.AppointmentId)
                ? model.AppointmentId
                : model.Appointment.Id;

            // Assigned before the two notifications below, so their getters read the new model.
            _editingDisplayModel = model;
            OnPropertyChanged(nameof(IsEditingUnassignedOnlineBooking));
            OnPropertyChanged(nameof(EditingOnlineBookingSummary));

            // If no patient has a matching id, the search text is cleared instead of keeping stale
            // text.
            SelectedPatient = Patients.FirstOrDefault(p => p.Id == model.Appointment.PatientId);
            if (SelectedPatient != null)
                SearchPatientText = SelectedPatient.DisplayName;
            else
                SearchPatientText = string.Empty;
            IsPatientSelectionEnabled = true;
            IsTitleSuggestionPopupOpen = false;

            NewApptDate = model.Appointment.StartTime.Date;
            // Times become 24-hour strings, e.g. 14:05 gives "14:05".
            NewApptStartTime = model.Appointment.StartTime.ToString("HH:mm");
            NewApptEndTime = model.Appointment.EndTime.ToString("HH:mm");
            NewApptTitle = model.Appointment.IsGroupCourse
                ? StripCourseSessionSuffix(model.Appointment.Titel)
                : model.Appointment.Titel;
            var notesToParse = model.Appointment.Notizen ?? "";
            // The first [MSEVT:…] or [ZMID:…] marker is taken out of the visible notes into
            // HiddenTeamsLink; Replace removes every copy of that exact text before trimming, and
            // buffer text is then cleaned away.
            var hiddenMatch = Regex.Match(notesToParse, @"\[MSEVT:[^\]]+\]|\[ZMID:[^\]]+\]");
            if (hiddenMatch.Success)
            {
                HiddenTeamsLink = hiddenMatch.Value;
                notesToParse = notesToParse.Replace(hiddenMatch.Value, "").Trim();
            }
            else
            {
                HiddenTeamsLink = string.Empty;
            }
            notesToParse = AppointmentBuffers.CleanDisplayNotes(notesToParse);
            NewApptNotes = notesToParse;
            OnPropertyChanged(nameof(NotesLinkUrl));
            OnPropertyChanged(nameof(NotesLinkButtonText));
            NewApptIsProposal = model.Appointment.IsProposal;
            // House-call and visit fields are only carried over when IsUltra is set; otherwise
            // they are blanked.
            NewApptIsHouseCall = IsUltra && model.Appointment.IsHouseCall;
            NewApptVisitLocationName = IsUltra ? (model.Appointment.VisitLocationName ?? string.Empty) : string.Empty;
            NewApptVisitAddress = IsUltra ? (model.Appointment.VisitAddress ?? string.Empty) : string.Empty;
            // The option lists are refreshed before the location id is assigned, so the id is set
            // against current lists.
            RefreshLocationOptions();
            RefreshCourseCatalogOptions();
            RefreshCourseThemePalette();

            NewApptLocationId = model.Appointment.LocationId ?? string.Empty;
            NewApptIsGroupCourse = model.Appointment.IsGroupCourse;
            // A maximum of zero or less is shown as 8.
            NewApptMaxParticipantsText = (model.Appointment.MaxParticipants > 0
                ? model.Appointment.MaxParticipants
                : 8).ToString();
            NewApptPublishCourseOnline = model.Appointment.PublishCourseOnline;
            // German formatting, e.g. 1234.5 becomes "1.234,50".
            NewApptCoursePriceText = model.Appointment.CoursePrice.ToString("N2", new CultureInfo("de-DE"));
            NewApptCourseZiffer = model.Appointment.CourseZiffer ?? string.Empty;
            NewApptCourseServiceText = model.Appointment.CourseServiceText ?? string.Empty;
            NewApptCourseDescription = model.Appointment.CourseDescription ?? string.Empty;

            NewApptIsOnlineCourse = model.Appointment.IsOnlineCourse;
            NewApptCourseOptions = CoursePortalOptionsModel.FromJson(model.Appointment.CourseOptionsJson);
            // The flag is raised only around this assignment so that clearing the text is not
            // handled as a catalog search; the popup is closed explicitly afterwards.
            _suppressCatalogSearchPopup = true;
            CourseCatalogSearchText = string.Empty;
            _suppressCatalogSearchPopup = false;
            IsCourseCatalogPopupOpen = false;
            OnPropertyChanged(nameof(CourseDetailsSummaryText));
            OnPropertyChanged(nameof(NewApptCourseAllowPassCards));
            OnPropertyChanged(nameof(NewApptCoursePricePerSession));
            OnPropertyChanged(nameof(NewApptCoursePricePerCourse));
            OnPropertyChanged(nameof(CoursePriceFieldLabel));
            OnPropertyChanged(nameof(IsCoursePraesenz));
            RefreshCourseSeriesPreview();
            OnPropertyChanged(nameof(CanOpenEditingCourseParticipants));
            OnPropertyChanged(nameof(NotesLinkUrl));
            OnPropertyChanged(nameof(NotesLinkButtonText));
            OnPropertyChanged(nameof(HasCourseOnlineMeetingLink));
            RefreshEditingCourseParticipantsPreview();

            // Group courses open on the participants tab, all others on settings.
            CourseRightPanelTab = model.Appointment.IsGroupCourse ? "PARTICIPANTS" : "SETTINGS";
            IsAppointmentPopupOpen = true;
        }

        /// <summary>
        /// Clears edit mode and the form fields that EditAppointment fills, then closes the
        /// appointment, patient and catalog popups. Date, time, participant and price texts are
        /// left as they are and are overwritten on the next edit.
        /// </summary>
        [RelayCommand]
        public void CancelEdit()
        {
            // Clearing both id and display model ends edit mode before the notifications re-read
            // them.
            EditingAppointmentId = null;
            _editingDisplayModel = null;
            OnPropertyChanged(nameof(IsEditingUnassignedOnlineBooking));
            OnPropertyChanged(nameof(EditingOnlineBookingSummary));
            SelectedPatient = null;
            SearchPatientText = string.Empty;
            NewApptTitle = string.Empty;
            NewApptNotes = string.Empty;
            HiddenTeamsLink = string.Empty;
            NewApptIsProposal = false;
            NewApptIsHouseCall = false;
            NewApptVisitLocationName = string.Empty;
            NewApptVisitAddress = string.Empty;
            NewApptIsGroupCourse = false;
            NewApptIsOnlineCourse = false;
            // A fresh options model makes the derived course properties notified below fall back
            // to defaults.
            NewApptCourseOptions = new CoursePortalOptionsModel();
            OnPropertyChanged(nameof(NewApptCourseAllowPassCards));
            OnPropertyChanged(nameof(NewApptCoursePricePerSession));
            OnPropertyChanged(nameof(NewApptCoursePricePerCourse));
            OnPropertyChanged(nameof(CoursePriceFieldLabel));
            OnPropertyChanged(nameof(NotesLinkUrl));
            OnPropertyChanged(nameof(NotesLinkButtonText));
            OnPropertyChanged(nameof(HasCourseOnlineMeetingLink));
            // Same suppression pattern as in EditAppointment, so the reset does not trigger a
            // catalog search.
            _suppressCatalogSearchPopup = true;
            CourseCatalogSearchText = string.Empty;
            _suppressCatalogSearchPopup = false;
            IsCourseCatalogPopupOpen = false;
            CourseRightPanelTab = "SETTINGS";
            RefreshEditingCourseParticipantsPreview();
            NewApptLocationId = string.Empty;
            IsTitleSuggestionPopupOpen = false;
            // Popups close last, after all state has been reset.
            IsAppointmentPopupOpen = false;
            IsPatientPopupOpen = false;
        }
    }
}
