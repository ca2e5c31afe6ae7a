/*
 * Forwards the caller's connection, transaction and UTC business date unchanged to
 * SqlBusinessPeriodPolicy.EnsureBusinessDateOpen, so callers in this assembly run that check
 * inside their own open transaction.
 */
using System;
using System.Data.SqlClient;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal static class CommercialAccountingPeriodPolicy
    {
        internal static void EnsureBusinessDateOpen(
            SqlConnection connection,
            SqlTransaction transaction,
            DateTime businessDateUtc)
            => SqlBusinessPeriodPolicy.EnsureBusinessDateOpen(connection, transaction, businessDateUtc);
    }
}
