// Small read repositories for editors and print: journal editor choices (accounts, cost centres,
// currencies), named medicine rows for frequent-medicine suggestions, and the invoice issuer
// profile (dbo.PharmacyProfileTb, key MAIN).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// Builds one snapshot for the journal editor from three reads: accounts and cost centres
    /// through the accounting lookup repository, and currencies through its own query on the same
    /// connection factory.
    /// </summary>
    public sealed class SqlJournalEditorLookupReadRepository : IJournalEditorLookupReadRepository
    {
        private readonly Func<SqlConnection> connectionFactory;
        /// <summary>
        /// Created in the constructor over the same factory, so both repositories reach the same
        /// database.
        /// </summary>
        private readonly SqlAccountingLookupReadRepository lookups;
        public SqlJournalEditorLookupReadRepository(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            lookups = new SqlAccountingLookupReadRepository(connectionFactory);
        }

        /// <summary>
        /// Only active accounts are offered for new lines. The snapshot constructor rejects a
        /// currency list without exactly one system currency.
        /// </summary>
        public async Task<JournalEditorLookupSnapshot> LoadAsync(CancellationToken cancellationToken)
        {
            // The three reads run one after another, each awaited before the next starts; a
            // cancellation or failure in any of them ends the load before a snapshot is built.
            var accounts = await lookups.LoadAccountsAsync(true, cancellationToken).ConfigureAwait(false);
            var centers = await lookups.LoadCostCentersAsync(cancellationToken).ConfigureAwait(false);
            var currencies = new List<JournalCurrencyLookupRow>();
            // The ORDER BY puts the system currency first and the rest by code. ISNULL turns a
            // missing symbol into an empty string, so GetString on column 2 does not fail on NULL.
            using (var connection = connectionFactory())
            using (var command = new SqlCommand("SELECT CurrencyId, CurrencyCode, ISNULL(CurrencySymbol, N''), IsSystemCurrency FROM dbo.CurrencySettingsTb ORDER BY IsSystemCurrency DESC, CurrencyCode;", connection))
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        currencies.Add(new JournalCurrencyLookupRow(reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetBoolean(3)));
            }
            // The currency list reaches the snapshot constructor wrapped read-only, after the
            // connection has been closed, so the constructor's currency check runs with no open
            // connection.
            return new JournalEditorLookupSnapshot(accounts, centers, currencies.AsReadOnly());
        }
    }

    /// <summary>
    /// Loads stock rows for an exact set of medicine names, with at most one row per name, for
    /// suggestion lists.
    /// </summary>
    public sealed class SqlFrequentMedicineSuggestionRepository : IFrequentMedicineSuggestionRepository
    {
        private readonly Func<SqlConnection> connectionFactory;
        public SqlFrequentMedicineSuggestionRepository(Func<SqlConnection> connectionFactory) { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }

        /// <summary>
        /// The service allows at most 20 names. Rows are kept only when the stored name equals a
        /// requested one ordinally, because the column collation may match names that differ in
        /// case, which the service would reject.
        /// </summary>
        public async Task<IReadOnlyList<MedicineSearchItem>> ReadNamedAsync(IReadOnlyList<string> canonicalNames, CancellationToken token)
        {
            if (canonicalNames == null) throw new ArgumentNullException(nameof(canonicalNames));
            var rows = new List<MedicineSearchItem>();
            // An empty request returns at once without a connection; the query would otherwise
            // read "IN ()", which SQL Server rejects.
            if (canonicalNames.Count == 0) return rows.AsReadOnly();
            // Checked before the connection is created, so a pre-cancelled call costs no database
            // round trip.
            token.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            using (var command = connection.CreateCommand())
            {
                var names = new List<string>();
                // Each name becomes its own NVARCHAR(200) parameter and never text in the SQL; for
                // two names the list reads "@Name0,@Name1".
                for (int i = 0; i < canonicalNames.Count; i++) { names.Add("@Name" + i); command.Parameters.Add("@Name" + i, SqlDbType.NVarChar, 200).Value = canonicalNames[i]; }
                command.CommandText = "SELECT MedName, ISNULL(Barcode, N'') AS Barcode, CompName, MedQty, Sprice, ExpDate FROM dbo.MedicineTb1 WHERE MedName IN (" + string.Join(",", names) + ");";
                await connection.OpenAsync(token).ConfigureAwait(false);
                using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                    while (await reader.ReadAsync(token).ConfigureAwait(false))
                    {
                        string name = reader.GetString(0);
                        // Two kinds of row are skipped. One is a stored name that is not an exact
                        // ordinal match, for example "PANADOL" returned for a requested "Panadol".
                        // The other is a name already added, so when several rows share a name
                        // only the first one read is kept.
                        if (!canonicalNames.Contains(name, StringComparer.Ordinal) || rows.Any(r => r.MedName == name)) continue;
                        // Results come in the reader's order, not the request's, since the query
                        // has no ORDER BY; a requested name with no matching row is simply absent.
                        rows.Add(new MedicineSearchItem { MedName = name, Barcode = reader.GetString(1), CompName = reader.GetString(2), MedQty = reader.GetInt32(3), Sprice = reader.GetInt32(4), ExpDate = reader.GetDateTime(5) });
                    }
            }
            return rows.AsReadOnly();
        }
    }

    /// <summary>
    /// Reads the single issuer profile row used on printed invoices.
    /// </summary>
    public sealed class SqlInvoiceIssuerReadRepository : IInvoiceIssuerReadRepository
    {
        private readonly Func<SqlConnection> connectionFactory;
        public SqlInvoiceIssuerReadRepository(Func<SqlConnection> connectionFactory) { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }

        /// <summary>A missing profile row gives an empty profile, so printing proceeds without a header.</summary>
        public async Task<InvoiceIssuerProfile> LoadAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            using (var command = new SqlCommand("SELECT NameAr, NameEn, CommercialRegNo, Mobile, Phone, TaxNo, Address, Website, LogoPath FROM dbo.PharmacyProfileTb WHERE ProfileKey = @ProfileKey;", connection))
            {
                // The key is fixed, so the MAIN row is the only one ever read, whatever other
                // profiles the table holds.
                command.Parameters.Add("@ProfileKey", SqlDbType.NVarChar, 20).Value = "MAIN";
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                // With SingleRow only the first matching row is read, even if more rows match.
                using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken).ConfigureAwait(false))
                {
                    if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return new InvoiceIssuerProfile(null, null, null, null, null, null, null, null, null);
                    // Each of the nine columns goes through this helper, so a NULL column becomes
                    // a null property rather than a cast error.
                    Func<int, string> text = index => reader.IsDBNull(index) ? null : reader.GetString(index);
                    return new InvoiceIssuerProfile(text(0), text(1), text(2), text(3), text(4), text(5), text(6), text(7), text(8));
                }
            }
        }
    }
}
