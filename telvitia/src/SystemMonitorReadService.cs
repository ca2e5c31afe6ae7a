/*
 * Groups the alert, audit and movement tables read for a system monitor snapshot. Disposing the
 * snapshot disposes whichever tables are set and clears them, so a second Dispose does nothing.
 */
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Data;
using System.Data.SqlClient;

namespace telvitia
{
    static class SystemMonitorReadService
    {
        internal sealed class Snapshot : IDisposable
        {
            internal DataTable Alerts { get; set; }
            internal DataTable Audit { get; set; }
            internal DataTable Movements { get; set; }
            public void Dispose() { if (Alerts != null) Alerts.Dispose(); if (Audit != null) Audit.Dispose(); if (Movements != null) Movements.Dispose(); Alerts = Audit = Movements = null; }
        }
    }
}
