/*
 * Implements the authentication gateway by passing every call to the static Database helpers,
 * together with a connection string fixed at construction. Readiness, manager existence, login,
 * role and security stamp lookups, and audit writing all go through that one connection.
 */
using System;
using System.Data.SqlClient;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal sealed class LegacyAuthenticationGateway : IAuthenticationGateway
    {
        private readonly string connectionString;

        /// <summary>
        /// Uses the shared Database.ConnectionString, which goes through the same blank check
        /// below.
        /// </summary>
        internal LegacyAuthenticationGateway()
            : this(Database.ConnectionString)
        {
        }

        internal LegacyAuthenticationGateway(string connectionString)
        {
            // Null, empty or whitespace-only strings are rejected up front, so later calls never
            // reach the database with a blank connection.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException(
                    "Authentication connection is required.",
                    nameof(connectionString));
            }

            this.connectionString = connectionString;
        }

        public void EnsureOperationalReady()
        {
            Database.EnsureOperationalReady(connectionString);
        }

        public bool HasManager()
        {
            return Database.HasManager(connectionString);
        }

        public string AuthenticateEmployeeId(string userName, string password)
        {
            return Database.AuthenticateEmployeeId(userName, password, connectionString);
        }

        public string GetEmployeeRoleById(string employeeId)
        {
            return Database.GetEmployeeRoleById(employeeId, connectionString);
        }

        public string GetEmployeeSecurityStampById(string employeeId)
        {
            return Database.GetEmployeeSecurityStampById(employeeId, connectionString);
        }

        /// <summary>
        /// The actor is reduced to its user name and role, which are the only parts the audit write
        /// receives.
        /// </summary>
        public void WriteAudit(string action, string entity, string details, OperationActor actor)
        {
            Database.WriteAudit(
                action,
                entity,
                details,
                actor.UserName,
                actor.UserRole,
                connectionString);
        }
    }
}
