using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Core.Interfaces;

public interface IDatabaseService
{
    bool IsSandboxMode { get; }

    Task InitAsync();
    /// <summary>
    /// InitAsync takes no arguments, while InitializeAsync receives the database key and a demo
    /// flag that defaults to false.
    /// </summary>
    Task InitializeAsync(string dbKey, bool isDemoMode = false);
    Task CloseDatabaseAsync();
    Task ChangeDatabasePasswordAsync(string newPassword);
    Task RunGarbageCollectorAsync();
    Task UpdateCloudSettingsBackupAsync(string json);

    // Patienten
    Task<List<PatientEntity>> GetAllPatientsAsync();
    Task<PatientEntity> GetPatientAsync(string id);
    /// <summary>
    /// limit defaults to 50.
    /// </summary>
    Task<List<PatientEntity>> SearchPatientsAsync(string query, int limit = 50);
    Task SavePatientAsync(PatientEntity patient);
    Task DeletePatientAsync(PatientEntity patient);
    /// <summary>
    /// Takes source and target patient ids together with a string-to-string renames dictionary in
    /// one call.
    /// </summary>
    Task ReassignPatientDataAsync(string sourceId, string targetId, Dictionary<string, string> renames);

    // Benutzer
    Task<List<UserEntity>> GetAllUsersAsync();
    Task SaveUserAsync(UserEntity user);
    Task DeleteUserAsync(UserEntity user);
    Task<UserEntity> GetUserAsync(string id);
    Task UpdateUserPresenceAsync(string userId, string status, string statusText);
    Task TouchUserLastSeenAsync(string userId);
    Task MarkUserLoggedOutAsync(string userId);

    // Notizen
    Task<PatientNoteEntity> GetNoteByIdAsync(string id);
    Task<List<PatientNoteEntity>> GetNotesForPatientAsync(string patientId);
    Task<List<PatientNoteEntity>> GetNotesByCategoryAsync(string kategorie);
    Task SavePatientNoteAsync(PatientNoteEntity note);
    Task DeletePatientNoteAsync(PatientNoteEntity note);
    Task<List<PatientRecordRevisionEntity>> GetPatientRecordRevisionsAsync(string patientId);

    // Medikation
    Task<List<PatientMedicationEntity>> GetMedicationsForPatientAsync(string patientId);
    Task<List<PatientMedicationEntity>> GetAllPatientMedicationsAsync();
    Task SaveMedicationAsync(PatientMedicationEntity medication);
    Task DeleteMedicationAsync(PatientMedicationEntity medication);
    Task<List<string>> GetUniqueMedicationNamesAsync();
    Task<List<string>> GetUniqueMedicationDosagesAsync();

    // Rechnungen
    Task<string> GetNextInvoiceNumberAsync(string? prefixOverride = null);
    Task<List<InvoiceEntity>> GetAllInvoicesAsync();
    Task<List<InvoiceEntity>> GetInvoicesForPatientAsync(string patientId);
    Task<List<InvoiceItemEntity>> GetInvoiceItemsAsync(string invoiceId);
    Task<List<InvoiceItemEntity>> GetAllInvoiceItemsAsync();
    /// <summary>
    /// An invoice and its item list are saved in one call, while the items are read separately
    /// through GetInvoiceItemsAsync.
    /// </summary>
    Task SaveInvoiceAsync(InvoiceEntity invoice, List<InvoiceItemEntity> items);
    Task DeleteInvoiceAsync(InvoiceEntity invoice);

    // Kassabuch
    Task<List<CashbookEntryEntity>> GetAllCashbookEntriesAsync();
    Task SaveCashbookEntryAsync(CashbookEntryEntity entry);
    Task DeleteCashbookEntryAsync(CashbookEntryEntity entry);
    /// <summary>
    /// Unlike delete, reversal requires a reason string and returns a bool.
    /// </summary>
    Task<bool> ReverseCashbookEntryAsync(CashbookEntryEntity entry, string reason);
    /// <summary>
    /// The next number returned depends on the isEinlage flag.
    /// </summary>
    Task<string> GetNextCashbookReceiptNumberAsync(bool isEinlage);

    // Wiederkehrende Ausgaben
    Task<List<RecurringExpenseEntity>> GetAllRecurringExpensesAsync();
    Task SaveRecurringExpenseAsync(RecurringExpenseEntity recurringExpense);
    Task DeleteRecurringExpenseAsync(RecurringExpenseEntity recurringExpense);

