/*
 * Holds data only, with no logic: a request describing how a quantity from one return lot
 * allocation is to be resolved and by whom, and a result with a nullable JournalEntryId and an
 * IsDuplicate flag.
 */
using System;
using System.Data.SqlClient;
using System.Security.Cryptography;

namespace telvitia
{
    internal sealed class QuarantineResolutionRequest
    {
        public string RequestId { get; set; }
        public Guid ReturnLotAllocationId { get; set; }
        public QuarantineResolutionType ResolutionType { get; set; }
        public decimal Quantity { get; set; }
        public string Reason { get; set; }
        public string DecidedBy { get; set; }
    }

    internal sealed class QuarantineResolutionResult
    {
        public Guid EventId { get; set; }
        public decimal Quantity { get; set; }
        public decimal CostAmount { get; set; }
        public int? JournalEntryId { get; set; }
        public bool IsDuplicate { get; set; }
    }
}
