/*
 * Data carriers for course partial credits: one holds a participant's refund to-do (patient, name,
 * invoice number, amount), the other reports whether a credit invoice was created, its items and
 * the brutto, forgiven, refunded and remaining amounts.
 */
using System.Collections.Generic;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    public sealed class CourseRefundTodoItem
    {
        public string PatientId { get; set; } = string.Empty;
        public string ParticipantName { get; set; } = string.Empty;
        public string InvoiceNumber { get; set; } = string.Empty;
        public decimal RefundAmount { get; set; }
    }

    /// <summary>
    /// Created tells whether CreditInvoice was produced; CreditItems starts as an empty list, never
    /// null.
    /// </summary>
    public sealed class CoursePartialCreditResult
    {
        public bool Created { get; set; }
        public InvoiceEntity? CreditInvoice { get; set; }
        public decimal CreditedBrutto { get; set; }
        public decimal ForgivenFromOpenAmount { get; set; }
        public decimal RefundToCustomerAmount { get; set; }
        public decimal RemainingOpenAfter { get; set; }
        public List<InvoiceItemEntity> CreditItems { get; set; } = new();
    }
}
