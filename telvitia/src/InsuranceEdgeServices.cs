using System;
using System.Data.SqlClient;

namespace telvitia
{
    /// <summary>Secure default: domain calls succeed locally only in simulation. No NPHIES endpoint is contacted.</summary>
    internal sealed class SimulatedInsuranceGateway : IInsuranceGateway
    {
        public GatewayResult CheckEligibility(string patientId, string payerCode)
        {
            if (string.IsNullOrWhiteSpace(patientId) || string.IsNullOrWhiteSpace(payerCode)) return Reject("رقم المريض ورمز شركة التأمين مطلوبان.");
            return Accept("SIM-ELIG-" + patientId, "الأهلية مقبولة في المحاكاة فقط.");
        }

        public GatewayResult SubmitClaim(string claimId, string patientId, decimal amount)
        {
            // A zero or negative amount counts as an incomplete claim, the same as a missing id.
            if (string.IsNullOrWhiteSpace(claimId) || string.IsNullOrWhiteSpace(patientId) || amount <= 0m) return Reject("المطالبة غير مكتملة.");
            return Accept("SIM-CLM-" + claimId, "تم قبول المطالبة محلياً؛ لم تُرسل إلى NPHIES.");
        }

        public GatewayResult RequestPriorAuthorization(string requestId, string patientId, string drugCode)
        {
            if (string.IsNullOrWhiteSpace(requestId) || string.IsNullOrWhiteSpace(patientId) || string.IsNullOrWhiteSpace(drugCode)) return Reject("طلب الموافقة المسبقة غير مكتمل.");
            // The result is not accepted but is retryable, which lets callers tell a pending
            // request from a hard rejection; Reject marks rejections as not retryable.
            return new GatewayResult { IsAccepted = false, IsRetryable = true, ExternalReference = "SIM-PA-" + requestId, UserMessage = "الموافقة المسبقة معلقة في المحاكاة." };
        }

        private static GatewayResult Accept(string reference, string message) { return new GatewayResult { IsAccepted = true, ExternalReference = reference, UserMessage = message }; }
        private static GatewayResult Reject(string message) { return new GatewayResult { IsAccepted = false, IsRetryable = false, UserMessage = message }; }
    }

    internal sealed class SimulatedDrugCatalogGateway : IDrugCatalogGateway
    {
        public DrugCatalogResult FindByGtin(string gtin)
        {
            // The gtin argument is not used: every lookup returns Found false, an empty code and
            // name, and a warning.
            return new DrugCatalogResult { Found = false, DrugCode = string.Empty, DrugName = string.Empty, Warning = "لا يوجد اتصال حي بكتالوج دوائي مرخّص." };
        }
    }

    internal sealed class IntegrationOutboxItem
    {
        public string MessageType { get; set; }
        public string AggregateId { get; set; }
        public string Payload { get; set; }
        public int AttemptCount { get; set; }
        public DateTime NextAttemptAtUtc { get; set; }
        public string LastError { get; set; }

        public IntegrationOutboxItem()
        {
            MessageType = string.Empty;
            AggregateId = string.Empty;
            Payload = string.Empty;
            LastError = string.Empty;
        }

        /// <summary>Record a failed delivery and schedule an exponentially delayed retry.</summary>
        public void RegisterFailure(string error, DateTime nowUtc)
        {
            AttemptCount++;
            // A null error is stored as an empty string, so LastError stays non-null, as the
            // constructor first set it.
            LastError = error ?? string.Empty;
            // The delay is 2 to the power of the attempt count, with the count capped at 6 and the
            // result capped at 60. Attempts 1 to 5 wait 2, 4, 8, 16 and 32 minutes; attempt 6
            // gives 64, which becomes 60; every later attempt waits 60.
            int delayMinutes = Math.Min(60, (int)Math.Pow(2, Math.Min(AttemptCount, 6)));
            // The next attempt is timed from the nowUtc the caller passes, not from the system
            // clock, so the caller controls the time base.
            NextAttemptAtUtc = nowUtc.AddMinutes(delayMinutes);
        }
    }
}
