/*
 * Pairs a user ID with that user's list of weekday working windows.
 */
using System.Collections.Generic;

namespace PraxismanagerV2.Core.Models
{
    public class ServiceStaffEntry
    {
        public string UserId { get; set; } = string.Empty;
        public List<ServiceStaffDay> Days { get; set; } = new();
    }
}
