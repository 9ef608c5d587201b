/*
 * Declares the app's PDF and XML document output. Every method writes to a caller-given targetPath
 * and returns a Task with no result. Invoice documents take the invoice, its patient and its line
 * items. Accounting reports take a date range, invoice lists and a patient-name dictionary, and
 * filter by profile and practitioner strings that default to "ALL".
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.Core.Interfaces
{
    public interface IPdfGenerationService
    {
        /// <summary>
        /// The two bool flags select a preview render and a tax-export variant; isTaxExport
        /// defaults to false, while isPreview must always be given.
        /// </summary>
        Task GeneratePdfFromDataAsync(InvoiceEntity invoice, PatientEntity patient, List<InvoiceItemEntity> items, string targetPath, bool isPreview, bool isTaxExport = false);
        Task GenerateXRechnungXmlAsync(InvoiceEntity invoice, PatientEntity patient, List<InvoiceItemEntity> items, string targetPath);
        Task GenerateReminderPdfAsync(InvoiceEntity invoice, PatientEntity patient, List<InvoiceItemEntity> items, string targetPath);
        
        /// <summary>
        /// With the defaults, profileId "ALL" goes with the display name "Alle", so the profile
        /// filter and its label stay in step. Expenses and commissions are passed beside the
        /// invoices.
        /// </summary>
        Task GenerateEurPdfAsync(System.DateTime startDate, System.DateTime endDate, System.Collections.Generic.List<InvoiceEntity> allInvoices, System.Collections.Generic.Dictionary<string, string> patientNames, System.Collections.Generic.List<CashbookEntryEntity> allExpenses, List<CommissionEntity> allCommissions, string targetPath, string profileId = "ALL", string profileName = "Alle", string practitionerFilter = "ALL");
        
        Task GenerateBwaPdfAsync(BusinessAnalyticsReport report, string targetPath);
        
        /// <summary>
        /// Its defaults are the same as the EÜR report's, but with a longer profile label; it can
        /// also be marked as a tax export.
        /// </summary>
        Task GenerateRechnungsausgangsbuchPdfAsync(System.DateTime startDate, System.DateTime endDate, System.Collections.Generic.List<InvoiceEntity> allInvoices, System.Collections.Generic.Dictionary<string, string> patientNames, string targetPath, string profileId = "ALL", string profileName = "Alle Geschäftszweige", string practitionerFilter = "ALL", bool isTaxExport = false);
        
        Task GenerateVerfahrensdokumentationPdfAsync(string targetPath);

        Task GenerateVvtPdfAsync(PraxismanagerV2.Views.Windows.VvtConfigModel vvtConfig, string targetPath);

        Task GenerateBlankoAnamnesePdfAsync(List<PraxismanagerV2.Core.Models.FormCategoryModel> categories, bool includeTimeline, string targetPath);
        Task GenerateFilledAnamnesePdfAsync(WebAnamneseDto anamnese, string targetPath);
        /// <summary>
        /// The location is nullable and defaults to null, so it can be left out.
        /// </summary>
        Task GenerateCourseParticipantsPdfAsync(AppointmentEntity course, List<CourseParticipantPrintRow> rows, string targetPath, PracticeLocation? location = null);
        Task GeneratePatientenaktePdfAsync(PatientEntity patient, System.Collections.Generic.List<PatientNoteEntity> dokus, string targetPath);
        Task GenerateTherapieberichtPdfAsync(PatientEntity patient, string befundText, List<string> imagePaths, string targetPath);
        Task GeneratePlanPdfAsync(PlanData data, PatientEntity patient, string targetPath);

        /// <summary>
        /// The practice profile is optional and defaults to null.
        /// </summary>
        Task GenerateRezeptPdfAsync(RezeptData data, PatientEntity patient, string targetPath, PracticeSettingsModel? praxisProfile = null);
        Task GeneratePassCardStampPdfAsync(PassCardModel card, PatientEntity patient, string targetPath);
    }
}
