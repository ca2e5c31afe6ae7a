// Interfaces of the desktop program whose implementers already stand in other files; each one
// carries only the members its implementers and callers use.
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// The three writes the sales recovery coordinator needs. SalesInvoiceOperation implements it
    /// explicitly; the self-tests put controlled ports in its place.
    /// </summary>
    internal interface ISalesWriteRecoveryPort
    {
        SalesInvoiceIssueResult Issue(SalesWriteIntent intent, SalesWriteExecutionContext execution);
        SalesReceiptObservation Observe(SalesWriteIntent intent, SalesWriteExecutionContext execution);
        SalesReceiptObservation Abandon(SalesWriteIntent intent, SalesWriteExecutionContext execution);
    }

    /// <summary>
    /// What the system monitor form reads through; SystemMonitorReadSession is the implementation.
    /// </summary>
    internal interface ISystemMonitorReadSession
    {
        Task EnsureAccessAsync(CancellationToken cancellation);
        void EnsureContext();
        Task<SystemMonitorReadService.Snapshot> LoadAsync(CancellationToken cancellation);
    }

    /// <summary>
    /// Checks a prescription for a patient with an outside gateway; SimulatedPrescriptionGateway is
    /// the only implementation so far.
    /// </summary>
    internal interface IPrescriptionGateway
    {
        GatewayResult Validate(PrescriptionRecord prescription, PatientRecord patient);
    }
}
