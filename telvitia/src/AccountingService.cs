/*
 * Posts sales, sales-return, purchase and cancellation journal entries on a connection and
 * transaction that the caller supplies. Each posting builds balanced debit and credit lines from
 * fixed account codes and hands them to the journal writer. A source-type and source-id lookup
 * guards against posting twice: original sales and purchases are skipped or return the existing
 * entry id, while cancellations throw. Tax inside a gross amount is extracted at the effective
 * rate, and a return refund can be split between a settlement account and the customer balance. It
 * also reads ledgers, balances, vouchers, period-close readiness and tax settings, and saves tax
 * settings in a serializable transaction whose commit depends on the session still being current.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    /// <summary>
    /// Holds no state of its own beyond the constants and reads the session context for the acting
    /// user. The posting methods that take a connection and transaction never commit or dispose
    /// them, so the caller owns the unit of work around each posting.
    /// </summary>
    internal static class AccountingService
    {
        /// <summary>
        /// Chart-of-accounts codes used by the posting methods below. They are matched as exact
        /// strings against AccountCode in journal lines and in the ledger and balance queries, so
        /// changing one moves where new postings land without moving existing rows.
        /// </summary>
        public const string CashAccount = "1000";
        public const string BankAccount = "1010";
        public const string CustomersAccount = "1100";
        public const string InventoryAccount = "1200";
        public const string SuppliersAccount = "2000";
        public const string OutputTaxAccount = "2100";
        public const string InputTaxAccount = "1210";
        public const string CapitalAccount = "3000";
        public const string RetainedEarningsAccount = "3100";
        public const string SalesAccount = "4000";
        public const string PurchasesAccount = "5000";

        /// <summary>
        /// Shortest sales overload: no currency check, the current time as entry date, and tax
        /// derived from the effective rate. With costOfGoods left at zero, no cost pair is posted.
        /// </summary>
        public static void PostSalesInvoice(
            SqlConnection connection,
            SqlTransaction transaction,
            string invoiceId,
            decimal totalAmount,
            string description,
            decimal costOfGoods = 0m)
        {
            PostSalesInvoice(connection, transaction, invoiceId, totalAmount, description, costOfGoods, null, null, null);
        }

        /// <summary>
        /// Gross sales posting, where totalAmount already includes tax. Example: total 115 at rate
        /// 15 gives tax 15 and revenue 100, posted as Cash Dr 115, Sales Cr 100 and OutputTax Cr
        /// 15. It returns nothing, so callers cannot tell a skipped invoice from a posted one.
        /// </summary>
        public static void PostSalesInvoice(
            SqlConnection connection,
            SqlTransaction transaction,
            string invoiceId,
            decimal totalAmount,
            string description,
            decimal costOfGoods,
            string expectedSystemCurrencyCode,
            DateTime? entryDate = null,
            decimal? includedTax = null)
        {
            // A non-positive total or an already-posted invoice is skipped silently. This makes
            // reposting the same invoice a no-op instead of a duplicate entry.
            if (totalAmount <= 0m || IsSourcePosted(connection, transaction, "SalesInvoice", invoiceId))
            {
                return;
            }

            // The rate is read on the caller's transaction, and it is read even when includedTax
            // is supplied.
            var taxRate = GetEffectiveTaxRate(connection, transaction);
            // When the caller supplies the included tax it is used as is. Otherwise it is derived
            // from the current effective rate, so revenue is the total less that tax.
            var tax = includedTax ?? CalculateIncludedTax(totalAmount, taxRate);
            // Revenue is the remainder, not a separately rounded figure, so however the tax was
            // rounded, revenue plus tax is exactly the cash debited.
            var revenue = totalAmount - tax;
            // The cash debit and the sales credit are always present. The tax line and the cost
            // lines are appended only when their amounts are positive.
            var lines = new List<JournalLineInput>
            {
                new JournalLineInput { AccountCode = CashAccount, Debit = totalAmount, Description = description },
                new JournalLineInput { AccountCode = SalesAccount, Credit = revenue, Description = description }
            };
            // The tax line is added only when positive. Cash debit equals revenue plus tax, which
            // keeps the entry balanced.
            if (tax > 0m)
            {
                lines.Add(new JournalLineInput { AccountCode = OutputTaxAccount, Credit = tax, Description = description });
            }
            // The cost pair debits purchases and credits inventory by the same amount, so it moves
            // cost without affecting the balance of the sale lines.
            if (costOfGoods > 0m)
            {
                // Both cost lines carry the same fixed prefix before the description, so they can
                // be told apart from the sale lines in ledger listings.
                lines.Add(new JournalLineInput { AccountCode = PurchasesAccount, Debit = costOfGoods, Description = "تكلفة " + description });
                lines.Add(new JournalLineInput { AccountCode = InventoryAccount, Credit = costOfGoods, Description = "تكلفة " + description });
            }
            // The entry date falls back to the current time, the creator comes from the session,
            // and any currency code is passed through to the sales writer unchanged.
            CreateSalesJournalEntry(connection, transaction, entryDate ?? DateTime.Now, "SalesInvoice", invoiceId, description, SessionContext.CurrentUser, lines, expectedSystemCurrencyCode);
        }

        /// <summary>
        /// Writes a mirror of the sales lines the caller supplies, under source type
        /// SalesInvoiceCancellation keyed by the original invoice reference, then links the
        /// cash-box records. The original SalesInvoice entry is not touched by this method.
        /// </summary>
        public static void PostSalesInvoiceCancellation(
            SqlConnection connection,
            SqlTransaction transaction,
            string originalInvoiceReference,
            string description,
            IEnumerable<JournalLineInput> originalLines,
            DateTime entryDate)
        {
            // A blank reference is rejected here because IsSourcePosted treats a blank id as never
            // posted, which would let the same blank reference be cancelled repeatedly.
            if (string.IsNullOrWhiteSpace(originalInvoiceReference))
            {
                throw new ArgumentException("مرجع الفاتورة الأصلية مطلوب للإلغاء.", nameof(originalInvoiceReference));
            }
            // A null sequence is an error, but an empty one passes these checks and yields an
            // empty reversal list.
            if (originalLines == null)
            {
                throw new ArgumentNullException(nameof(originalLines));
            }
            // A second cancellation of the same invoice is an error, not a silent skip, unlike
            // original posting.
            if (IsSourcePosted(connection, transaction, "SalesInvoiceCancellation", originalInvoiceReference))
            {
                throw new InvalidOperationException("تم إلغاء هذه الفاتورة مسبقاً.");
            }

            // Debit and credit are swapped line by line, so a balanced original yields a balanced
            // reversal. Null, codeless and zero lines are dropped first.
            var reversedLines = originalLines
                .Where(line => line != null
                    && !string.IsNullOrWhiteSpace(line.AccountCode)
                    && (line.Debit > 0m || line.Credit > 0m))
                .Select(line => new JournalLineInput
                {
                    AccountCode = line.AccountCode,
                    Debit = line.Credit,
                    Credit = line.Debit,
                    Description = string.IsNullOrWhiteSpace(line.Description)
                        ? description
                        : "عكس: " + line.Description,
                    CostCenterId = line.CostCenterId
                })
                .ToList();

            // The entry date comes from the caller with no default to the current time, and the
            // creator is taken from the session.
            CreateSalesJournalEntry(connection, transaction, entryDate, "SalesInvoiceCancellation", originalInvoiceReference,
                description, SessionContext.CurrentUser, reversedLines);
            // Cash-box linking runs on the same transaction after the reversal is written, so both
            // commit or fail together.
            PharmacyManagement.Infrastructure.SqlServer.SqlCashBoxJournalRepository.LinkSaleCancellationCash(
                connection, transaction, originalInvoiceReference);
        }

        /// <summary>
        /// Totals-based sales posting that returns the journal entry id. It takes the taxable and
        /// tax totals precomputed in InvoiceTotals and can split payment between cash and customer
        /// credit. Example: net 115, taxable 100, tax 15, credit 40 gives Cash Dr 75, Customers Dr
        /// 40, Sales Cr 100 and OutputTax Cr 15.
        /// </summary>
        public static int PostSalesInvoice(
            SqlConnection connection,
            SqlTransaction transaction,
            string invoiceId,
            InvoiceTotals totals,
            string description,
            decimal costOfGoods,
            DateTime entryDate,
            decimal customerCreditApplied = 0m)
        {
            if (totals == null)
            {
                throw new ArgumentNullException(nameof(totals));
            }
            // A non-positive net total posts nothing and returns 0 instead of an entry id.
            if (totals.NetTotal <= 0m)
            {
                return 0;
            }
            // Validation runs only after the zero check, so a non-positive net total returns 0
            // without the totals contract ever being checked.
            InvoiceTotalsContract.Validate(totals);
            customerCreditApplied = InvoiceTotalsCalculator.Round(customerCreditApplied);
            // Customer credit is rounded before the range check. It cannot exceed the net total,
            // or the cash debit would go negative.
            if (customerCreditApplied < 0m || customerCreditApplied > totals.NetTotal)
            {
                throw new InvalidOperationException("رصيد العميل المستخدم لا يطابق إجمالي الفاتورة.");
            }

            // Reposting an invoice returns the existing entry id, so callers get the same id on
            // retry.
            var existingJournalEntryId = GetJournalEntryIdBySource(connection, transaction, "SalesInvoice", invoiceId);
            // Any positive id counts as already posted; the existing entry is not compared with
            // the new totals.
            if (existingJournalEntryId > 0)
            {
                return existingJournalEntryId;
            }
            // Cash plus customer-balance debits equal the net total. The credits (taxable total
            // plus tax) balance only if the totals contract holds, which Validate checks above.
            var cashDebit = InvoiceTotalsCalculator.Round(totals.NetTotal - customerCreditApplied);
            var lines = new List<JournalLineInput>();
            // Fully credit-paid invoices carry no cash line, and cash-only invoices carry no
            // customer line.
            if (cashDebit > 0m)
            {
                lines.Add(new JournalLineInput { AccountCode = CashAccount, Debit = cashDebit, Description = description });
            }
            if (customerCreditApplied > 0m)
            {
                lines.Add(new JournalLineInput { AccountCode = CustomersAccount, Debit = customerCreditApplied, Description = "استخدام رصيد العميل - " + description });
            }
            // The sales credit is added even when TaxableTotal is zero. Only the cash, customer,
            // tax and cost lines are conditional.
            lines.Add(new JournalLineInput { AccountCode = SalesAccount, Credit = totals.TaxableTotal, Description = description });
            if (totals.TaxTotal > 0m)
            {
                lines.Add(new JournalLineInput { AccountCode = OutputTaxAccount, Credit = totals.TaxTotal, Description = description });
            }
            if (costOfGoods > 0m)
            {
                lines.Add(new JournalLineInput { AccountCode = PurchasesAccount, Debit = costOfGoods, Description = "تكلفة " + description });
                lines.Add(new JournalLineInput { AccountCode = InventoryAccount, Credit = costOfGoods, Description = "تكلفة " + description });
            }

            // Unlike the gross overload, no expected currency code is passed to the writer here.
            return CreateSalesJournalEntry(
                connection,
                transaction,
                entryDate,
                "SalesInvoice",
                invoiceId,
                description,
                SessionContext.CurrentUser,
                lines);
        }

        /// <summary>
        /// Passes a null allocation, which selects the single-account line builder in the main
        /// overload.
        /// </summary>
        public static int PostSalesReturnCreditNote(
            SqlConnection connection,
            SqlTransaction transaction,
            string returnInvoiceId,
            InvoiceTotals totals,
            decimal restoredInventoryCost,
            string refundMethod,
            string description,
            DateTime entryDate)
        {
            return PostSalesReturnCreditNote(connection, transaction, returnInvoiceId, totals, restoredInventoryCost,
                refundMethod, description, entryDate, null);
        }

        /// <summary>
        /// Posts a sales-return credit note under source type CommercialSalesReturn. It returns the
        /// new or existing entry id, or 0 when no lines result, as when the taxable, net and tax
        /// totals and the restored cost are all zero.
        /// </summary>
        public static int PostSalesReturnCreditNote(
            SqlConnection connection,
            SqlTransaction transaction,
            string returnInvoiceId,
            InvoiceTotals totals,
            decimal restoredInventoryCost,
            string refundMethod,
            string description,
            DateTime entryDate,
            CommercialReturnRefundAllocation allocation)
        {
            // A blank id is rejected before anything is built, so the duplicate lookup below
            // always has a real key.
            if (string.IsNullOrWhiteSpace(returnInvoiceId))
            {
                throw new ArgumentException("مرجع إشعار المرتجع مطلوب.", nameof(returnInvoiceId));
            }

            // With no allocation the whole refund goes to the single settlement account chosen by
            // refund method.
            var lines = allocation == null
                ? BuildCommercialSalesReturnJournalLines(totals, restoredInventoryCost, refundMethod, description)
                : BuildCommercialSalesReturnJournalLines(totals, restoredInventoryCost, refundMethod, description,
                    allocation);
            // Lines are built and validated before the duplicate check, so invalid input throws
            // even if a return was already posted.
            if (lines.Count == 0)
            {
                return 0;
            }

            // A return posted again returns its existing entry id instead of writing a second one.
            var existingJournalEntryId = GetJournalEntryIdBySource(connection, transaction, "CommercialSalesReturn", returnInvoiceId);
            if (existingJournalEntryId > 0)
            {
                return existingJournalEntryId;
            }
            // The creator is the session user, and no currency code is passed.
            return CreateSalesJournalEntry(
                connection,
                transaction,
                entryDate,
                "CommercialSalesReturn",
                returnInvoiceId,
                description,
                SessionContext.CurrentUser,
                lines);
        }

        /// <summary>
        /// Builds credit-note lines without touching the database. Example: taxable 100, tax 15,
        /// net 115, method Card, restored cost 60 gives Sales Dr 100, Bank Cr 115, OutputTax Dr 15,
        /// Inventory Dr 60 and Purchases Cr 60, which balances at 175 each side.
        /// </summary>
        internal static List<JournalLineInput> BuildCommercialSalesReturnJournalLines(
            InvoiceTotals totals,
            decimal restoredInventoryCost,
            string refundMethod,
            string description)
        {
            if (totals == null)
            {
                throw new ArgumentNullException(nameof(totals));
            }
            // A negative cost is rejected, while zero simply leaves out the inventory pair.
            if (restoredInventoryCost < 0m)
            {
                throw new InvalidOperationException("تكلفة المرتجع التي ستعود للمخزون لا يمكن أن تكون سالبة.");
            }
            // The totals are validated before the refund method is mapped, so bad totals are
            // reported ahead of an unknown method.
            InvoiceTotalsContract.Validate(totals);

            // An unknown or blank refund method throws here, before any line is built.
            var refundAccount = GetCommercialSalesReturnSettlementAccount(refundMethod);
            var lines = new List<JournalLineInput>();
            // A credit note mirrors a sale: sales and output tax are debited, and the settlement
            // account is credited with the net total.
            if (totals.TaxableTotal > 0m)
            {
                lines.Add(new JournalLineInput { AccountCode = SalesAccount, Debit = totals.TaxableTotal, Description = description });
            }
            if (totals.NetTotal > 0m)
            {
                lines.Add(new JournalLineInput { AccountCode = refundAccount, Credit = totals.NetTotal, Description = description });
            }
            if (totals.TaxTotal > 0m)
            {
                lines.Add(new JournalLineInput { AccountCode = OutputTaxAccount, Debit = totals.TaxTotal, Description = description });
            }
            // Restored stock reverses the cost pair of a sale, debiting inventory and crediting
            // purchases.
            if (restoredInventoryCost > 0m)
            {
                lines.Add(new JournalLineInput { AccountCode = InventoryAccount, Debit = restoredInventoryCost, Description = "تكلفة " + description });
                lines.Add(new JournalLineInput { AccountCode = PurchasesAccount, Credit = restoredInventoryCost, Description = "تكلفة " + description });
            }
            return lines;
        }

        /// <summary>
        /// Same lines as the single-account builder, except that the net credit is split between
        /// the allocation's cash account and the customers account. Example: net 115 with cash 75
        /// and balance 40 on method Cash gives Sales Dr 100, Cash Cr 75, Customers Cr 40 and
        /// OutputTax Dr 15.
        /// </summary>
        internal static List<JournalLineInput> BuildCommercialSalesReturnJournalLines(
            InvoiceTotals totals,
            decimal restoredInventoryCost,
            string refundMethod,
            string description,
            CommercialReturnRefundAllocation allocation)
        {
            // A null allocation falls back to the single-account builder, so both overloads give
            // the same lines in that case.
            if (allocation == null)
            {
                return BuildCommercialSalesReturnJournalLines(totals, restoredInventoryCost, refundMethod, description);
            }
            if (totals == null)
            {
                throw new ArgumentNullException(nameof(totals));
            }
            // The method is mapped first, so an unknown method throws before the allocation is
            // inspected.
            var expectedSettlement = GetCommercialSalesReturnSettlementAccount(refundMethod);
            // The allocation must name the same account the refund method maps to, so the cash
            // part cannot land in a different account than the method implies.
            if (!string.Equals(expectedSettlement, allocation.CashSettlementAccount, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("حساب تسوية الاسترداد المقسّم لا يطابق طريقة الاسترداد.");
            }
            // Zero parts are allowed and simply produce no line for that part.
            if (allocation.CashAmount < 0m || allocation.CustomerBalanceAmount < 0m)
            {
                throw new InvalidOperationException("أقسام الاسترداد المقسّم لا تقبل قيماً سالبة.");
            }
            // Cash and customer-balance parts must together equal the credit note net total, after
            // rounding.
            if (InvoiceTotalsCalculator.Round(allocation.CashAmount + allocation.CustomerBalanceAmount) != totals.NetTotal)
            {
                throw new InvalidOperationException("مجاميع الاسترداد المقسّم لا تطابق صافي الإشعار الدائن.");
            }
            // The checks run in a different order from the single-account builder: method and
            // allocation errors surface before totals or cost errors.
            InvoiceTotalsContract.Validate(totals);
            if (restoredInventoryCost < 0m)
            {
                throw new InvalidOperationException("تكلفة المرتجع التي ستعود للمخزون لا يمكن أن تكون سالبة.");
            }

            var lines = new List<JournalLineInput>();
            if (totals.TaxableTotal > 0m)
            {
                lines.Add(new JournalLineInput { AccountCode = SalesAccount, Debit = totals.TaxableTotal, Description = description });
            }
            // The cash part credits the account named in the allocation, which the check above has
            // already tied to the refund method.
            if (allocation.CashAmount > 0m)
            {
                lines.Add(new JournalLineInput { AccountCode = allocation.CashSettlementAccount, Credit = allocation.CashAmount, Description = description });
            }
            if (allocation.CustomerBalanceAmount > 0m)
            {
                lines.Add(new JournalLineInput { AccountCode = CustomersAccount, Credit = allocation.CustomerBalanceAmount, Description = description });
            }
            if (totals.TaxTotal > 0m)
            {
                lines.Add(new JournalLineInput { AccountCode = OutputTaxAccount, Debit = totals.TaxTotal, Description = description });
            }
            if (restoredInventoryCost > 0m)
            {
                lines.Add(new JournalLineInput { AccountCode = InventoryAccount, Debit = restoredInventoryCost, Description = "تكلفة " + description });
                lines.Add(new JournalLineInput { AccountCode = PurchasesAccount, Credit = restoredInventoryCost, Description = "تكلفة " + description });
            }
            return lines;
        }

        /// <summary>
        /// Maps a refund method name to the account credited with the refund. The credit-note
        /// builders and the refund splitter share it, so the check on the allocation's account
        /// holds whenever the allocation came from the splitter with the same method.
        /// </summary>
        internal static string GetCommercialSalesReturnSettlementAccount(string refundMethod)
        {
            // Method names are trimmed and compared case-sensitively. Cash and OriginalMethod both
            // settle through the cash account, and unknown or empty methods throw.
            switch ((refundMethod ?? string.Empty).Trim())
            {
                case "Cash":
                case "OriginalMethod":
                    return CashAccount;
                case "Card":
                    return BankAccount;
                case "Credit":
                    return CustomersAccount;
                default:
                    throw new InvalidOperationException("طريقة تسوية المرتجع غير معروفة.");
            }
        }

        /// <summary>
        /// First of a chain of purchase overloads that fill in defaults one at a time: the current
        /// time, then the session user, then Cash payment, then no currency code.
        /// </summary>
        public static void PostPurchaseInvoice(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId,
            decimal totalAmount,
            string description)
        {
            PostPurchaseInvoice(connection, transaction, purchaseId, totalAmount, description, DateTime.Now);
        }

        /// <summary>
        /// Supplies the session user as the actor.
        /// </summary>
        public static void PostPurchaseInvoice(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId,
            decimal totalAmount,
            string description,
            DateTime entryDate)
        {
            PostPurchaseInvoice(connection, transaction, purchaseId, totalAmount, description, entryDate, SessionContext.CurrentUser);
        }

        /// <summary>
        /// Fixes the payment method to Cash, so the total is credited to the cash account.
        /// </summary>
        public static void PostPurchaseInvoice(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId,
            decimal totalAmount,
            string description,
            DateTime entryDate,
            string actorName)
        {
            PostPurchaseInvoice(connection, transaction, purchaseId, totalAmount, description, entryDate, actorName, "Cash");
        }

        /// <summary>
        /// Passes a null currency code, which selects the plain journal writer in the
        /// currency-aware method.
        /// </summary>
        public static void PostPurchaseInvoice(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId,
            decimal totalAmount,
            string description,
            DateTime entryDate,
            string actorName,
            string paymentMethod)
        {
            PostPurchaseInvoiceWithCurrency(connection, transaction, purchaseId, totalAmount, description,
                entryDate, actorName, paymentMethod, null);
        }

        /// <summary>
        /// Gross purchase posting: the whole total is credited to the settlement account and split
        /// between inventory and input tax. Example: total 230 at rate 15 gives tax 30, posted as
        /// Inventory Dr 200, InputTax Dr 30 and Cash Cr 230, or Suppliers Cr 230 for Payable.
        /// </summary>
        public static void PostPurchaseInvoiceWithCurrency(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId,
            decimal totalAmount,
            string description,
            DateTime entryDate,
            string actorName,
            string paymentMethod,
            string expectedSystemCurrencyCode)
        {
            // The payment method is resolved before the early return, so an unsupported method
            // throws even for zero totals or already-posted purchases.
            var settlementAccount = GetPurchaseSettlementAccount(paymentMethod);
            // As with gross sales, a purchase already posted returns silently, and the caller gets
            // no signal that nothing was written.
            if (totalAmount <= 0m || IsSourcePosted(connection, transaction, "PurchaseInvoice", purchaseId))
            {
                return;
            }

            var taxRate = GetEffectiveTaxRate(connection, transaction);
            // Purchase totals are treated as tax-inclusive at the current rate. Inventory gets the
            // net amount and input tax the remainder.
            var tax = CalculateIncludedTax(totalAmount, taxRate);
            // Inventory cost is the remainder, so inventory plus tax always equals the credited
            // total whatever rounding the tax received.
            var inventoryCost = totalAmount - tax;
            var lines = new List<JournalLineInput>
            {
                new JournalLineInput { AccountCode = InventoryAccount, Debit = inventoryCost, Description = description },
                new JournalLineInput { AccountCode = settlementAccount, Credit = totalAmount, Description = description }
            };
            if (tax > 0m)
            {
                lines.Add(new JournalLineInput { AccountCode = InputTaxAccount, Debit = tax, Description = description });
            }
            // A currency code routes through the currency-checked writer, blocking synchronously
            // on its async call. Null takes the plain writer.
            if (expectedSystemCurrencyCode != null)
            {
                SqlJournalWriter.CreateWithCurrencyAsync(connection, transaction, entryDate,
                    "PurchaseInvoice", purchaseId, description,
                    string.IsNullOrWhiteSpace(actorName) ? "Unknown" : actorName.Trim(),
                    lines.Select(line => new JournalLineValues(line.AccountCode, line.Debit, line.Credit, line.Description, line.CostCenterId)),
                    expectedSystemCurrencyCode,
                    System.Threading.CancellationToken.None, true)
                    .GetAwaiter().GetResult();
                return;
            }
            // Both writer paths trim the actor name and replace a blank one with Unknown, so the
            // creator is recorded the same way either way.
            CreateJournalEntry(
                connection,
                transaction,
                entryDate,
                "PurchaseInvoice",
                purchaseId,
                description,
                string.IsNullOrWhiteSpace(actorName) ? "Unknown" : actorName.Trim(),
                lines);
        }

        /// <summary>
        /// Maps a purchase payment method to the credited account. Unlike the refund mapping, blank
        /// input is accepted here, and names such as Card or Credit are not purchase methods and
        /// throw.
        /// </summary>
        internal static string GetPurchaseSettlementAccount(string paymentMethod)
        {
            switch ((paymentMethod ?? string.Empty).Trim())
            {
                // An empty or null payment method defaults to cash.
                case "":
                case "Cash":
                    return CashAccount;
                case "Payable":
                    return SuppliersAccount;
                default:
                    throw new InvalidOperationException("طريقة سداد المشتريات غير مدعومة.");
            }
        }

        /// <summary>
        /// Reverses the lines of an earlier purchase entry under source type
        /// PurchaseInvoiceCancellation and records them through the historical-currency writer with
        /// an optional currency code.
        /// </summary>
        internal static void PostPurchaseInvoiceCancellation(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId,
            string description,
            IEnumerable<JournalLineInput> originalLines,
            DateTime entryDate,
            string actorName,
            string systemCurrencyCode = null)
        {
            if (string.IsNullOrWhiteSpace(purchaseId))
            {
                throw new ArgumentException("مرجع فاتورة الشراء مطلوب.", nameof(purchaseId));
            }
            if (originalLines == null)
            {
                throw new ArgumentNullException(nameof(originalLines));
            }
            // Cancelling the same purchase twice throws instead of skipping, as with sales
            // cancellation.
            if (IsSourcePosted(connection, transaction, "PurchaseInvoiceCancellation", purchaseId))
            {
                throw new InvalidOperationException("تم إلغاء فاتورة المشتريات مسبقاً.");
            }

            // Debit and credit are swapped line by line, a fixed reversal prefix goes before each
            // line's description, and blank descriptions take the cancellation description.
            // Example: Inventory Dr 200, InputTax Dr 30, Cash Cr 230 becomes Inventory Cr 200,
            // InputTax Cr 30, Cash Dr 230.
            var reversedLines = originalLines
                .Where(line => line != null
                    && !string.IsNullOrWhiteSpace(line.AccountCode)
                    && (line.Debit > 0m || line.Credit > 0m))
                .Select(line => new JournalLineInput
                {
                    AccountCode = line.AccountCode,
                    Debit = line.Credit,
                    Credit = line.Debit,
                    Description = string.IsNullOrWhiteSpace(line.Description)
                        ? description
                        : "عكس: " + line.Description,
                    CostCenterId = line.CostCenterId
                })
                .ToList();
            // A reversal needs at least two lines and a positive, balanced total. Otherwise
            // cancellation stops before anything is written.
            if (reversedLines.Count < 2 || reversedLines.Sum(line => line.Debit) <= 0m
                || reversedLines.Sum(line => line.Debit) != reversedLines.Sum(line => line.Credit))
            {
                throw new InvalidOperationException("القيد الأصلي للمشتريات غير مكتمل أو غير متوازن؛ أوقف الإلغاء.");
            }

            // Only reached once the reversal has passed the count and balance check, so an
            // incomplete original never produces a partial cancellation.
            SqlJournalWriter.CreateHistoricalCurrency(connection, transaction, entryDate,
                "PurchaseInvoiceCancellation", purchaseId, description,
                string.IsNullOrWhiteSpace(actorName) ? "Unknown" : actorName.Trim(),
                reversedLines.Select(line => new JournalLineValues(line.AccountCode, line.Debit, line.Credit, line.Description, line.CostCenterId)),
                systemCurrencyCode);
        }

        /// <summary>
        /// Manual journal posting: it checks the PostAccountingEntry permission and then passes the
        /// request to the desktop posting service, taking no connection or transaction from the
        /// caller.
        /// </summary>
        public static int CreateJournalEntry(
            DateTime entryDate,
            string sourceType,
            string sourceId,
            string description,
            IEnumerable<JournalLineInput> lines)
        {
            RequireOperationPermission(AppOperation.PostAccountingEntry);
            return JournalPostingDesktopService.Post(entryDate, sourceType, sourceId, description, lines);
        }

        /// <summary>
        /// Sales-document writer behind every sales, sales-return and sales-cancellation posting in
        /// this class. It converts the lines to JournalLineValues, keeps null lines and a null
        /// sequence as null, and returns the created entry's Id.
        /// </summary>
        private static int CreateSalesJournalEntry(
            SqlConnection connection,
            SqlTransaction transaction,
            DateTime entryDate,
            string sourceType,
            string sourceId,
            string description,
            string createdBy,
            IEnumerable<JournalLineInput> lines,
            string expectedSystemCurrencyCode = null)
        {
            return SqlJournalWriter.CreateSalesDocument(
                connection,
                transaction,
                entryDate,
                sourceType,
                sourceId,
                description,
                createdBy,
                lines?.Select(line => line == null
                    ? null
                    : new JournalLineValues(
                        line.AccountCode, line.Debit, line.Credit, line.Description, line.CostCenterId)),
                expectedSystemCurrencyCode).Id;
        }

        /// <summary>
        /// General writer used by plain purchase posting. It converts lines the same way as the
        /// sales variant but goes through SqlJournalWriter.Create and takes no currency code.
        /// </summary>
        public static int CreateJournalEntry(
            SqlConnection connection,
            SqlTransaction transaction,
            DateTime entryDate,
            string sourceType,
            string sourceId,
            string description,
            string createdBy,
            IEnumerable<JournalLineInput> lines)
        {
            return SqlJournalWriter.Create(
                connection,
                transaction,
                entryDate,
                sourceType,
                sourceId,
                description,
                createdBy,
                lines?.Select(line => line == null
                    ? null
                    : new JournalLineValues(
                        line.AccountCode, line.Debit, line.Credit, line.Description, line.CostCenterId))).Id;
        }

        /// <summary>
        /// Posts a cash voucher after checking the PostCashVoucher permission. The cash side
        /// defaults to account 1000, and every argument is passed unchanged to the voucher posting
        /// service.
        /// </summary>
        public static int CreateVoucher(
            string voucherType,
            DateTime voucherDate,
            string partyName,
            string accountCode,
            decimal amount,
            string notes,
            string cashAccountCode = CashAccount,
            int? costCenterId = null,
            string expectedSystemCurrencyCode = null)
        {
            RequireOperationPermission(AppOperation.PostCashVoucher);
            return VoucherPostingDesktopService.Post(
                voucherType,
                voucherDate,
                partyName,
                accountCode,
                amount,
                notes,
                cashAccountCode,
                costCenterId,
                expectedSystemCurrencyCode);
        }

        /// <summary>
        /// Returns the chart of accounts from the lookup service; activeOnly is passed straight
        /// through.
        /// </summary>
        public static DataTable GetAccounts(bool activeOnly = false)
        {
            return AccountingLookupDesktopService.LoadAccounts(activeOnly);
        }

        /// <summary>
        /// Journal entry listing for a date range and source type, read through the quick-read
        /// service.
        /// </summary>
        public static DataTable GetJournalEntries(DateTime from, DateTime to, string sourceType)
        {
            return JournalEntriesQuickReadService.Load(from, to, sourceType);
        }

        /// <summary>
        /// Integrity issues through the application services, turned into a DataTable for display.
        /// </summary>
        public static DataTable GetJournalIntegrityIssues(DateTime from, DateTime to)
        {
            return OperationalReportCatalog.ToDataTable(
                ApplicationServices.AccountingIntegrity.Load(from, to));
        }

        /// <summary>
        /// Opens its own connection to the named server and database with integrated security,
        /// instead of the application's configured connection.
        /// </summary>
        internal static DataTable GetQaJournalIntegrityIssuesReadOnly(
            string serverName, string databaseName, DateTime from, DateTime to)
        {
            // Direct reads are allowed only against databases whose trimmed name ends in _qa,
            // ignoring case.
            if (string.IsNullOrWhiteSpace(databaseName)
                || !databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException(
                    "فحص سلامة القيود المباشر مسموح فقط لقاعدة ينتهي اسمها بـ _qa.");
            }

            using (var connection = new SqlConnection(Database.BuildSettingsConnectionString(
                serverName, databaseName, integratedSecurity: true)))
            {
                return GetJournalIntegrityIssues(connection, from, to);
            }
        }

        /// <summary>
        /// Builds the integrity request from the date range and turns the repository result into a
        /// DataTable, like the public overload.
        /// </summary>
        private static DataTable GetJournalIntegrityIssues(
            SqlConnection connection, DateTime from, DateTime to)
        {
            var request = new PharmacyManagement.Application.AccountingIntegrityRequest(from, to);
            return OperationalReportCatalog.ToDataTable(
                PharmacyManagement.Infrastructure.SqlServer.SqlAccountingIntegrityReadRepository.Load(
                    connection, request));
        }

        /// <summary>
        /// Period-close check on the application's connection. An inverted range throws before any
        /// connection is created.
        /// </summary>
        public static DataTable GetPeriodCloseReadiness(DateTime from, DateTime to)
        {
            if (to.Date < from.Date)
            {
                throw new InvalidOperationException("تاريخ نهاية الفترة يجب أن يكون بعد تاريخ بدايتها أو مساوياً له.");
            }
            using (var connection = Database.CreateConnection())
            {
                return GetPeriodCloseReadiness(connection, from, to);
            }
        }

        /// <summary>
        /// This variant throws ArgumentException for an inverted range, where the others throw
        /// InvalidOperationException, so a caller catching only one type will not catch the other.
        /// </summary>
        internal static DataTable GetPeriodCloseReadinessForConnection(
            string connectionString, DateTime from, DateTime to)
        {
            if (to.Date < from.Date)
            {
                throw new ArgumentException("Invalid readiness date range.");
            }
            using (var connection = new SqlConnection(connectionString))
            {
                return GetPeriodCloseReadiness(connection, from, to);
            }
        }

        /// <summary>
        /// Same readiness check against a named QA database over integrated security. The date
        /// check comes before the name check.
        /// </summary>
        internal static DataTable GetQaPeriodCloseReadinessReadOnly(
            string serverName, string databaseName, DateTime from, DateTime to)
        {
            if (to.Date < from.Date)
            {
                throw new InvalidOperationException("تاريخ نهاية الفترة يجب أن يكون بعد تاريخ بدايتها أو مساوياً له.");
            }
            if (string.IsNullOrWhiteSpace(databaseName)
                || !databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException(
                    "فحص جاهزية الإقفال المباشر مسموح فقط لقاعدة ينتهي اسمها بـ _qa.");
            }

            using (var connection = new SqlConnection(Database.BuildSettingsConnectionString(
                serverName, databaseName, integratedSecurity: true)))
            {
                return GetPeriodCloseReadiness(connection, from, to);
            }
        }

        /// <summary>
        /// Non-transactional form used by the overloads that own their connection.
        /// </summary>
        private static DataTable GetPeriodCloseReadiness(SqlConnection connection, DateTime from, DateTime to)
        {
            return GetPeriodCloseReadiness(connection, null, from, to);
        }

        /// <summary>
        /// Returns rows with the columns check, count, status and detail: three rows from the SQL
        /// query (journal integrity, purchase totals, negative stock) and a fourth added in code
        /// for inventory movement sequencing.
        /// </summary>
        internal static DataTable GetPeriodCloseReadiness(
            SqlConnection connection, SqlTransaction transaction, DateTime from, DateTime to)
        {
            using (var command = connection.CreateCommand())
            {
                // The caller's transaction, or null, must be attached, because SqlCommand fails to
                // execute on a connection that has a pending local transaction unless the command
                // carries it.
                command.Transaction = transaction;
                // Date ranges are inclusive of the whole end day via the next-midnight upper
                // bound. Journal imbalance tolerates 0.004, and purchase mismatch tolerates 0.01.
                command.CommandText = @"
SELECT N'سلامة القيود' AS [الفحص], COUNT(1) AS [عدد الملاحظات],
       CASE WHEN COUNT(1) = 0 THEN N'سليم' ELSE N'يحتاج مراجعة' END AS [الحالة],
       N'قيود بلا أسطر أو غير متوازنة ضمن الفترة.' AS [التفصيل]
FROM (
    SELECT e.JournalEntryId
    FROM dbo.JournalEntriesTb e
    LEFT JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId = e.JournalEntryId
    WHERE e.EntryDate >= @FromDate AND e.EntryDate < DATEADD(DAY, 1, @ToDate)
    GROUP BY e.JournalEntryId
    HAVING COUNT(l.JournalEntryLineId) = 0 OR ABS(ISNULL(SUM(l.Debit), 0) - ISNULL(SUM(l.Credit), 0)) > 0.004
) journalIssues
UNION ALL
SELECT N'مطابقة المشتريات' AS [الفحص], COUNT(1) AS [عدد الملاحظات],
       CASE WHEN COUNT(1) = 0 THEN N'سليم' ELSE N'يحتاج مراجعة' END AS [الحالة],
       N'إجمالي فاتورة شراء لا يطابق مجموع تفاصيلها.' AS [التفصيل]
FROM (
    SELECT p.PurchaseId
    FROM dbo.PurchasesTb p
    LEFT JOIN dbo.PurchaseDetailsTb d ON d.PurchaseId = p.PurchaseId
    WHERE p.PurchaseDate >= @FromDate AND p.PurchaseDate < DATEADD(DAY, 1, @ToDate)
    GROUP BY p.PurchaseId, p.TotalAmount
    HAVING ABS(p.TotalAmount - ISNULL(SUM(d.TotalAmount), 0)) > 0.01
) purchaseIssues
UNION ALL
SELECT N'أرصدة مخزون سالبة' AS [الفحص], COUNT(1) AS [عدد الملاحظات],
       CASE WHEN COUNT(1) = 0 THEN N'سليم' ELSE N'يحتاج مراجعة' END AS [الحالة],
       N'رصيد حالي أقل من الصفر؛ الفحص يشمل المخزون الحالي.' AS [التفصيل]
FROM dbo.MedicineTb1 WHERE MedQty < 0;";
                // Only the date parts are sent, so any time of day in from or to has no effect.
                // The negative-stock check ignores the range entirely.
                command.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = from.Date;
                command.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = to.Date;
                // SqlDataAdapter opens a closed connection for the fill and restores its state
                // afterward, so the owning overloads need not open it first.
                var table = Fill(command);
                // Movement issues are not limited to the period. Every issue counts in the total,
                // and the period only splits the note into inside and outside counts.
                var movementIssues = InventoryService.GetMovementIntegrityIssues(connection, transaction);
                var total = movementIssues.Rows.Count;
                var inside = 0;
                var outside = 0;
                // The column is looked up once by its Arabic header, and IndexOf gives -1 when the
                // header is absent.
                var dateColumn = movementIssues.Columns.IndexOf("تاريخ الحركة");
                foreach (DataRow row in movementIssues.Rows)
                {
                    var value = dateColumn >= 0 ? row[dateColumn] : null;
                    // Rows without a date value, or without the date column at all, are counted as
                    // outside the period.
                    if (value is DateTime timestamp && timestamp.Date >= from.Date && timestamp.Date <= to.Date)
                    {
                        inside++;
                    }
                    else
                    {
                        outside++;
                    }
                }
                // The status follows the total, not the inside count, so issues dated outside the
                // period still mark this check as needing review.
                table.Rows.Add("تسلسل حركات المخزون", total, total == 0 ? "سليم" : "يحتاج مراجعة",
                    PeriodReadinessMovementNote(inside, outside));
                return table;
            }
        }

        /// <summary>
        /// Builds the detail note for the movement row, and negative counts throw. Example: 2
        /// inside and 3 outside put 2 first and then 3 in the note.
        /// </summary>
        internal static string PeriodReadinessMovementNote(int insidePeriod, int outsidePeriod)
        {
            if (insidePeriod < 0 || outsidePeriod < 0)
            {
                throw new InvalidOperationException("عدد ملاحظات تسلسل الحركات لا يقبل قيمة سالبة.");
            }
            return "تطابق قبل/بعد كل حركة مع الرصيد الحالي؛ الفحص يشمل كل الحركات. " +
                "ملاحظات داخل الفترة: " + insidePeriod + "؛ ملاحظات خارج الفترة: " + outsidePeriod + ".";
        }

        /// <summary>
        /// Voucher listing on its own connection, newest first, with known voucher type codes shown
        /// under Arabic labels and unknown codes shown as stored.
        /// </summary>
        public static DataTable GetVouchers(DateTime from, DateTime to, string voucherType)
        {
            using (var connection = Database.CreateConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT v.VoucherId AS [رقم السند],
       v.VoucherDate AS [التاريخ],
       CASE
           WHEN v.VoucherType = N'ReceiptInternal' THEN N'قبض داخلي'
           WHEN v.VoucherType = N'ReceiptExternal' THEN N'قبض خارجي'
           WHEN v.VoucherType = N'ReceiptMulti' THEN N'قبض متعدد'
           WHEN v.VoucherType = N'PaymentInternal' THEN N'صرف داخلي'
           WHEN v.VoucherType = N'PaymentExternal' THEN N'صرف خارجي'
           WHEN v.VoucherType = N'PaymentMulti' THEN N'صرف متعدد'
           ELSE v.VoucherType
       END AS [نوع السند],
       ISNULL(v.PartyName, N'') AS [الطرف],
       v.AccountCode AS [الحساب],
       v.Amount AS [المبلغ],
       ISNULL(v.Notes, N'') AS [ملاحظات],
       v.JournalEntryId AS [رقم القيد],
       v.CreatedBy AS [المستخدم]
FROM dbo.AccountingVouchersTb v
WHERE v.VoucherDate >= @FromDate
  AND v.VoucherDate < DATEADD(DAY, 1, @ToDate)
  AND (@VoucherType = N'' OR v.VoucherType = @VoucherType)
ORDER BY v.VoucherDate DESC, v.VoucherId DESC";
                // Dates are truncated to midnight, and the end bound adds one day, so the To date
                // is fully included.
                command.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = from.Date;
                command.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = to.Date;
                // An empty or whitespace type becomes an empty string, which the query treats as
                // all types.
                command.Parameters.Add("@VoucherType", SqlDbType.NVarChar, 50).Value =
                    string.IsNullOrWhiteSpace(voucherType) ? string.Empty : voucherType.Trim();
                // The connection is never opened explicitly here; the adapter opens and closes it
                // around the query.
                return Fill(command);
            }
        }

        /// <summary>
        /// Cost center lookup from the desktop lookup service.
        /// </summary>
        public static DataTable GetCostCenters()
        {
            return AccountingLookupDesktopService.LoadCostCenters();
        }

        /// <summary>
        /// Opens the application connection and hands every filter unchanged to the private ledger
        /// query.
        /// </summary>
        public static DataTable GetLedger(
            string accountCode, DateTime from, DateTime to,
            string sourceType = null, bool includePreviousBalance = true,
            bool includeOpeningEntries = true, int? costCenterId = null)
        {
            using (var connection = Database.CreateConnection())
            {
                return GetLedger(connection, accountCode, from, to, sourceType, includePreviousBalance,
                    includeOpeningEntries, costCenterId);
            }
        }

        /// <summary>
        /// Balances are debit minus credit, so credit-normal accounts show negative values. The
        /// opening sum applies the same source, opening-entry and cost-center filters as the period
        /// lines. Example: a pre-period sum of 500 followed by lines Dr 100 and Cr 30 gives running
        /// balances 600 and 570.
        /// </summary>
        private static DataTable GetLedger(
            SqlConnection connection, string accountCode, DateTime from, DateTime to,
            string sourceType, bool includePreviousBalance, bool includeOpeningEntries, int? costCenterId)
        {
            using (var command = connection.CreateCommand())
            {
                // The running balance starts from the pre-period sum, or from zero when the
                // previous balance is excluded. It accumulates in entry date, entry id and line id
                // order. Cost center 0 selects lines with no cost center.
                command.CommandText = @"
DECLARE @OpeningBalance DECIMAL(18, 2);
SELECT @OpeningBalance = CASE WHEN @IncludePreviousBalance = 1 THEN ISNULL(SUM(l.Debit - l.Credit), 0) ELSE 0 END
FROM dbo.JournalEntryLinesTb l
INNER JOIN dbo.JournalEntriesTb e ON e.JournalEntryId = l.JournalEntryId
WHERE l.AccountCode = @AccountCode
  AND e.EntryDate < @FromDate
  AND (@SourceType IS NULL OR ISNULL(e.SourceType, N'Manual') = @SourceType)
  AND (@IncludeOpeningEntries = 1 OR ISNULL(e.SourceType, N'Manual') <> N'OpeningEntry')
  AND (@CostCenterId IS NULL OR (@CostCenterId = 0 AND l.CostCenterId IS NULL) OR l.CostCenterId = @CostCenterId);

SELECT e.EntryDate AS [التاريخ],
       e.JournalEntryId AS [رقم المستند],
       ISNULL(e.SourceType, N'Manual') AS [نوع المستند],
       ISNULL(e.SourceId, N'') AS [رقم المرجع],
       ISNULL(c.CostCenterName, N'') AS [مركز التكلفة],
       e.Description AS [البيان],
       l.Debit AS [مدين],
       l.Credit AS [دائن],
       @OpeningBalance + SUM(l.Debit - l.Credit) OVER (ORDER BY e.EntryDate, e.JournalEntryId, l.JournalEntryLineId) AS [الرصيد]
FROM dbo.JournalEntryLinesTb l
INNER JOIN dbo.JournalEntriesTb e ON e.JournalEntryId = l.JournalEntryId
LEFT JOIN dbo.CostCentersTb c ON c.CostCenterId = l.CostCenterId
WHERE l.AccountCode = @AccountCode
  AND e.EntryDate >= @FromDate AND e.EntryDate < DATEADD(DAY, 1, @ToDate)
  AND (@SourceType IS NULL OR ISNULL(e.SourceType, N'Manual') = @SourceType)
  AND (@IncludeOpeningEntries = 1 OR ISNULL(e.SourceType, N'Manual') <> N'OpeningEntry')
  AND (@CostCenterId IS NULL OR (@CostCenterId = 0 AND l.CostCenterId IS NULL) OR l.CostCenterId = @CostCenterId)
ORDER BY e.EntryDate, e.JournalEntryId, l.JournalEntryLineId";
                command.Parameters.Add("@AccountCode", SqlDbType.NVarChar, 20).Value = accountCode;
                command.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = from.Date;
                command.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = to.Date;
                // An empty source type becomes NULL, meaning any source. Entries with no source
                // type match Manual.
                command.Parameters.Add("@SourceType", SqlDbType.NVarChar, 50).Value =
                    string.IsNullOrWhiteSpace(sourceType) ? (object)DBNull.Value : sourceType.Trim();
                // With includePreviousBalance false the running balance restarts at zero, and
                // period movements alone are shown.
                command.Parameters.Add("@IncludePreviousBalance", SqlDbType.Bit).Value = includePreviousBalance;
                // False excludes entries of source type OpeningEntry from both the opening sum and
                // the period lines.
                command.Parameters.Add("@IncludeOpeningEntries", SqlDbType.Bit).Value = includeOpeningEntries;
                // Null means all cost centers, 0 means lines without one, and any other value
                // matches that id.
                command.Parameters.Add("@CostCenterId", SqlDbType.Int).Value =
                    costCenterId.HasValue ? (object)costCenterId.Value : DBNull.Value;
                return Fill(command);
            }
        }

        /// <summary>
        /// Uses the same filters as the ledger's opening sum but always includes earlier entries.
        /// The date is truncated, so entries on the date itself are excluded, and ISNULL gives 0
        /// when nothing matches.
        /// </summary>
        public static decimal GetAccountBalanceBefore(
            string accountCode, DateTime date, string sourceType = null,
            bool includeOpeningEntries = true, int? costCenterId = null)
        {
            using (var connection = Database.CreateConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT ISNULL(SUM(l.Debit - l.Credit), 0)
FROM dbo.JournalEntryLinesTb l
INNER JOIN dbo.JournalEntriesTb e ON e.JournalEntryId = l.JournalEntryId
WHERE l.AccountCode = @AccountCode
  AND e.EntryDate < @BeforeDate
  AND (@SourceType IS NULL OR ISNULL(e.SourceType, N'Manual') = @SourceType)
  AND (@IncludeOpeningEntries = 1 OR ISNULL(e.SourceType, N'Manual') <> N'OpeningEntry')
  AND (@CostCenterId IS NULL OR (@CostCenterId = 0 AND l.CostCenterId IS NULL) OR l.CostCenterId = @CostCenterId)";
                command.Parameters.Add("@AccountCode", SqlDbType.NVarChar, 20).Value = accountCode;
                command.Parameters.Add("@BeforeDate", SqlDbType.DateTime).Value = date.Date;
                command.Parameters.Add("@SourceType", SqlDbType.NVarChar, 50).Value =
                    string.IsNullOrWhiteSpace(sourceType) ? (object)DBNull.Value : sourceType.Trim();
                command.Parameters.Add("@IncludeOpeningEntries", SqlDbType.Bit).Value = includeOpeningEntries;
                command.Parameters.Add("@CostCenterId", SqlDbType.Int).Value =
                    costCenterId.HasValue ? (object)costCenterId.Value : DBNull.Value;
                // Opened explicitly here because ExecuteScalar, unlike the data adapter, needs an
                // open connection.
                connection.Open();
                return Convert.ToDecimal(command.ExecuteScalar());
            }
        }

        public static DataRow GetTaxSettings()
        {
            using (var connection = Database.CreateConnection())
            using (var command = connection.CreateCommand())
            {
                // Only the lowest-id settings row is read. It returns null when the table is
                // empty.
                command.CommandText = "SELECT TOP 1 TaxSettingId, TaxRate, IsEnabled FROM dbo.TaxSettingsTb ORDER BY TaxSettingId";
                var table = Fill(command);
                // The row stays tied to its table after the method returns, so callers can read
                // TaxRate and IsEnabled by column name.
                return table.Rows.Count == 0 ? null : table.Rows[0];
            }
        }

        /// <summary>
        /// Passes a null country, which keeps the configured tax country unchanged.
        /// </summary>
        public static void SaveTaxSettings(decimal taxRate, bool isEnabled)
        {
            SaveTaxSettings(taxRate, isEnabled, null);
        }

        public static void SaveTaxSettings(decimal taxRate, bool isEnabled, string countryCode)
        {
            // The session revision is captured before any check, so a login or permission change
            // during the save is detected at commit.
            var writeRevision = SessionContext.CurrentSessionRevision;
            if (!PermissionService.CanOpen(AppPermission.Settings))
            {
                throw new UnauthorizedAccessException("تعديل الضريبة متاح لمسؤول الإعدادات فقط.");
            }
            // Null keeps the configured country. Otherwise only YE, SA and OTHER are accepted,
            // compared case-sensitively.
            if (countryCode != null && countryCode != "YE" && countryCode != "SA" && countryCode != "OTHER")
            {
                throw new ArgumentException("اختر بلد الضريبة من القائمة.", nameof(countryCode));
            }
            // Constructed only so its own validation rejects an invalid rate or country
            // combination before anything is written.
            new TaxPolicy(countryCode, isEnabled, taxRate);
            // User, role and connection string are captured once, so that later checks compare
            // against the values the save started with.
            var actingUser = SessionContext.CurrentUser;
            var actingRole = SessionContext.CurrentRole;
            var actingConnection = Database.ConnectionString;
            // The predicate runs twice: once before any recovery or write, and again inside the
            // commit gate just before the commit.
            Func<bool> stillCurrent = () => IsTaxSettingsWriteContextCurrent(
                writeRevision,
                actingUser,
                actingRole,
                actingConnection);
            if (!stillCurrent())
            {
                throw new UnauthorizedAccessException(
                    "تعديل الضريبة متاح لمسؤول الإعدادات فقط.");
            }

            // Recovery is entered and any earlier unfinished save recovered before new intent is
            // recorded.
            using (TaxSettingsRecovery.Enter())
            {
                TaxSettingsRecovery.Recover();
                // The old country is read inside the recovery scope, after any earlier unfinished
                // save has been recovered.
                var oldCountry = TaxPolicyService.GetConfiguredCountryCode();
                var newCountry = countryCode ?? oldCountry;
            // Uses the captured connection string, not a freshly read one, so the write goes to
            // the database the checks were made against.
            using (var connection = new SqlConnection(actingConnection))
            {
                connection.Open();
                // The intent is recorded outside the transaction, so an interrupted save leaves a
                // trace for recovery. Complete runs only after the commit succeeds.
                var intentReference = TaxSettingsRecovery.Begin(
                    connection, oldCountry, newCountry);
                // Serializable isolation works together with the locking hints in WriteTaxSettings
                // to keep concurrent saves apart.
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    WriteTaxSettings(connection, transaction, taxRate, isEnabled);
                    // The receipt shares the transaction with the settings, so it exists only if
                    // the settings commit too.
                    TaxSettingsRecovery.WriteReceipt(
                        connection, transaction, intentReference,
                        actingUser, actingRole);
                    // The commit happens only while the captured user, role, connection, revision
                    // and a fresh permission check all still hold.
                    using (SessionCommitGate.Commit(stillCurrent))
                    {
                        transaction.Commit();
                    }
                }
                // If the commit or the gate throws, Complete is skipped and the recorded intent is
                // left for the Recover call at the start of a later save.
                TaxSettingsRecovery.Complete(newCountry);
            }
            }
        }

        /// <summary>
        /// All six conditions must hold. User, role and connection string are compared ordinally,
        /// and the permission is queried fresh through CanOpenFresh rather than CanOpen.
        /// </summary>
        internal static bool IsTaxSettingsWriteContextCurrent(
            long revision,
            string user,
            string role,
            string connection)
        {
            return SessionContext.CurrentSessionRevision == revision
                && SessionContext.IsAuthenticated
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.Ordinal)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.Ordinal)
                && string.Equals(connection, Database.ConnectionString, StringComparison.Ordinal)
                && PermissionService.CanOpenFresh(AppPermission.Settings);
        }

        /// <summary>
        /// Upserts the tax settings inside the caller's transaction: it updates the lowest-id row
        /// when one exists and otherwise inserts one. UpdatedAt is set only on the update path.
        /// </summary>
        internal static void WriteTaxSettings(
            SqlConnection connection,
            SqlTransaction transaction,
            decimal taxRate,
            bool isEnabled)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // UPDLOCK with HOLDLOCK under serializable isolation keeps two concurrent saves
                // from both inserting a first row.
                command.CommandText = @"
DECLARE @TaxSettingId INT;
SELECT TOP 1 @TaxSettingId = TaxSettingId
FROM dbo.TaxSettingsTb WITH (UPDLOCK, HOLDLOCK)
ORDER BY TaxSettingId;

IF @TaxSettingId IS NOT NULL
BEGIN
    UPDATE dbo.TaxSettingsTb
    SET TaxRate = @TaxRate, IsEnabled = @IsEnabled, UpdatedAt = GETDATE()
    WHERE TaxSettingId = @TaxSettingId;
END
ELSE
BEGIN
    INSERT INTO dbo.TaxSettingsTb (TaxRate, IsEnabled) VALUES (@TaxRate, @IsEnabled);
END";
                var taxParameter = command.Parameters.Add("@TaxRate", SqlDbType.Decimal);
                // Precision 9 with scale 2 stores the rate to two decimals.
                taxParameter.Precision = 9;
                taxParameter.Scale = 2;
                taxParameter.Value = taxRate;
                command.Parameters.Add("@IsEnabled", SqlDbType.Bit).Value = isEnabled;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Throws with the operation's Arabic name in the message whenever the current session
        /// cannot execute it. It is used by the manual journal, voucher and chart-of-accounts
        /// paths.
        /// </summary>
        private static void RequireOperationPermission(AppOperation operation)
        {
            if (!PermissionService.CanExecute(operation))
            {
                throw new UnauthorizedAccessException("لا تملك صلاحية تنفيذ " + PermissionService.GetArabicName(operation) + ".");
            }
        }

        /// <summary>
        /// Needs the ManageChartOfAccounts permission and wraps the fields in a save request for
        /// the account writing service.
        /// </summary>
        public static void SaveAccount(string code, string name, string type, string parentCode, bool isActive)
        {
            RequireOperationPermission(AppOperation.ManageChartOfAccounts);
            AccountWritingDesktopService.Save(
                new PharmacyManagement.Application.AccountSaveRequest(
                    code, name, type, parentCode, isActive));
        }

        /// <summary>
        /// Same permission as saving, then the code is passed to the writing service for deletion.
        /// </summary>
        public static void DeleteAccount(string code)
        {
            RequireOperationPermission(AppOperation.ManageChartOfAccounts);
            AccountWritingDesktopService.Delete(code);
        }

        private static bool IsSourcePosted(
            SqlConnection connection,
            SqlTransaction transaction,
            string sourceType,
            string sourceId)
        {
            // Blank type or id counts as not posted, so such sources are never skipped as
            // duplicates.
            if (string.IsNullOrWhiteSpace(sourceType) || string.IsNullOrWhiteSpace(sourceId))
            {
                return false;
            }
            return GetJournalEntryIdBySource(connection, transaction, sourceType, sourceId) > 0;
        }

        /// <summary>
        /// Returns the id of an entry already recorded for this source. Callers treat a positive
        /// value as found and anything else as absent.
        /// </summary>
        private static int GetJournalEntryIdBySource(
            SqlConnection connection,
            SqlTransaction transaction,
            string sourceType,
            string sourceId)
        {
            return SqlJournalWriter.GetJournalEntryIdBySource(
                connection, transaction, sourceType, sourceId);
        }

        /// <summary>
        /// Rate as a percentage from the tax policy service, read on the caller's transaction.
        /// </summary>
        public static decimal GetEffectiveTaxRate(SqlConnection connection, SqlTransaction transaction)
        {
            return TaxPolicyService.GetEffectiveTaxRate(connection, transaction);
        }

        /// <summary>
        /// Convenience form that reads the effective rate on the caller's transaction before
        /// extracting the tax.
        /// </summary>
        internal static decimal CalculateIncludedTax(SqlConnection connection, SqlTransaction transaction, decimal totalAmount)
        {
            return CalculateIncludedTax(totalAmount, GetEffectiveTaxRate(connection, transaction));
        }

        /// <summary>
        /// The rate is a percentage, not a fraction: 15 means 15 percent, which is why the divisor
        /// is 100 plus the rate.
        /// </summary>
        internal static decimal CalculateIncludedTax(decimal totalAmount, decimal taxRate)
        {
            if (taxRate <= 0m)
            {
                return 0m;
            }
            // Extracts the tax already contained in a tax-inclusive amount. Example: total 115 at
            // rate 15 gives 115*15/115 = 15. A zero or negative rate gives no tax.
            return InvoiceTotalsCalculator.Round(totalAmount * taxRate / (100m + taxRate));
        }

        /// <summary>
        /// Fills a new table from the command, and the adapter opens a closed connection and closes
        /// it again afterward.
        /// </summary>
        private static DataTable Fill(SqlCommand command)
        {
            using (var adapter = new SqlDataAdapter(command))
            {
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        private static object ToDbValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Payment history of the original invoice, used by the refund split. Every amount must be
        /// non-negative and InvoiceNetTotal positive, or Allocate throws.
        /// </summary>
        internal sealed class CommercialReturnPaymentOrigin
        {
            public decimal InvoiceNetTotal { get; set; }
            public decimal CashCollected { get; set; }
            public decimal CustomerCreditUsed { get; set; }
            public decimal CashAlreadyRefunded { get; set; }
            public decimal PriorReturnsNetTotal { get; set; }
        }

        /// <summary>
        /// Result of a refund split. The allocation builder credits CashAmount to
        /// CashSettlementAccount and CustomerBalanceAmount to the customers account.
        /// </summary>
        internal sealed class CommercialReturnRefundAllocation
        {
            public string CashSettlementAccount { get; set; }
            public decimal CashAmount { get; set; }
            public decimal CustomerBalanceAmount { get; set; }
        }

        /// <summary>
        /// Return calculations done without any database access.
        /// </summary>
        internal static class CommercialReturnRefundSplit
        {
            /// <summary>
            /// Splits a return refund between the settlement account and the customer balance. The
            /// total is always preserved, and the cash part never exceeds cash collected less cash
            /// already refunded.
            /// </summary>
            internal static CommercialReturnRefundAllocation Allocate(
                string refundMethod, decimal returnNetTotal, CommercialReturnPaymentOrigin origin)
            {
                if (origin == null)
                {
                    throw new ArgumentNullException(nameof(origin));
                }
                if (returnNetTotal <= 0m)
                {
                    throw new InvalidOperationException("صافي إشعار المرتجع يجب أن يكون أكبر من صفر.");
                }
                if (origin.InvoiceNetTotal <= 0m)
                {
                    throw new InvalidOperationException("صافي الفاتورة الأصلية غير صالح لتقسيم الاسترداد.");
                }
                if (origin.CashCollected < 0m || origin.CustomerCreditUsed < 0m
                    || origin.CashAlreadyRefunded < 0m || origin.PriorReturnsNetTotal < 0m)
                {
                    throw new InvalidOperationException("أصول دفع الفاتورة الأصلية غير صالحة لتقسيم الاسترداد.");
                }

                // The method is mapped first, so an unknown method throws before any arithmetic.
                // For Credit the mapped account is the customers account, carried in
                // CashSettlementAccount even though CashAmount is zero.
                var settlementAccount = GetCommercialSalesReturnSettlementAccount(refundMethod);
                // Normalized the same way as the account mapping, so Credit matches here exactly
                // when it matched there.
                var normalized = (refundMethod ?? string.Empty).Trim();
                // A Credit refund goes wholly to the customer balance, whatever share of the
                // invoice was paid in cash.
                if (string.Equals(normalized, "Credit", StringComparison.Ordinal))
                {
                    return new CommercialReturnRefundAllocation
                    {
                        CashSettlementAccount = settlementAccount,
                        CashAmount = 0m,
                        CustomerBalanceAmount = returnNetTotal
                    };
                }

                // Cash still refundable is cash collected less cash already refunded, floored at
                // zero so that over-refunds never produce a negative cash credit.
                var availableCashRefund = InvoiceTotalsCalculator.Round(
                    origin.CashCollected - origin.CashAlreadyRefunded);
                if (availableCashRefund < 0m)
                {
                    availableCashRefund = 0m;
                }
                // This can come out negative when prior returns exceed the invoice total, and then
                // the exact-match branch below is never taken.
                var remainingReturnableTotal = InvoiceTotalsCalculator.Round(
                    origin.InvoiceNetTotal - origin.PriorReturnsNetTotal);
                decimal cashRefund;
                // A return that exactly matches what is still returnable on the invoice gets all
                // remaining refundable cash, so earlier rounding cannot leave cash stranded.
                // Example: invoice 100, prior returns 60, return 40 with 35 cash left gives 35
                // cash and 5 to balance.
                if (remainingReturnableTotal >= 0m && returnNetTotal == remainingReturnableTotal)
                {
                    cashRefund = Math.Min(availableCashRefund, returnNetTotal);
                }
                else
                {
                    // A partial return gets cash in proportion to how the invoice was paid.
                    // Example: invoice 200 with 150 cash, return 40 gives 40*150/200 = 30 cash,
                    // capped by the cash still refundable.
                    var allocatedCash = InvoiceTotalsCalculator.Round(
                        returnNetTotal * origin.CashCollected / origin.InvoiceNetTotal);
                    cashRefund = Math.Min(Math.Min(allocatedCash, availableCashRefund), returnNetTotal);
                }
                // Rounded again so the cash part has the same precision as the remainder worked
                // out from it.
                cashRefund = InvoiceTotalsCalculator.Round(cashRefund);
                var customerBalanceRefund = InvoiceTotalsCalculator.Round(returnNetTotal - cashRefund);
                // Because the customer-balance part is taken as the remainder, the two parts
                // always add up to the return net. This check enforces that and keeps both parts
                // non-negative before any journal is built.
                if (cashRefund < 0m || customerBalanceRefund < 0m
                    || InvoiceTotalsCalculator.Round(cashRefund + customerBalanceRefund) != returnNetTotal)
                {
                    throw new InvalidOperationException("تقسيم الاسترداد لا يحفظ صافي الإشعار الدائن.");
                }

                // The settlement account is returned with the split, so the allocation builder's
                // account check passes for the same method.
                return new CommercialReturnRefundAllocation
                {
                    CashSettlementAccount = settlementAccount,
                    CashAmount = cashRefund,
                    CustomerBalanceAmount = customerBalanceRefund
                };
            }

            /// <summary>
            /// A return can exceed the spend recorded for the customer, so the result is floored at
            /// zero rather than going negative.
            /// </summary>
            internal static decimal TotalSpentAfterReturn(decimal currentTotalSpent, decimal returnNetTotal)
            {
                if (currentTotalSpent < 0m)
                {
                    throw new InvalidOperationException("إجمالي مشتريات العميل الحالي غير صالح.");
                }
                if (returnNetTotal < 0m)
                {
                    throw new InvalidOperationException("صافي الإشعار الدائن لا يقبل قيمة سالبة.");
                }
                // Example: spent 50 and a return of 80 gives -30, which is returned as 0.
                var value = InvoiceTotalsCalculator.Round(currentTotalSpent - returnNetTotal);
                return value < 0m ? 0m : value;
            }
        }
    }
}
