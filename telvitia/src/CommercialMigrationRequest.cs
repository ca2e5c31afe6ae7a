/*
 * A plain settable holder for a verified backup path and two boolean migration flags.
 */
namespace telvitia
{
    internal sealed class CommercialMigrationRequest
    {
        public string? VerifiedBackupPath { get; set; }
        public bool IsTestDatabase { get; set; }
        public bool AcknowledgeNoHistoricalLotBackfill { get; set; }
    }
}
