// The persistence contract of a manual inventory movement's source id, as the application's InventoryPostService
// and the SQL Server SqlInventoryPostRepository apply it, plus the small fixture the recovery checks post through.
using System;
using System.Text.RegularExpressions;
using PharmacyManagement.Application;

namespace telvitia
{
    internal static class SourceNameContract
    {
        /// <summary>
        /// Accepts a source id that is stored unchanged: 1 to 50 of A-Z, a-z, 0-9, "_" and "-" (the
        /// NVARCHAR(50) column and InventoryPostService's check). Gives the stored source type, the
        /// audit action, and the audit marker the repository searches for when a request is replayed.
        /// </summary>
        internal static bool TryBuild(string sourceId, SourceContractScope scope, InventoryPostKind kind,
            out string sourceType, out string auditAction, out string auditMarker)
        {
            sourceType = auditAction = auditMarker = null;
            if (scope != SourceContractScope.InventoryPost || !Enum.IsDefined(typeof(InventoryPostKind), kind) || !IsValidSourceId(sourceId)) return false;
            var request = new InventoryPostRequest(kind, sourceId, string.Empty, 0, null, string.Empty);
            sourceType = request.SourceType;
            auditAction = request.AuditAction;
            auditMarker = "مرجع الحركة: " + sourceId + "،";
            return true;
        }

        internal static bool IsValidSourceId(string sourceId)
        {
            return sourceId != null && Regex.IsMatch(sourceId, "^[A-Za-z0-9_-]{1,50}$");
        }
    }

    /// <summary>One movement line as a single persistence attempt: its source id and attempt identity.</summary>
    internal sealed class InventoryPostLine
    {
        internal string SourceId { get; set; }
        internal string AttemptIdentity { get; set; }
    }

    internal sealed class ManualInventoryPostFixture
    {
        internal InventoryPostLine Line { get; set; }

        /// <summary>True when the line is one exact attempt: a contract-valid source id and an attempt identity.</summary>
        internal bool ExactUnitOfWork()
        {
            return Line != null && SourceNameContract.IsValidSourceId(Line.SourceId) && !string.IsNullOrWhiteSpace(Line.AttemptIdentity);
        }
    }
}
