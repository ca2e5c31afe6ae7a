/*
 * Exercises Billing's history row filter and its inline invoice-details view without a database.
 * Run builds three small in-memory tables and sends each case through Expect, which asks
 * Billing.BuildHistoryRowFilter for a filter string, applies it to the table's DefaultView and
 * compares the visible row count. VerifyInlineDetails opens a Billing form once per text direction
 * and drives the details view through reflection and a button click. Every failed check throws
 * InvalidOperationException, so a PASS line prints only after all earlier checks held. The read
 * context and session below tie an issuer-profile load to the permission and connection captured
 * when it began.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Checks the invoice history row filter against in-memory tables; no SQL is involved.
    /// </summary>
    internal static class InvoiceHistoryFilterSelfTests
    {
        internal static void Run()
        {
            // Each Expect call returns 1 or throws, so cases ends as the number of filter cases
            // that passed, 12 here.
            int cases = 0;
            DataTable commercial = CommercialRows();
            cases += Expect(commercial, string.Empty, string.Empty, string.Empty, 3, "no filter keeps every invoice");
            cases += Expect(commercial, "أحمد", string.Empty, string.Empty, 1, "free text matches a customer name");
            cases += Expect(commercial, string.Empty, "أحمد", string.Empty, 1, "customer filter is an exact match");
            cases += Expect(commercial, string.Empty, string.Empty, "1002", 1, "numeric invoice filter matches the number");
            // The invoice column is typed long, so "abc" must give a filter that parses and
            // matches nothing; a filter the DataView rejects fails inside Expect instead.
            cases += Expect(commercial, string.Empty, string.Empty, "abc", 0,
                "a text invoice number cannot match a numeric column and shows nothing");
            // Only invoice 1002, issued 10 February, lies between 1 and 28 February; passing the
            // bounds makes Expect switch the range on.
            cases += Expect(commercial, string.Empty, string.Empty, string.Empty, 1, "date range is inclusive of both ends",
                new DateTime(2026, 2, 1), new DateTime(2026, 2, 28));
            // The same bounds are swapped, yet the expected count stays 1, so the builder must
            // order them itself.
            cases += Expect(commercial, string.Empty, string.Empty, string.Empty, 1, "a reversed range is corrected instead of returning nothing",
                new DateTime(2026, 2, 28), new DateTime(2026, 2, 1));
            // The apostrophe must reach the filter as a literal character; otherwise setting
            // RowFilter throws and Expect reports the filter text.
            cases += Expect(commercial, string.Empty, "O'Brien", string.Empty, 1, "a customer name with a quote is escaped, not broken");

            DataTable legacy = LegacyRows();
            // Legacy tables key invoices by a text reference column instead of a number; of INV-7
            // and INV-8 only the first should match.
            cases += Expect(legacy, string.Empty, string.Empty, "INV-7", 1, "legacy invoices match a partial reference");
            cases += Expect(legacy, string.Empty, string.Empty, "9999", 0, "legacy invoices refuse a reference that does not exist");

            DataTable customers = CustomerRows();
            cases += Expect(customers, string.Empty, "سالم", string.Empty, 1, "customer mode uses the same customer column");
            // Only C1, updated 12 March, falls inside March; C2 is dated April.
            cases += Expect(customers, string.Empty, string.Empty, string.Empty, 1, "customer mode filters on its own date column",
                new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
            // Runs once right-to-left and once left-to-right, so text direction and layout are
            // checked in both orientations.
            VerifyInlineDetails(false);
            VerifyInlineDetails(true);

            Console.WriteLine("PASS invoice history filter: " + cases +
                " cases across commercial, legacy and customer tables; escaping, numeric invoice identity, reversed range and empty results; no SQL.");
        }

        /// <summary>
        /// Opens a Billing form on its history panel, injects 60 lines through the non-public
        /// ShowInvoiceHistoryDetails, checks that they appear read-only inside the history panel
        /// with enough room, then checks that the back button restores the history list.
        /// </summary>
        private static void VerifyInlineDetails(bool leftToRight)
        {
            using var billing = new Billing(true, leftToRight);
            // Showing the form is enough: details are an internal view, not a separate window.
            billing.Show();
            // Controls.Find searches all descendants, and Single throws unless exactly one control
            // has the name, so a renamed or duplicated panel fails here.
            var history = (Panel)billing.Controls.Find("pnlInvoiceHistory", true).Single();
            var host = (Panel)billing.Controls.Find("pnlCartHost", true).Single();
            // Hiding the cart host and showing history reproduces the state from which details are
            // opened.
            host.Visible = false;
            history.Visible = true;
            // Sixty numbered lines give long content, and the exact string is compared against the
            // text box below.
            string details = string.Join(Environment.NewLine,
                Enumerable.Range(1, 60).Select(i => "INV-123 / صنف " + i));
            MethodInfo method = typeof(Billing).GetMethod("ShowInvoiceHistoryDetails",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // GetMethod returns null when no non-public instance method has that name, which turns
            // a renamed method into a clear failure rather than a NullReferenceException.
            if (method is null) throw new InvalidOperationException("Invoice details must be shown inside the sales screen.");
            method.Invoke(billing, new object[] { "Invoice", details });
            var detailPanel = (Panel)billing.Controls.Find("invoiceHistoryDetailsPanel", true).Single();
            var text = (TextBox)billing.Controls.Find("invoiceHistoryDetailsText", true).Single();
            var back = (Button)billing.Controls.Find("btnBackToInvoiceHistory", true).Single();
            // The text must equal the input exactly, and RightToLeft must be No for left-to-right
            // and Yes otherwise.
            if (!detailPanel.Visible || !text.ReadOnly || text.Text != details ||
                text.RightToLeft != (leftToRight ? RightToLeft.No : RightToLeft.Yes))
                throw new InvalidOperationException("Invoice details did not remain readable inside sales.");
            // Forces pending layout so the bounds read next reflect the arranged sizes.
            billing.PerformLayout();
            detailPanel.PerformLayout();
            Console.WriteLine("Inline details bounds: history=" + history.Bounds + "; panel=" + detailPanel.Bounds + "; text=" + text.Bounds);
            // Child index 0 is the front of the z-order, so the detail panel must sit above the
            // history content; the minimum sizes are in pixels.
            if (history.Controls.GetChildIndex(detailPanel) != 0 ||
                detailPanel.Width < 200 || detailPanel.Height < 120 ||
                text.Width < 150 || text.Height < 60)
                throw new InvalidOperationException("Invoice details do not have enough visible space.");
            // Screenshots are optional: when this environment variable names a folder, one PNG of
            // the detail panel is written per orientation.
            string screenshotFolder = Environment.GetEnvironmentVariable("PHARMACY_QA_INLINE_SCREENSHOTS");
            if (!string.IsNullOrWhiteSpace(screenshotFolder))
            {
                Directory.CreateDirectory(screenshotFolder);
                billing.PerformLayout();
                // The bitmap matches the panel size so DrawToBitmap captures the whole panel from
                // 0,0.
                using (var bitmap = new Bitmap(detailPanel.Width, detailPanel.Height))
                {
                    detailPanel.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                    bitmap.Save(Path.Combine(screenshotFolder, leftToRight ? "sales-history-ltr.png" : "sales-history-rtl.png"));
                }
            }
            // PerformClick runs the back button's handler; afterwards the panel must be hidden,
            // its text empty and the history panel visible.
            back.PerformClick();
            if (detailPanel.Visible || text.Text.Length != 0 || !history.Visible) throw new InvalidOperationException("Returning from invoice details did not restore history.");
            billing.Close();
            Console.WriteLine("PASS inline sales invoice details: 60 lines, read-only, back to history; LTR=" + leftToRight);
        }

        private static DataTable CommercialRows()
        {
            var table = new DataTable();
            table.Columns.Add("رقم الفاتورة", typeof(long));
            table.Columns.Add("اسم العميل");
            table.Columns.Add("تاريخ الإصدار", typeof(DateTime));
            table.Columns.Add("إجمالي الفاتورة", typeof(decimal));
            table.Rows.Add(1001L, "أحمد", new DateTime(2026, 1, 15), 120m);
            table.Rows.Add(1002L, "سالم", new DateTime(2026, 2, 10), 250m);
            table.Rows.Add(1003L, "O'Brien", new DateTime(2026, 3, 5), 75m);
            return table;
        }

        private static DataTable LegacyRows()
        {
            var table = new DataTable();
            table.Columns.Add("مرجع الفاتورة");
            table.Columns.Add("اسم العميل");
            table.Columns.Add("تاريخ الإصدار", typeof(DateTime));
            table.Rows.Add("INV-7", "أحمد", new DateTime(2026, 1, 20));
            table.Rows.Add("INV-8", "سالم", new DateTime(2026, 2, 21));
            return table;
        }

        private static DataTable CustomerRows()
        {
            var table = new DataTable();
            table.Columns.Add("رقم العميل");
            table.Columns.Add("اسم العميل");
            table.Columns.Add("آخر تحديث", typeof(DateTime));
            table.Rows.Add("C1", "سالم", new DateTime(2026, 3, 12));
            table.Rows.Add("C2", "نورة", new DateTime(2026, 4, 2));
            return table;
        }

        private static int Expect(DataTable rows, string text, string customer, string invoiceNumber, int expected,
            string description, DateTime? from = null, DateTime? to = null)
        {
            // Both bounds default to today and are cut to midnight, but useRange stays false
            // unless a bound was passed, so date-free cases apply no range.
            DateTime start = (from ?? DateTime.Today).Date;
            DateTime end = (to ?? DateTime.Today).Date;
            bool useRange = from is not null || to is not null;
            string filter = Billing.BuildHistoryRowFilter(rows, text, customer, invoiceNumber, useRange, start, end);
            // DefaultView is shared per table, so each case replaces the previous case's filter
            // instead of adding to it.
            DataView view = rows.DefaultView;
            // Assigning RowFilter parses the expression, so a malformed filter surfaces here and
            // is rethrown with the case description and filter text.
            try { view.RowFilter = filter; }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    "History filter produced an invalid row filter for: " + description + " -> " + filter, exception);
            }
            // view.Count counts only the rows that pass the filter.
            if (view.Count != expected)
                throw new InvalidOperationException("History filter '" + description + "' returned " + view.Count +
                    " rows instead of " + expected + " (filter: " + filter + ").");
            return 1;
        }
    }

    /// <summary>Immutable authority captured when a print preview is opened.</summary>
    internal sealed class InvoiceIssuerReadContext
    {
        internal readonly long Revision;
        internal readonly string User, Role, Employee, Connection;
        internal readonly bool Authenticated, Allowed;
        /// <summary>
        /// Null strings become empty, so Usable and Matches compare lengths and values without null
        /// checks.
        /// </summary>
        internal InvoiceIssuerReadContext(long revision, string user, string role, string employee, string connection, bool authenticated, bool allowed)
        { Revision = revision; User = user ?? string.Empty; Role = role ?? string.Empty; Employee = employee ?? string.Empty; Connection = connection ?? string.Empty; Authenticated = authenticated; Allowed = allowed; }
        /// <summary>
        /// Requires authentication, permission and non-empty user, role and connection; an empty
        /// employee is allowed.
        /// </summary>
        internal bool Usable => Authenticated && Allowed && User.Length != 0 && Role.Length != 0 && Connection.Length != 0;
        /// <summary>
        /// The other context must be usable and share the revision; user, role and employee compare
        /// ignoring case, the connection string ordinally.
        /// </summary>
        internal bool Matches(InvoiceIssuerReadContext other) => other is not null && other.Usable && Revision == other.Revision
            && string.Equals(User, other.User, StringComparison.OrdinalIgnoreCase) && string.Equals(Role, other.Role, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Employee, other.Employee, StringComparison.OrdinalIgnoreCase) && string.Equals(Connection, other.Connection, StringComparison.Ordinal);
    }

    /// <summary>Pins permission and connection while a print preview is open.</summary>
    internal sealed class InvoiceIssuerReadSession : IDisposable
    {
        /// <summary>
        /// pinned is the context taken when the session opened; context yields the live one that
        /// each currency check compares against it.
        /// </summary>
        private readonly InvoiceIssuerReadContext pinned;
        private readonly Func<InvoiceIssuerReadContext> context;
        private readonly InvoiceIssuerReadService reader;
        /// <summary>
        /// These 0/1 flags are set through Interlocked and read through Volatile, so every thread
        /// sees a revocation or disposal.
        /// </summary>
        private int revoked, disposed;
        /// <summary>
        /// Cancelled on Dispose, which also cancels any load in flight through the linked token in
        /// LoadAsync.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource lifetime = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// Without a captured context the live one is pinned at construction. The service's check
        /// accepts an actor only while the session is current and the actor's user and role equal
        /// the pinned ones, ignoring case.
        /// </summary>
        internal InvoiceIssuerReadSession(IInvoiceIssuerReadRepository repository, Func<InvoiceIssuerReadContext> context, InvoiceIssuerReadContext captured = null)
        { this.context = context ?? throw new ArgumentNullException(nameof(context)); pinned = captured ?? context(); reader = new InvoiceIssuerReadService(repository, actor => IsCurrent && actor is not null && string.Equals(actor.UserName, pinned.User, StringComparison.OrdinalIgnoreCase) && string.Equals(actor.UserRole, pinned.Role, StringComparison.OrdinalIgnoreCase)); }
        internal bool IsCurrent
        {
            get
            {
                // The flags are never reset, so a disposed or revoked session stays invalid.
                if (System.Threading.Volatile.Read(ref disposed) != 0 || System.Threading.Volatile.Read(ref revoked) != 0) return false;
                bool current = pinned != null && pinned.Usable && pinned.Matches(context());
                // One mismatch latches revoked, so returning to the original context later does
                // not revive the session.
                if (!current) System.Threading.Interlocked.Exchange(ref revoked, 1);
                return current;
            }
        }
        internal async System.Threading.Tasks.Task<InvoiceIssuerProfile> LoadAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Currency is checked before and after the await, so a permission or connection change
            // during the read discards the profile with UnauthorizedAccessException; the linked
            // token stops the read when the caller cancels or the session is disposed.
            if (!IsCurrent) throw new UnauthorizedAccessException("انتهى سياق طباعة الفاتورة؛ أعد فتح المعاينة."); using var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token); var profile = await reader.LoadAsync(new OperationActor { UserName = pinned.User, UserRole = pinned.Role }, linked.Token).ConfigureAwait(false); linked.Token.ThrowIfCancellationRequested(); if (!IsCurrent) throw new UnauthorizedAccessException("انتهى سياق طباعة الفاتورة؛ أعد فتح المعاينة."); return profile;
        }
        /// <summary>
        /// Exchange makes Dispose idempotent: only the first call revokes, cancels and disposes
        /// lifetime.
        /// </summary>
        public void Dispose() { if (System.Threading.Interlocked.Exchange(ref disposed, 1) != 0) return; System.Threading.Interlocked.Exchange(ref revoked, 1); lifetime.Cancel(); lifetime.Dispose(); }
    }
}