    // Provisionen
    Task<List<CommissionEntity>> GetAllCommissionsAsync();
    Task SaveCommissionAsync(CommissionEntity commission);
    Task DeleteCommissionAsync(CommissionEntity commission);
    /// <summary>
    /// Same reversal shape as ReverseCashbookEntryAsync: a reason in and a bool out.
    /// </summary>
    Task<bool> ReverseCommissionEntryAsync(CommissionEntity commission, string reason);

    // Audit
    Task<List<AuditLogEntry>> GetAuditLogsAsync();
    Task<List<AuditLogEntry>> GetAllAuditLogsAsync();
    /// <summary>
    /// Same parameters as IAuditLogService.LogActionAsync.
    /// </summary>
    Task LogAuditEntryAsync(string tableName, string recordId, string action, string serializedData);

    // Termine
    Task<List<AppointmentEntity>> GetAllAppointmentsAsync();
    Task<List<AppointmentEntity>> GetAppointmentsForPatientAsync(string patientId);
    Task SaveAppointmentAsync(AppointmentEntity appointment);
    Task DeleteAppointmentAsync(AppointmentEntity appointment);
    /// <summary>
    /// Participants can be read for all appointments at once or for a single appointment id.
    /// </summary>
    Task<List<AppointmentParticipantEntity>> GetAllAppointmentParticipantsAsync();
    Task<List<AppointmentParticipantEntity>> GetParticipantsForAppointmentAsync(string appointmentId);
    Task SaveAppointmentParticipantAsync(AppointmentParticipantEntity participant);
    Task DeleteAppointmentParticipantAsync(AppointmentParticipantEntity participant);

    // Aufgaben
    Task<List<TodoEntity>> GetAllTodosAsync();
    Task SaveTodoAsync(TodoEntity todo);
    Task DeleteTodoAsync(TodoEntity todo);

    // Sicherung
    Task BackupDatabaseAsync(string targetFolderPath);
    /// <summary>
    /// Unlike BackupDatabaseAsync, this snapshot method returns a bool.
    /// </summary>
    Task<bool> CreateSqliteBackupSnapshotAsync(string destinationPath);
    Task RestoreDatabaseAsync(string sourceZipPath);
    Task ExecuteRawQueryAsync(string query);

    // Chat
    Task<List<ChatMessageEntity>> GetChatMessagesAsync();
    Task SaveChatMessageAsync(ChatMessageEntity message);
    /// <summary>
    /// Chat deletion takes a message id string rather than the entity.
    /// </summary>
    Task DeleteChatMessageAsync(string id);

    // Cloud-Dokumente
    Task<(bool, string)> UploadCloudDocumentAsync(string patientId, string fileName, byte[] encryptedBytes, IProgress<int>? progress = null);
    Task<byte[]> DownloadCloudDocumentAsync(string patientId, string fileName, IProgress<int>? progress = null);
    /// <summary>
    /// The result is DateTime?, so callers must handle null.
    /// </summary>
    Task<DateTime?> GetCloudDocumentTimestampAsync(string patientId, string fileName);
    /// <summary>
    /// The result is nullable, so callers must check for null.
    /// </summary>
    Task<CloudDocumentEntity?> GetNoteAttachmentAsync(string noteId);
    Task<bool> DeleteCloudDocumentAsync(string patientId, string fileName);
    Task<bool> RenameCloudDocumentAsync(string patientId, string oldFileName, string newFileName);
    Task<List<CloudDocumentEntity>> GetAllCloudDocumentsAsync();
    Task<(long, long)> GetCloudStorageUsageAsync();
    /// <summary>
    /// The cloud migration methods take the database key, report progress as (string, int) pairs
    /// and return a bool with a message string; progress is optional only on
    /// CompareLocalWithCloudAsync.
    /// </summary>
    Task<(bool, string)> MigrateAllFromCloudToLocalAsync(string dbKey, IProgress<(string, int)> progress);
    Task<(int, int, int)> GetLocalToCloudPreviewAsync(string dbKey);
    Task<(bool, string, int)> CompareLocalWithCloudAsync(string dbKey, bool apply, IProgress<(string, int)>? progress = null);
    Task<(bool, int, long, List<string>)> CleanupOrphanedCloudDocumentsAsync(bool apply);
    Task<(bool, string)> MigrateLocalToActiveCloudAsync(string dbKey, IProgress<(string, int)> progress);
}
