/*
 * Abstracts an insurance payer: eligibility checks, claim submission and prior authorization
 * requests, each returning a GatewayResult.
 */
namespace telvitia
{
    interface IInsuranceGateway
    {
        GatewayResult CheckEligibility(string patientId, string payerCode);
        GatewayResult SubmitClaim(string claimId, string patientId, decimal amount);
        GatewayResult RequestPriorAuthorization(string requestId, string patientId, string drugCode);
    }
}
