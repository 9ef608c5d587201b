/*
 * A plain data record for one catalog share from a sender user to a recipient, with the shared
 * content kept as a JSON string. Status starts as "pending", and CreatedAt takes the local time
 * when the object is created.
 */
using System;

namespace PraxismanagerV2.Helpers
{
    // ─── Model ──────────────────────────────────────────────────────────────
    public class CatalogShareRequest
    {
        public string Id { get; set; } = string.Empty;
        public string SenderUserId { get; set; } = string.Empty;
        public string SenderName { get; set; } = string.Empty;
        public string RecipientUserId { get; set; } = string.Empty;
        public string RecipientName { get; set; } = string.Empty;
        public string ShareType { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string PayloadJson { get; set; } = string.Empty;
        public string Status { get; set; } = "pending";
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
