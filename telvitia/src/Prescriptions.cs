/*
 * Checks a prescription against its patient locally and returns an accept or reject result without
 * any outside call. Validate runs its checks in a fixed order and stops at the first failure, so
 * each rejection carries one user message. Accept and Reject build every GatewayResult it returns.
 * The only outside input is the injected clock, which makes the expiry check repeatable. The
 * record types carry the data being checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace telvitia
{
    /// <summary>
    /// The constructor sets strings to empty and Allergies to an empty list, so a freshly built
    /// record has no null members until a caller assigns one.
    /// </summary>
    internal sealed class PatientRecord
    {
        public string PatientId { get; set; }
        public string FullName { get; set; }
        public string Mobile { get; set; }
        public IReadOnlyList<string> Allergies { get; set; }
        public PatientRecord() { PatientId = string.Empty; FullName = string.Empty; Mobile = string.Empty; Allergies = new List<string>(); }
    }

    /// <summary>
    /// IssuedAt and ExpiresAt start at default(DateTime); Validate rejects a record whose IssuedAt
    /// is still that default.
    /// </summary>
    internal sealed class PrescriptionRecord
    {
        public string PrescriptionId { get; set; }
        public string PatientId { get; set; }
        public string PrescriberName { get; set; }
        public DateTime IssuedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public IReadOnlyList<PrescriptionItem> Items { get; set; }
        public PrescriptionRecord() { PrescriptionId = string.Empty; PatientId = string.Empty; PrescriberName = string.Empty; Items = new List<PrescriptionItem>(); }
    }

    /// <summary>
    /// There is no constructor, so DrugCode and DrugName start as null; Validate treats a blank
    /// DrugCode as invalid.
    /// </summary>
    internal sealed class PrescriptionItem
    {
        public string DrugCode { get; set; }
        public string DrugName { get; set; }
        public decimal PrescribedQuantity { get; set; }
        public decimal DispensedQuantity { get; set; }
    }

    /// <summary>Normalized outcome of a dependency that may be retried later.</summary>
    internal sealed class GatewayResult
    {
        public bool IsAccepted { get; set; }
        /// <summary>
        /// Reject sets this to false and Accept leaves it at its default false, so no result from
        /// the simulator is ever retryable.
        /// </summary>
        public bool IsRetryable { get; set; }
        public string ExternalReference { get; set; }
        public string UserMessage { get; set; }
        public GatewayResult() { ExternalReference = string.Empty; UserMessage = string.Empty; }
    }

    internal sealed class DrugCatalogResult
    {
        public bool Found { get; set; }
        public string DrugCode { get; set; }
        public string DrugName { get; set; }
        public string Warning { get; set; }
    }

    /// <summary>Deterministic simulator. No networking, signing, persistence, or mutation occurs.</summary>
    internal sealed class SimulatedPrescriptionGateway : IPrescriptionGateway
    {
        /// <summary>
        /// Supplies the current day for the expiry check; only its Date part is used.
        /// </summary>
        private readonly Func<DateTime> _today;

        public SimulatedPrescriptionGateway(Func<DateTime> today = null)
        {
            // Without an injected clock, the local system date is used.
            _today = today ?? (() => DateTime.Today);
        }

        /// <summary>
        /// Each check assumes the earlier ones passed. For example, the patient match runs only
        /// after both records are known to be non-null, and the remaining-quantity test at the end
        /// runs only after every item is known to be non-null.
        /// </summary>
        public GatewayResult Validate(PrescriptionRecord prescription, PatientRecord patient)
        {
            if (prescription == null || patient == null || string.IsNullOrWhiteSpace(prescription.PrescriptionId))
                return Reject("بيانات الوصفة أو المريض غير مكتملة.");
            if (string.IsNullOrWhiteSpace(prescription.PatientId) || string.IsNullOrWhiteSpace(patient.PatientId) || prescription.PatientId != patient.PatientId)
                return Reject("الوصفة لا تخص المريض المحدد.");
            // A prescription that expires at the moment it is issued passes, because only
            // ExpiresAt earlier than IssuedAt fails.
            if (string.IsNullOrWhiteSpace(prescription.PrescriberName) || prescription.IssuedAt == default(DateTime) || prescription.ExpiresAt < prescription.IssuedAt)
                return Reject("بيانات الواصف أو تواريخ الوصفة غير صالحة.");
            // Only calendar days are compared, so a prescription expiring earlier on the current
            // day is still accepted; it fails from the next day on.
            if (prescription.ExpiresAt.Date < _today().Date)
                return Reject("الوصفة منتهية الصلاحية.");
            if (prescription.Items == null || prescription.Items.Count == 0)
                return Reject("لا توجد كمية قابلة للصرف في هذه الوصفة.");
            // The left side short-circuits, so GroupBy only runs when every item has a non-blank
            // code. Codes are trimmed and compared ignoring case, so "ab1" and " AB1 " count as
            // duplicates.
            if (prescription.Items.Any(item => item == null || string.IsNullOrWhiteSpace(item.DrugCode))
                || prescription.Items.GroupBy(item => item.DrugCode.Trim(), StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
                return Reject("لا يمكن أن تحتوي الوصفة على رمز دواء مكرر أو فارغ.");
            foreach (var item in prescription.Items)
            {
                // Each item needs a positive prescribed quantity and a dispensed quantity between
                // 0 and that amount. For example, prescribed 10 with dispensed 12 is rejected,
                // while dispensed 10 passes here.
                if (item == null || string.IsNullOrWhiteSpace(item.DrugCode) || item.PrescribedQuantity <= 0 || item.DispensedQuantity < 0 || item.DispensedQuantity > item.PrescribedQuantity)
                    return Reject("يوجد بند وصفة غير صالح أو تم صرفه بأكثر من الموصوف.");
            }
            // At least one item must still have quantity left. If every item is fully dispensed
            // (for example 10 of 10), the prescription is rejected.
            if (!prescription.Items.Any(x => x.PrescribedQuantity > x.DispensedQuantity)) return Reject("لا توجد كمية قابلة للصرف في هذه الوصفة.");
            // The reference is the prescription id with a prefix; id "123" gives "SIM-RX-123".
            return Accept("SIM-RX-" + prescription.PrescriptionId, "تم التحقق محلياً في بيئة المحاكاة.");
        }

        private static GatewayResult Accept(string reference, string message)
        {
            return new GatewayResult { IsAccepted = true, ExternalReference = reference, UserMessage = message };
        }

        private static GatewayResult Reject(string message)
        {
            return new GatewayResult { IsAccepted = false, IsRetryable = false, UserMessage = message };
        }
    }
}
