/*
 * Contract for logging record actions to an audit trail and verifying that trail.
 */
using System.Threading.Tasks;

namespace PraxismanagerV2.Core.Interfaces;

public interface IAuditLogService
{
    Task LogActionAsync(string tableName, string recordId, string action, string serializedData);
    Task<bool> VerifyAuditTrailAsync();
}
