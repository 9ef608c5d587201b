/*
 * Fills the patient dashboard's main complaint, secondary complaint and latest diagnosis, and lets
 * the user edit and save the two complaints. Refresh prefers the values stored on the patient and
 * falls back to the anamnesis status quo. Starting an edit copies the shown values into the edit
 * fields. Saving writes them back, persists the patient and refreshes the dashboard.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel
{
    public void RefreshDashboardComplaintsAndDiagnosis()
    {
        if (SelectedPatient == null)
        {
            DashboardMainComplaint = string.Empty;
            DashboardSecondaryComplaint = string.Empty;
            DashboardLatestDiagnosis = string.Empty;
            return;
        }

        // Only the first anamnesis in the collection is consulted for fallbacks.
        var anamnese = PatientAnamnesen.FirstOrDefault();

        var mainComplaint = string.IsNullOrWhiteSpace(SelectedPatient.Hauptbeschwerde)
            ? (anamnese?.StatusQuo?.MainComplaint ?? string.Empty).Trim()
            : SelectedPatient.Hauptbeschwerde.Trim();
        // A lone dash counts as no complaint, so "  - " trims to "-" and shows as empty.
        if (mainComplaint == "-")
            mainComplaint = string.Empty;

        var secondaryComplaint = string.IsNullOrWhiteSpace(SelectedPatient.Nebenbeschwerde)
            ? (anamnese?.StatusQuo?.SecComplaint ?? string.Empty).Trim()
            : SelectedPatient.Nebenbeschwerde.Trim();
        if (secondaryComplaint == "-")
            secondaryComplaint = string.Empty;

        // Takes the first invoice in collection order that is not cancelled or reversed, has a
        // diagnosis, and is not a "Sammelrechnung".
        var latestDiagnosisInvoice = PatientInvoices
            .Select(x => x.Invoice)
            .Where(i => i != null
                && !i.IsCanceled
                && string.IsNullOrWhiteSpace(i.StornoReferenceId)
                && !string.Equals(i.Zahlart, "Storno", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(i.Diagnose)
                && !string.Equals(i.Diagnose.Trim(), "Sammelrechnung", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();

        DashboardMainComplaint = mainComplaint;
        DashboardSecondaryComplaint = secondaryComplaint;
        // CRLF is replaced before LF so "A\r\nB" becomes "A · B" rather than leaving a stray
        // carriage return.
        DashboardLatestDiagnosis = latestDiagnosisInvoice != null
            ? latestDiagnosisInvoice.Diagnose.Replace("\r\n", " · ").Replace("\n", " · ").Trim()
            : string.Empty;
    }

    [RelayCommand]
    private void StartEditDashboardComplaints()
    {
        if (SelectedPatient == null)
            return;

        EditDashboardMainComplaint = DashboardMainComplaint;
        EditDashboardSecondaryComplaint = DashboardSecondaryComplaint;
        IsEditingDashboardComplaints = true;
    }

    [RelayCommand]
    private void CancelEditDashboardComplaints()
    {
        IsEditingDashboardComplaints = false;
    }

    [RelayCommand]
    private async Task SaveDashboardComplaintsAsync()
    {
        if (!CanSaveData())
            return;

        if (SelectedPatient == null)
            return;

        // Saving blank text clears the patient field, so a later refresh falls back to the
        // anamnesis value.
        SelectedPatient.Hauptbeschwerde = (EditDashboardMainComplaint ?? string.Empty).Trim();
        SelectedPatient.Nebenbeschwerde = (EditDashboardSecondaryComplaint ?? string.Empty).Trim();
        SelectedPatient.ModifiedAt = DateTime.Now;
        await _databaseService.SavePatientAsync(SelectedPatient);

        UpdatePatientSnapshot();
        IsEditingDashboardComplaints = false;
        // Shows the trimmed saved values, which now take precedence over the anamnesis.
        RefreshDashboardComplaintsAndDiagnosis();
    }
}
