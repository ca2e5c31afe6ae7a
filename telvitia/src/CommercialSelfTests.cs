/*
 * Runs a fixed sequence of self-checks against the pharmacy's commercial sales, returns, tax,
 * e-invoice, barcode, settings and password code, and stops at the first failure. RunAll calls
 * each check in turn; the first unmet expectation throws InvalidOperationException from Require,
 * and that ends the remaining checks. Most checks build in-memory inputs, call a static or freshly
 * constructed service, and compare exact decimal results, often traced from the original sale
 * amounts through partial returns. Negative cases set a local flag only inside a catch for the
 * exception type the service is expected to throw, and the Require calls sit outside those try
 * blocks so their own exception is never swallowed. A few checks touch shared state:
 * SessionContext is started and cleared around the session-bound checks, and the thread culture is
 * swapped and restored for the CSV check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    /// <summary>
    /// Holds every check as a private static method with no fields of its own, so RunAll is the
    /// only entry point and each check creates the objects it needs.
    /// </summary>
    internal static class CommercialSelfTests
    {
        /// <summary>
        /// The order matters only because the run stops at the first failure. Each check builds its
        /// own inputs, and the session checks start the process-wide SessionContext themselves, so
        /// no check relies on data left by an earlier one.
        /// </summary>
        public static void RunAll()
        {
            BaseUnitReturnConservesOriginalAmounts();
            VerifyCountryTaxPolicy();
            VerifyMedicineBarcodeSelection();
            PopularMedicineRankingIncludesCommercialReturns();
            VerifyReportCsvValues();
            // Hands off to a separate regression suite in the middle of the sequence. Any
            // exception it lets escape ends RunAll here, the same way a failed Require does.
            InvoiceCalculationRegressionTests.RunAll();
            InvoiceCalculationKeepsExactTaxAndDiscount();
            InvoiceDiscountRemainderKeepsTaxConsistent();
            InclusiveTaxKeepsScreenAndInvoiceTotalsConsistent();
            LegacyIncludedTaxUsesSharedRounding();
            InvoiceTotalsContractRejectsTamperedInclusiveTotals();
            FefoUsesClosestValidLotAndSkipsExpiredOrRecalled();
            FefoUsesCurrentLocalDateForDelayedInvoices();
            CommercialSaleRejectsDayChangesBeforeCommit();
            Gs1ParserReadsTraceabilityFields();
            RawGs1ParserReadsTraceabilityFields();
            SandboxEInvoiceProducesHashAndTlv();
            SaudiSandboxRejectsForeignCurrency();
            SaudiFeatureProductionActivationIsBlocked();
            SaudiFeatureBatchValidatesBeforeSql();
            SaudiFeatureBatchRejectsReplacedManagerSession();
            PasswordHashUsesSha256AndUpgradesLegacyHash();
            DynamicDatabaseSettingsKeepEncryptionEnabled();
            RuntimeProfileSeparatesTestDatabases();
            SystemDatabasesAreRejectedForPharmacySettings();
            CommercialTestDatabaseNameUsesStrictSuffix();
            CommercialSchemaSqlUsesExecutableFeatureLiterals();
            EInvoiceChainCannotRewind();
            InsuranceRetryBackoffIsBounded();
            PrescriptionValidationRejectsOverDispense();
            PrescriptionValidationRejectsDuplicateDrugCodes();
            MoneyWithMoreThanTwoDecimalsIsRejected();
            QuantityWithMoreThanThreeDecimalsIsRejected();
            PartialReturnCannotExceedOriginalLotAllocation();
            PartialReturnRejectsInvalidQuantityPrecisionAndNormalizesDuplicates();
            CommercialReturnKeepsOriginalLineValuesAcrossPartialAndFinalCredits();
            CommercialReturnFinalRoundingRemainderProducesExactCreditArtifact();
            CommercialReturnRejectsOverReturnAndFractionalQuantity();
            CommercialReturnUsesActualSoldLotCost();
            CreditNoteRequiresOriginalInvoiceAndPreservesItsLink();
            PurchaseSettlementFollowsExplicitPaymentMethod();
            CommercialReturnPostsToTheSelectedSettlementAccount();
            CommercialReturnFreeItemRestoresCostWithoutRefund();
            CommercialReturnJournalBalancesRefundAndCost();
            CommercialSalesReturnAuthorizationBindsTheSessionUser();
            CommercialReturnDamagedDispositionDoesNotRestoreInventoryValue();
            CommercialReturnCreditRequiresIdentifiedCustomer();
            CommercialReturnRequestValidationRejectsOversizedAuditFields();
            CommercialReturnSubmissionGateRejectsOverlappingSubmissions();
            CommercialReturnPrintDataPreservesCreditNoteReference();
            CommercialReturnPresentationKeepsStorageCodesStable();
            ActiveIngredientEditorValidationRejectsIncompleteDefinitions();
            CommercialReturnQuantityInputRejectsInvalidRows();
            FullCommercialBlocksLegacyAggregateInventoryOperations();
            PrintSnapshotDefensivelyCopiesTotals();
        }

        /// <summary>
        /// Returns a three-unit pack one base unit at a time, in both price tax modes, and checks
        /// that the three pieces add back exactly to the sale. In exclusive mode, 100 less 10
        /// leaves 90 taxable; 15% of that is 13.50, for a net of 103.50. In inclusive mode, 115
        /// less 11.50 leaves 103.50, whose tax share is 103.50 × 15 / 115 = 13.50. Both modes
        /// therefore share the same tax, net and cost targets.
        /// </summary>
        private static void BaseUnitReturnConservesOriginalAmounts()
        {
            CommercialPriceTaxMode[] modes = new CommercialPriceTaxMode[] { CommercialPriceTaxMode.Exclusive, CommercialPriceTaxMode.Inclusive };
            for (int m = 0; m < modes.Length; m++)
            {
                // Inclusive prices carry the tax inside them, so 115 and 11.50 are the exclusive
                // 100 and 10 multiplied by 1.15.
                decimal unitPrice = modes[m] == CommercialPriceTaxMode.Exclusive ? 100m : 115m;
                decimal discount = modes[m] == CommercialPriceTaxMode.Exclusive ? 10m : 11.50m;
                // The unit snapshot declares three base units per sold unit and an entered
                // quantity of one; the check after the loop confirms these values are still
                // unchanged once all returns are done.
                MedicineUnitSelection unit = new MedicineUnitSelection(Guid.NewGuid(), 1L, "عبوة ثلاثية", 3, 1m, unitPrice, unitPrice, "SAR");
                CommercialReturnSourceLine source = new CommercialReturnSourceLine
                {
                    OriginalLineId = Guid.NewGuid(),
                    MedicineName = "دواء ثلاثي",
                    Unit = unit,
                    Quantity = 1m,
                    UnitPrice = unitPrice,
                    DiscountTotal = discount,
                    TaxRate = 15m,
                    TaxTotal = 13.50m,
                    NetTotal = 103.50m,
                    CostTotal = 100m,
                    PriceTaxMode = modes[m]
                };
                // Grows with each returned base unit, so every call sees what earlier returns have
                // already consumed from the original line.
                List<CommercialReturnPostedLine> posted = new List<CommercialReturnPostedLine>();
                // The lot cost of 100 split into thirds. The middle piece carries the extra cent,
                // so 33.33 + 33.34 + 33.33 is exactly 100.
                decimal[] costs = new decimal[] { 33.33m, 33.34m, 33.33m };
                decimal gross = 0m, disc = 0m, tax = 0m, net = 0m, cost = 0m;
                for (int i = 0; i < 3; i++)
                {
                    // Asks for one base unit against a price quoted for three. The result must
                    // stay a base-unit line with no pack unit attached, rather than a rounded
                    // third of a pack.
                    CommercialReturnCalculatedLine line = CommercialReturnCalculator.CalculateBaseLine(source, posted, 1, costs[i]);
                    Require(line.UsesBaseQuantity && line.Quantity == 1m && line.BaseQuantity == 1 && line.PriceBaseQuantity == 3 && line.Unit == null, "يجب تمثيل حبة واحدة دون تقريب ثلث العبوة.");
                    bool rejected = false;
                    // A single base unit priced per three cannot be written as an ordinary
                    // credit-note line, so the conversion is expected to throw
                    // InvalidOperationException.
                    try { line.ToCreditNoteLine(); }
                    catch (InvalidOperationException) { rejected = true; }
                    Require(rejected, "يجب منع مستند إلكتروني لا يمثل أساس السعر الصحيح.");
                    // Feeds the computed amounts back as posted history with BaseQuantity 1, which
                    // is how the calculator learns what remains. The third call must absorb every
                    // rounding remainder.
                    posted.Add(new CommercialReturnPostedLine { BaseQuantity = 1, Quantity = 1m, GrossTotal = line.GrossTotal, DiscountTotal = line.DiscountTotal, TaxTotal = line.TaxTotal, NetTotal = line.NetTotal, CostTotal = line.CostTotal });
                    gross += line.GrossTotal; disc += line.DiscountTotal; tax += line.TaxTotal; net += line.NetTotal; cost += line.CostTotal;
                }
                // The three returns must add back to every original amount to the cent, which is
                // only possible if the last base unit takes whatever rounding left over.
                Require(gross == unitPrice && disc == discount && tax == 13.50m && net == 103.50m && cost == 100m, "يجب حفظ كل مبلغ أصلي وتكلفة حتى آخر حبة.");
                bool exhausted = false;
                // All three base units are now posted, so even a zero-cost request for a fourth
                // must be refused.
                try { CommercialReturnCalculator.CalculateBaseLine(source, posted, 1, 0m); }
                catch (InvalidOperationException) { exhausted = true; }
                Require(exhausted, "يجب رفض المرتجع بعد استنفاد الأصل.");
                Require(unit.BaseUnitsPerUnit == 3 && unit.EnteredQuantity == 1m && unit.UnitPrice == unitPrice, "لا يغير المرتجع لقطة الفاتورة الأصلية.");
                // A posted line with Quantity 1 and no base count stands for a whole pack returned
                // earlier. The calculator must count it as all three base units, which leaves
                // nothing further to return.
                CommercialReturnPostedLine[] legacy = new[] { new CommercialReturnPostedLine { Quantity = 1m, GrossTotal = unitPrice, DiscountTotal = discount, TaxTotal = 13.50m, NetTotal = 103.50m, CostTotal = 100m } };
                bool legacyMustBeBounded = false;
                try { CommercialReturnCalculator.CalculateBaseLine(source, legacy, 1, 0m); }
                catch (InvalidOperationException) { legacyMustBeBounded = true; }
                Require(legacyMustBeBounded, "يجب احتساب المرتجع القديم بالعبوة ضمن حدود العدد الأساسي.");
            }
        }

        /// <summary>
        /// Checks that the submission gate admits one holder at a time and reopens after Exit,
        /// first in sequence and then under contention.
        /// </summary>
        private static void CommercialReturnSubmissionGateRejectsOverlappingSubmissions()
        {
            CommercialReturnSubmissionGate gate = new CommercialReturnSubmissionGate();
            Require(gate.TryEnter(), "يجب أن يقبل حاجز اعتماد المرتجع الإرسال الأول.");
            Require(!gate.TryEnter(), "يجب أن يمنع حاجز اعتماد المرتجع الإرسال المتداخل.");
            gate.Exit();
            // Exit must release the gate fully, so a retry after a finished submission succeeds.
            Require(gate.TryEnter(), "يجب أن يسمح حاجز اعتماد المرتجع بإعادة المحاولة بعد الخروج.");
            gate.Exit();

            // Updated with Interlocked because the parallel bodies run on several threads at once.
            int winners = 0;
            // Sixteen concurrent attempts run against a free gate. None of the winners call Exit,
            // so exactly one TryEnter may succeed.
            Parallel.For(0, 16, delegate(int attempt)
            {
                if (gate.TryEnter())
                {
                    Interlocked.Increment(ref winners);
                }
            });
            Require(winners == 1, "يجب أن يفوز إرسال واحد فقط عند محاولة الاعتماد المتزامن.");
            // Releases the single winner so the gate is left free.
            gate.Exit();
        }

        /// <summary>
        /// Builds credit-note print tables and captions from one header. It checks that document
        /// numbers, money values, column types and the untranslated free text survive both the
        /// Arabic and the English layout, and the concise nine-column item table as well.
        /// </summary>
        private static void CommercialReturnPrintDataPreservesCreditNoteReference()
        {
            // Header shared by every table built below. The refund method is kept as its stored
            // code, and a later check confirms that printing did not alter it.
            CommercialReturnPrintHeader header = new CommercialReturnPrintHeader
            {
                ReturnInvoiceNumber = 4102L,
                OriginalInvoiceNumber = 4019L,
                IssuedAtUtc = new DateTime(2026, 9, 16, 12, 30, 0, DateTimeKind.Utc),
                RefundMethod = "Card",
                ReturnReason = "سبب موثق",
                IssuedBy = "مدير اختبار",
                CurrencyCode = "SAR"
            };
            // The two-argument overload. The row must hold both document numbers as long and the
            // amounts as decimal, so the casts below fail if a column type changes.
            using (DataTable table = CommercialReturnPrintData.BuildTable(header, new[]
            {
                new CommercialReturnPrintLine
                {
                    // The figures are self-consistent: 100 gross less 5 discount is 95, 15% of 95
                    // is 14.25 tax, and 95 + 14.25 = 109.25 net.
                    MedicineName = "صنف اختبار",
                    Quantity = 1.25m,
                    GrossTotal = 100m,
                    DiscountTotal = 5m,
                    TaxRate = 15m,
                    TaxTotal = 14.25m,
                    NetTotal = 109.25m
                }
            }))
            {
                Require(table.Rows.Count == 1
                    && (long)table.Rows[0]["رقم الإشعار"] == 4102L
                    && (long)table.Rows[0]["رقم الفاتورة الأصلية"] == 4019L
                    && (decimal)table.Rows[0]["الكمية"] == 1.25m
                    && (decimal)table.Rows[0]["الضريبة"] == 14.25m
                    && (decimal)table.Rows[0]["الصافي"] == 109.25m,
                    "بيانات طباعة الإشعار الدائن لم تحفظ المرجع أو القيم المالية المعتمدة.");
            }

            // The caption must name both the credit note and the invoice it reverses.
            string subtitle = CommercialReturnPrintData.BuildSubtitle(header);
            Require(subtitle.Contains("4102") && subtitle.Contains("4019"), "عنوان طباعة الإشعار الدائن لا يربط الفاتورة الأصلية بالإشعار.");

            // A line with a unit name and a price basis of one, so its price can be shown alone
            // without a denominator.
            CommercialReturnPrintLine[] pricedLines = new[]
            {
                new CommercialReturnPrintLine
                {
                    MedicineName = "باراسيتامول 500 mg",
                    Quantity = 1.25m,
                    GrossTotal = 100m,
                    DiscountTotal = 5m,
                    TaxRate = 15m,
                    TaxTotal = 14.25m,
                    NetTotal = 109.25m,
                    Unit = "شريط",
                    UnitPrice = 80m,
                    PriceBaseQuantity = 1
                }
            };
            // Same data in both languages; the English table is compared column by column against
            // the Arabic one.
            using (DataTable arabic = CommercialReturnPrintData.BuildTable(header, pricedLines, false))
            using (DataTable english = CommercialReturnPrintData.BuildTable(header, pricedLines, true))
            {
                // Fixes the English names at the positions the rest of this method indexes: 0 is
                // the credit note number, 1 the original invoice number, 2 the approval time and
                // 10 the refund method.
                Require(english.Columns[0].ColumnName == "Credit note number"
                    && english.Columns[1].ColumnName == "Original invoice number"
                    && english.Columns[2].ColumnName == "Approved at (UTC)"
                    && english.Columns[10].ColumnName == "Refund method",
                    "عناوين طباعة الإشعار الإنجليزي لا تطابق لغة العرض.");
                // Every English header must be free of characters in the Arabic Unicode block,
                // U+0600 to U+06FF. Every column must also keep the Arabic table's type and value.
                for (int i = 0; i < english.Columns.Count; i++)
                {
                    string columnName = english.Columns[i].ColumnName;
                    for (int j = 0; j < columnName.Length; j++)
                    {
                        char c = columnName[j];
                        Require(c < 0x0600 || c > 0x06FF, "عنوان عمود الطباعة الإنجليزي بقي عربيًا.");
                    }
                    // Column 10, the refund method, is the only cell whose value may differ
                    // between the two languages. All other cells, including document numbers and
                    // amounts, must be equal.
                    Require(english.Columns[i].DataType == arabic.Columns[i].DataType
                        && (i == 10 || Object.Equals(english.Rows[0][i], arabic.Rows[0][i])),
                        "ترجمة الطباعة غيرت قيمة مستند معتمد أو نوع عمود.");
                }
                // The English table keeps the stored refund code and the medicine name and reason
                // exactly as entered. Building it must not have renamed the Arabic columns or
                // changed the header.
                Require((string)english.Rows[0][10] == "Card" && header.RefundMethod == "Card"
                    && (string)english.Rows[0][3] == "باراسيتامول 500 mg" && (string)english.Rows[0][11] == "سبب موثق"
                    && arabic.Columns[0].ColumnName == "رقم الإشعار",
                    "ترجمة الطباعة غيرت النص الحر أو رموز المصدر أو النسخة العربية.");
                // The English caption has a fixed format. Passing false must give the same caption
                // as the one-argument overload, so Arabic output is unchanged.
                Require(CommercialReturnPrintData.BuildSubtitle(header, true) == "Credit note 4102 | Original invoice 4019 | SAR"
                    && CommercialReturnPrintData.BuildSubtitle(header, false) == CommercialReturnPrintData.BuildSubtitle(header),
                    "ترجمة عنوان الإشعار غيرت مراجع المستند أو السلوك العربي السابق.");
                // The layout's text direction must follow the English content it is given, not a
                // right-to-left application setting.
                using (DataTablePrintPreview.TablePrintLayout englishLayout = new DataTablePrintPreview.TablePrintLayout(
                    "Credit note", CommercialReturnPrintData.BuildSubtitle(header, true), english, false))
                {
                    Require(!englishLayout.IsRightToLeft,
                        "طباعة إشعار إنجليزي اعتمدت اتجاه التطبيق العربي بدل اتجاه النافذة.");
                }

                // Runs the concise item-table checks once for each document language.
                foreach (bool englishDocument in new[] { false, true })
                {
                    using (DataTable concise = CommercialReturnPrintData.BuildItemTable(header, pricedLines, englishDocument))
                    {
                        // Maps each concise column to its source column in the full table. Name is
                        // 3, price 15, unit 14 and quantity 4; gross, discount, tax rate, tax and
                        // net are 5 through 9.
                        int[] sourceColumns = new[] { 3, 15, 14, 4, 5, 6, 7, 8, 9 };
                        Require(concise.Columns.Count == 9 && concise.Rows.Count == 1,
                            "يجب أن يحتفظ جدول المرتجع بتسعة أعمدة كاملة دون فصل الصافي أفقياً.");
                        for (int i = 0; i < sourceColumns.Length; i++)
                        {
                            // Column 1 is skipped here because the concise table turns the numeric
                            // price into display text, which is checked separately below.
                            if (i != 1)
                            {
                                Require(concise.Columns[i].DataType == arabic.Columns[sourceColumns[i]].DataType
                                    && Object.Equals(concise.Rows[0][i], arabic.Rows[0][sourceColumns[i]]),
                                    "القالب المختصر غير قيمة بند أو نوعها.");
                            }
                        }
                        // With a price basis of one, the price text is just 80, and the unit name
                        // lands in column 2.
                        Require(concise.Columns[1].DataType == typeof(string)
                            && Convert.ToString(concise.Rows[0][1]) == "80"
                            && Convert.ToString(concise.Rows[0][2]) == "شريط",
                            "قالب المرتجع يجب أن يعرض السعر القديم دون مقام للوحدة الواحدة.");
                        Require(concise.Columns[1].ColumnName == (englishDocument ? "Price" : "السعر"),
                            "لغة عنوان السعر لا تطابق لغة المستند.");

                        // One base unit of a pack priced 115 per three. 115/3 = 38.333 gives 38.33
                        // gross, 11.50/3 gives 3.83 discount, 13.50/3 is 4.50 tax and 103.50/3 is
                        // 34.50 net. These match the inclusive case of the first check.
                        CommercialReturnPrintLine[] basePricedLines = new[]
                        {
                            new CommercialReturnPrintLine
                            {
                                MedicineName = "دواء ثلاثي", Quantity = 1m, Unit = "وحدة أساسية من عبوة ثلاثية",
                                UnitPrice = 115m, PriceBaseQuantity = 3, GrossTotal = 38.33m,
                                DiscountTotal = 3.83m, TaxRate = 15m, TaxTotal = 4.50m, NetTotal = 34.50m
                            }
                        };
                        using (DataTable fullBased = CommercialReturnPrintData.BuildTable(header, basePricedLines, englishDocument))
                        using (DataTable conciseBased = CommercialReturnPrintData.BuildItemTable(header, basePricedLines, englishDocument))
                        {
                            // The full table keeps the stored price and its base quantity in
                            // separate columns 15 and 16, seventeen columns in all.
                            Require(fullBased.Columns.Count == 17
                                && Convert.ToDecimal(fullBased.Rows[0][15]) == 115m
                                && Convert.ToInt32(fullBased.Rows[0][16]) == 3,
                                "يجب أن تظل بيانات السعر وأساسه المحفوظة مستقلة في الجدول الكامل.");
                            // The concise table merges price and basis into one text cell: a slash
                            // in English, the Arabic word between the numbers otherwise. The
                            // quantity stays 1, not a third of a pack.
                            Require(conciseBased.Columns.Count == 9
                                && Convert.ToString(conciseBased.Rows[0][1]) == (englishDocument ? "115 / 3" : "115 لكل 3")
                                && Convert.ToDecimal(conciseBased.Rows[0][3]) == 1m,
                                "طباعة الحبة الواحدة يجب أن تعرض أساس سعر العبوة دون تقريب الثلث.");
                            // Merging the price basis into text must leave every money column
                            // exactly as stored.
                            Require(Convert.ToDecimal(conciseBased.Rows[0][4]) == 38.33m
                                && Convert.ToDecimal(conciseBased.Rows[0][5]) == 3.83m
                                && Convert.ToDecimal(conciseBased.Rows[0][6]) == 15m
                                && Convert.ToDecimal(conciseBased.Rows[0][7]) == 4.50m
                                && Convert.ToDecimal(conciseBased.Rows[0][8]) == 34.50m,
                                "دمج أساس السعر يجب ألا يغير إجمالي أو خصم أو ضريبة أو صافي المرتجع.");
                        }
                        // The details block must print the UTC approval time as given, to the
                        // second, along with the reason and issuer. It labels the refund method in
                        // the document's language.
                        string details = CommercialReturnPrintData.BuildDocumentDetails(header, englishDocument);
                        Require(details.Contains("2026-09-16 12:30:00") && details.Contains(header.ReturnReason)
                            && details.Contains(header.IssuedBy)
                            && details.Contains(englishDocument ? "Refund method: Card" : "طريقة الاسترداد: بطاقة"),
                            "قالب الإشعار المختصر فقد تاريخًا أو سببًا أو منفذًا أو طريقة استرداد.");
                    }
                }
            }
        }

        /// <summary>
        /// Display labels are looked up from stored codes. An unknown code is shown unchanged
        /// rather than hidden or replaced, so a reviewer sees exactly what was saved.
        /// </summary>
        private static void CommercialReturnPresentationKeepsStorageCodesStable()
        {
            // OriginalMethod displays as a cash label. This matches the settlement mapping checked
            // later, where OriginalMethod posts to the same account as Cash.
            Require(CommercialReturnPresentation.RefundMethodDisplay("OriginalMethod") == "نقداً (المسار الأصلي الحالي)" &&
                    CommercialReturnPresentation.RefundMethodDisplay("Cash") == "نقداً" &&
                    CommercialReturnPresentation.RefundMethodDisplay("Card") == "بطاقة" &&
                    CommercialReturnPresentation.RefundMethodDisplay("Credit") == "رصيد العميل",
                    "تسميات طرق الاسترداد العربية لا تطابق القيم المحاسبية المخزنة.");
            Require(CommercialReturnPresentation.DispositionDisplay("Restock") == "إعادة إلى المخزون" &&
                    CommercialReturnPresentation.DispositionDisplay("Quarantine") == "حجر" &&
                    CommercialReturnPresentation.DispositionDisplay("Damaged") == "تالف",
                    "تسميات حالة الدفعة العربية لا تطابق القيم المخزنة.");
            Require(CommercialReturnPresentation.RefundMethodDisplay("Unknown") == "Unknown",
                    "لا يجوز أن تخفي الواجهة قيمة محفوظة غير معروفة عند المراجعة.");
        }

        /// <summary>
        /// Checks the active-ingredient editor's field validation: names are trimmed, a strength
        /// needs a unit, and a strength must fit decimal(18,3) exactly.
        /// </summary>
        private static void ActiveIngredientEditorValidationRejectsIncompleteDefinitions()
        {
            // A plain throw instead of Require; both end the run with InvalidOperationException.
            if (ActiveIngredientEditorValidation.RequiredArabicName("  باراسيتامول ") != "باراسيتامول" ||
                ActiveIngredientEditorValidation.OptionalLatinName("Paracetamol") != "Paracetamol" ||
                ActiveIngredientEditorValidation.OptionalStrength("500", "mg") != 500m)
            {
                throw new InvalidOperationException("تحقق تعريف المادة الفعالة لا يحفظ القيم اليدوية الصحيحة.");
            }
            bool rejected = false;
            try { ActiveIngredientEditorValidation.RequiredArabicName(" "); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "قبل تحقق المادة الفعالة اسماً عربياً فارغاً.");
            rejected = false;
            try { ActiveIngredientEditorValidation.OptionalStrength("500", ""); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "قبل تحقق المادة الفعالة تركيزاً بلا وحدة.");
            // Each value is refused for a different reason. 0.0001 and 1.2345 need four decimals,
            // and 10^15 needs sixteen integer digits where decimal(18,3) allows fifteen.
            decimal[] unstorableStrengths = new decimal[] { 0.0001m, 1.2345m, 1000000000000000m };
            for (int index = 0; index < unstorableStrengths.Length; index++)
            {
                rejected = false;
                try
                {
                    // Formatted with the current culture, so the text matches what a user would
                    // type on this machine.
                    ActiveIngredientEditorValidation.OptionalStrength(
                        unstorableStrengths[index].ToString(CultureInfo.CurrentCulture), "mg");
                }
                catch (InvalidOperationException) { rejected = true; }
                Require(rejected, "يجب رفض تركيز لا يُحفظ بدقة في decimal(18,3).");
            }
            // The boundary values that do fit: at most three decimals, and the largest value with
            // fifteen integer digits.
            decimal[] storableStrengths = new decimal[] { 0.001m, 1.234m, 999999999999999.999m };
            for (int index = 0; index < storableStrengths.Length; index++)
            {
                decimal? strength = ActiveIngredientEditorValidation.OptionalStrength(
                    storableStrengths[index].ToString(CultureInfo.CurrentCulture), "mg");
                // The parsed value must equal the original exactly, so no rounding is allowed on
                // the way in.
                Require(strength == storableStrengths[index], "يجب حفظ التركيز القابل للتمثيل دون تغيير.");
            }
        }

        /// <summary>
        /// ParseQuantity takes the typed text and the quantity still available for that row, here
        /// 5.
        /// </summary>
        private static void CommercialReturnQuantityInputRejectsInvalidRows()
        {
            // Zero is valid and means the row is left out of the return.
            Require(CommercialReturnPresentation.ParseQuantity("0", 5m) == 0m, "الصفر يستبعد الدفعة.");
            Require(CommercialReturnPresentation.ParseQuantity("5", 5m) == 5m, "يجب قبول كامل المتاح.");
            // Rejects empty and non-numeric text, a negative number, 6 against 5 available, and a
            // half unit. A bad row must stop the return rather than be dropped silently.
            string[] invalidInputs = new[] { "", "invalid", "-1", "6", (0.5m).ToString(CultureInfo.CurrentCulture) };
            for (int index = 0; index < invalidInputs.Length; index++)
            {
                bool rejected = false;
                try { CommercialReturnPresentation.ParseQuantity(invalidInputs[index], 5m); }
                catch (InvalidOperationException) { rejected = true; }
                Require(rejected, "يجب رفض المدخل غير الصالح بدلاً من تجاهل سطر المرتجع: " + invalidInputs[index]);
            }
        }

        /// <summary>
        /// Checks CSV cell escaping. Every cell is wrapped in double quotes, inner quotes are
        /// doubled, text starting with a formula character gets a leading apostrophe, and numbers
        /// and dates are written independently of culture.
        /// </summary>
        private static void VerifyReportCsvValues()
        {
            // A decimal is written as a number even when negative, with no apostrophe, so a
            // spreadsheet still reads it as a loss.
            Require(ReportCsvWriter.Cell(-40.25m) == "\"-40.25\"", "يجب أن تبقى الخسارة رقماً سالباً في CSV.");
            // The same characters passed as text are treated as a possible formula and get an
            // apostrophe; only the value's type decides.
            Require(ReportCsvWriter.Cell("-40.25") == "\"'-40.25\"", "النص البادئ بإشارة يجب أن يحتفظ بحماية الصيغ.");
            Require(ReportCsvWriter.Cell("=1+2") == "\"'=1+2\"", "حماية صيغ CSV غير مطبقة.");
            // The comma stays inside the quoted cell, and each inner double quote becomes two.
            Require(ReportCsvWriter.Cell("صنف, \"عربي\"") == "\"صنف, \"\"عربي\"\"\"", "ترميز الاقتباس والفاصلة غير صحيح.");
            // DBNull becomes an empty quoted cell.
            Require(ReportCsvWriter.Cell(DBNull.Value) == "\"\"", "الهامش غير المحدد يجب أن يبقى فارغاً.");
            // Dates are written in year-month-day form regardless of the machine's regional
            // settings.
            Require(ReportCsvWriter.Cell(new DateTime(2026, 9, 14)) == "\"2026-09-14\"", "تاريخ التقرير يجب أن يكون مستقلاً عن إعدادات المنطقة.");
            // The thread culture is shared by everything on this thread. It is saved here and
            // restored in finally, even if the check fails.
            CultureInfo originalCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // French formatting uses a comma as the decimal separator, yet the cell must still
                // use a point.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
                Require(ReportCsvWriter.Cell(-40.25m) == "\"-40.25\"", "يجب ألا تغير ثقافة النظام تنسيق الأرقام المصدر.");
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = originalCulture;
            }
        }

        /// <summary>
        /// Checks barcode lookup. The search query must cover active ingredients, blank and
        /// overlong barcodes must be handled before any database access, and a barcode must resolve
        /// to exactly one medicine.
        /// </summary>
        private static void VerifyMedicineBarcodeSelection()
        {
            // Inspects only the query text. It must join the ingredient tables, filter on active
            // ingredients and contain an OBJECT_ID existence check.
            Require(MedicineLookupService.SearchQuery.Contains("MedicineActiveIngredientsTb") &&
                    MedicineLookupService.SearchQuery.Contains("ActiveIngredientsTb") &&
                    MedicineLookupService.SearchQuery.Contains("ai.IsActive = 1") &&
                    MedicineLookupService.SearchQuery.Contains("OBJECT_ID"), "يجب أن يبحث الاستعلام بالمادة الفعالة النشطة عند وجود الترحيل مع بقاء توافق القاعدة القديمة.");
            // The repository's connection delegate throws when called, so any attempt to reach SQL
            // Server during the barcode checks fails the run. The permission delegate grants every
            // actor.
            MedicineSearchService operations = new MedicineSearchService(
                new SqlMedicineSearchRepository(delegate { throw new Exception("Unexpected SQL."); }),
                delegate(OperationActor actor) { return true; }
            );
            OperationActor barcodeActor = new OperationActor { UserName = "barcode-test", UserRole = "Manager" };
            // A whitespace barcode returns null without querying.
            Require(operations.FindByBarcode("  ", barcodeActor) == null, "الباركود الفارغ لا يجب أن يختار صنفاً.");
            bool tooLong = false;
            // A 101-character barcode must throw instead of being shortened, because a shortened
            // code could match a different item.
            try { operations.FindByBarcode(new string('1', 101), barcodeActor); }
            catch (InvalidOperationException) { tooLong = true; }
            Require(tooLong, "لا يجوز اقتطاع باركود طويل واختيار صنف بباركود مختلف.");

            // Results are read from an in-memory table shaped like the query output. Rows are
            // added between reads, so the same table yields zero, one and then two matches.
            using (DataTable table = new DataTable())
            {
                table.Columns.Add("MedName", typeof(string));
                table.Columns.Add("CompName", typeof(string));
                using (DataTableReader empty = table.CreateDataReader())
                {
                    // No rows gives null.
                    Require(MedicineLookupService.ReadUniqueBarcodeMatch(empty) == null, "نتيجة البحث الفارغة يجب ألا تختار صنفاً.");
                }
                table.Rows.Add("دواء أول", "شركة أولى");
                using (DataTableReader one = table.CreateDataReader())
                {
                    // One row gives a result whose name and company come from that same row.
                    MedicineLookupResult resolved = MedicineLookupService.ReadUniqueBarcodeMatch(one);
                    Require(resolved.MedicineName == "دواء أول" && resolved.CompanyName == "شركة أولى",
                        "يجب الحفاظ على اسم الصنف وشركته معاً.");
                }
                // A second row makes the barcode ambiguous, so the reader must throw instead of
                // picking the first match.
                table.Rows.Add("دواء آخر", "شركة أخرى");
                bool rejected = false;
                using (DataTableReader multiple = table.CreateDataReader())
                {
                    try { MedicineLookupService.ReadUniqueBarcodeMatch(multiple); }
                    catch (InvalidOperationException) { rejected = true; }
                }
                Require(rejected, "الباركود المكرر يجب ألا يختار أول صنف تلقائياً.");
            }
        }

        /// <summary>
        /// Checks only the query text: the popular-medicines ranking must mention the commercial
        /// sales return movement as an SQL Unicode literal, so returns count against the net sales
        /// it ranks.
        /// </summary>
        private static void PopularMedicineRankingIncludesCommercialReturns()
        {
            Require(MedicineLookupService.PopularQuery.Contains("N'CommercialSalesReturn'"),
                "ترتيب الأصناف الأكثر مبيعاً لا يطرح حركات المرتجع التجاري من صافي البيع.");
        }

        /// <summary>
        /// Checks tax settings. It covers recovery of the country after an interrupted save, and
        /// how TaxPolicy turns country, enabled flag and rate into the effective rate.
        /// </summary>
        private static void VerifyCountryTaxPolicy()
        {
            // A recovery record written before a save, holding the country before and after the
            // change.
            XElement failedSet = new XElement("TaxSettingsSave",
                new XAttribute("previousCountry", "YE"),
                new XAttribute("country", "SA")
            );
            // Without confirmation that the SQL change committed, the previous country is
            // restored; with it, the new one.
            Require(TaxSettingsRecovery.ResolveCountry(failedSet, false) == "YE", "عملية SQL غير المعتمدة يجب أن تستعيد البلد السابق.");
            Require(TaxSettingsRecovery.ResolveCountry(failedSet, true) == "SA", "إثبات اعتماد SQL يجب أن يستعيد البلد الجديد.");
            bool rejected = false;
            // A record missing both attributes must throw InvalidDataException rather than fall
            // back to any country.
            try { TaxSettingsRecovery.ResolveCountry(new XElement("TaxSettingsSave"), true); }
            catch (InvalidDataException) { rejected = true; }
            Require(rejected, "لا يجوز تخمين بلد عند تلف سجل الاستعادة.");
            // Country codes are trimmed and compared without regard to case. Yemen yields 0% even
            // with tax enabled, and a null country is treated as Yemen.
            Require(new TaxPolicy(" ye ", true, 15m).EffectiveRate == 0m, "سياسة اليمن يجب أن تعطي صفراً حتى عند تفعيل الضريبة.");
            Require(new TaxPolicy(null, true, 15m).EffectiveRate == 0m, "البلد الافتراضي يجب أن يكون اليمن.");
            // Another country with tax enabled uses the configured rate, and disabling tax yields
            // zero.
            Require(new TaxPolicy("SA", true, 15m).EffectiveRate == 15m, "يجب تطبيق النسبة المفعلة خارج اليمن.");
            Require(new TaxPolicy("OTHER", false, 15m).EffectiveRate == 0m, "تعطيل الضريبة يجب أن يعطي صفراً.");
            // 100% is the accepted upper bound.
            Require(new TaxPolicy("SA", true, 100m).EffectiveRate == 100m, "الحد الأعلى لنسبة الضريبة غير صحيح.");
            // Below zero, above 100 and three decimals are all outside the accepted range; each
            // must throw ArgumentOutOfRangeException from the constructor.
            decimal[] invalidRates = new[] { -0.01m, 100.01m, 1.001m };
            for (int i = 0; i < invalidRates.Length; i++)
            {
                bool invalid = false;
                try { new TaxPolicy("SA", true, invalidRates[i]); }
                catch (ArgumentOutOfRangeException) { invalid = true; }
                Require(invalid, "يجب رفض نسبة الضريبة غير الصالحة.");
            }
        }

        /// <summary>
        /// The line discount applies first, then the invoice discount as a percentage, then tax.
        /// The second argument is the invoice-level discount percent, as the totals below show.
        /// </summary>
        private static void InvoiceCalculationKeepsExactTaxAndDiscount()
        {
            InvoiceTotals totals = InvoiceTotalsCalculator.Calculate(new[]
            {
                new CommercialInvoiceLine { MedicineName = "A", Quantity = 10, UnitPrice = 100m, TaxRatePercent = 15m },
                new CommercialInvoiceLine { MedicineName = "B", Quantity = 1, UnitPrice = 250m, LineDiscount = 50m, TaxRatePercent = 15m }
            }, 10m);
            // Gross is 10 × 100 + 250 = 1250. After B's 50 line discount the base is 1200, and 10%
            // of it is 120, so discounts total 170. Taxable is 1080, tax at 15% is 162, and net is
            // 1242.
            Require(totals.GrossTotal == 1250m && totals.DiscountTotal == 170m && totals.TaxableTotal == 1080m && totals.TaxTotal == 162m && totals.NetTotal == 1242m,
                "إجماليات الفاتورة لا تطابق قاعدة الخصم ثم الضريبة.");
        }

        /// <summary>
        /// Checks first-expiry-first-out lot selection on a fixed day.
        /// </summary>
        private static void FefoUsesClosestValidLotAndSkipsExpiredOrRecalled()
        {
            DateTime today = new DateTime(2026, 8, 2);
            Guid valid = Guid.NewGuid();
            // Four lots of the same medicine: one expired yesterday, one recalled, the nearest
            // valid one holding exactly the 3 requested, and a later one.
            IReadOnlyList<LotAllocation> allocation = FefoAllocator.Allocate("دواء", 3m, new List<InventoryLotSnapshot>
            {
                new InventoryLotSnapshot { LotId = Guid.NewGuid(), MedicineName = "دواء", BatchNumber = "expired", ExpiryDate = today.AddDays(-1), RemainingQuantity = 100m },
                new InventoryLotSnapshot { LotId = Guid.NewGuid(), MedicineName = "دواء", BatchNumber = "recalled", ExpiryDate = today.AddDays(1), RemainingQuantity = 100m, IsRecalled = true },
                new InventoryLotSnapshot { LotId = valid, MedicineName = "دواء", BatchNumber = "near", ExpiryDate = today.AddDays(2), RemainingQuantity = 3m },
                new InventoryLotSnapshot { LotId = Guid.NewGuid(), MedicineName = "دواء", BatchNumber = "later", ExpiryDate = today.AddDays(10), RemainingQuantity = 3m }
            }, today);
            // The whole quantity must come from the nearest valid lot in a single allocation. The
            // expired and recalled lots are skipped even though they hold more stock, and the
            // later lot is left untouched.
            Require(allocation.Count == 1 && allocation[0].LotId == valid && allocation[0].Quantity == 3m,
                "FEFO لم يخصص الدفعة الأقرب الصالحة.");
        }

        /// <summary>
        /// Checks that lot selection uses the later of the invoice date and the completion time, so
        /// a sale started before midnight and finished after it uses the new day.
        /// </summary>
        private static void FefoUsesCurrentLocalDateForDelayedInvoices()
        {
            DateTime issuedAt = new DateTime(2026, 11, 3, 23, 59, 0);
            DateTime completedAt = new DateTime(2026, 11, 4, 1, 0, 0);
            // Issued at 23:59 on the 3rd and completed at 01:00 on the 4th resolves to the 4th.
            DateTime resolved = CommercialSalesRepository.ResolveDispensingDate(issuedAt, completedAt);
            Require(resolved == completedAt.Date, "A delayed invoice must use the current local dispensing date.");
            // An invoice dated two days ahead resolves to that later date, so lots expiring before
            // it cannot be sold.
            Require(CommercialSalesRepository.ResolveDispensingDate(completedAt.AddDays(2), completedAt) == completedAt.Date.AddDays(2),
                "A future invoice date must not permit earlier-expiring lots.");
            bool rejected = false;
            try
            {
                // A lot expiring on the issue date, the 3rd, is not valid on the resolved 4th, so
                // allocation finds no lot and must throw.
                FefoAllocator.Allocate("A", 1m, new List<InventoryLotSnapshot>
                {
                    new InventoryLotSnapshot { LotId = Guid.NewGuid(), MedicineName = "A", BatchNumber = "old", ExpiryDate = issuedAt.Date, RemainingQuantity = 1m }
                }, resolved);
            }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "A lot expired before the current local day must not be sold.");
        }

        /// <summary>
        /// Checks the guard run just before commit. It passes while the clock stays on the same
        /// local day as the resolution time, and throws once the day differs in either direction.
        /// </summary>
        private static void CommercialSaleRejectsDayChangesBeforeCommit()
        {
            DateTime resolution = new DateTime(2026, 11, 3, 23, 59, 0);
            // Thirty seconds later is 23:59:30, still the same day.
            SalesInvoiceOperation.EnsureDispensingDayUnchanged(resolution, resolution.AddSeconds(30d));
            // One minute later crosses midnight into the next day, and one day earlier is a
            // backwards clock change; both must throw.
            foreach (DateTime changedTime in new[] { resolution.AddMinutes(1d), resolution.AddDays(-1d) })
            {
                bool rejected = false;
                try { SalesInvoiceOperation.EnsureDispensingDayUnchanged(resolution, changedTime); }
                catch (InvalidOperationException) { rejected = true; }
                Require(rejected, "A commercial sale must not commit after the local day changes.");
            }
        }

        /// <summary>
        /// Ten percent of each 0.05 line is 0.005, which cannot be stored in cents. The invoice
        /// discount must total 0.01 with that cent on one line only, so taxable is 0.10 − 0.01 =
        /// 0.09, tax at 100% is 0.09, and net is 0.18.
        /// </summary>
        private static void InvoiceDiscountRemainderKeepsTaxConsistent()
        {
            InvoiceTotals totals = InvoiceTotalsCalculator.Calculate(new[]
            {
                new CommercialInvoiceLine { MedicineName = "A", Quantity = 1, UnitPrice = 0.05m, TaxRatePercent = 100m },
                new CommercialInvoiceLine { MedicineName = "B", Quantity = 1, UnitPrice = 0.05m, TaxRatePercent = 100m }
            }, 10m);
            // Rounding each line's discount separately would give 0.02 or 0.00, and a taxable 0.08
            // or 0.10. Only allocating the remainder meets these figures.
            Require(totals.TaxableTotal == 0.09m && totals.TaxTotal == 0.09m && totals.NetTotal == 0.18m,
                "باقي خصم الفاتورة سبب فرقاً في الضريبة.");
        }

        /// <summary>
        /// A tax-inclusive price: 4 × 3.00 = 12 gross, and the 10% discount is 1.20, leaving 10.80
        /// including tax. Taxable is 10.80 / 1.15 = 9.3913, rounded to 9.39, and tax is the
        /// difference, 1.41, so net stays the displayed 10.80.
        /// </summary>
        private static void InclusiveTaxKeepsScreenAndInvoiceTotalsConsistent()
        {
            CommercialInvoiceLine line = new CommercialInvoiceLine
            {
                MedicineName = "A", Quantity = 4m, UnitPrice = 3.00m, TaxRatePercent = 15m,
                PriceTaxMode = CommercialPriceTaxMode.Inclusive
            };
            InvoiceTotals totals = InvoiceTotalsCalculator.Calculate(new[] { line }, 10m);
            // The per-line tax list must agree with the invoice tax, so the screen and the printed
            // invoice both show 1.41.
            IReadOnlyList<decimal> lineTaxes = InvoiceTotalsCalculator.CalculateLineTaxAmounts(new[] { line }, 10m);
            Require(totals.GrossTotal == 12m && totals.DiscountTotal == 1.20m && totals.TaxableTotal == 9.39m &&
                    totals.TaxTotal == 1.41m && totals.NetTotal == 10.80m && lineTaxes[0] == 1.41m,
                    "Inclusive tax calculation lost the displayed invoice total after rounding.");
        }

        /// <summary>
        /// Feeds inclusive totals that do not add up. With no discount, taxable and tax should
        /// split the 115 between them, but 91 + 25 is 116, so the contract must throw.
        /// </summary>
        private static void InvoiceTotalsContractRejectsTamperedInclusiveTotals()
        {
            bool rejected = false;
            try
            {
                InvoiceTotalsContract.Validate(new InvoiceTotals
                {
                    PriceTaxMode = CommercialPriceTaxMode.Inclusive,
                    GrossTotal = 115m, DiscountTotal = 0m, TaxableTotal = 91m, TaxTotal = 25m, NetTotal = 115m
                });
            }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "قبل عقد الإجماليات وعاءً ضريبياً لا يطابق Gross وDiscount في سعر شامل.");
        }

        /// <summary>
        /// The human-readable GS1 form with application identifiers in parentheses: 01 is the
        /// 14-digit GTIN, 17 the expiry as YYMMDD, 10 the batch and 21 the serial.
        /// </summary>
        private static void Gs1ParserReadsTraceabilityFields()
        {
            Gs1DataMatrixData data = Gs1DataMatrixParser.ParseHumanReadable("(01)06260001234567(17)270531(10)LOT-A(21)SERIAL-1");
            // Expiry 270531 is read as 31 May 2027.
            Require(data.Gtin == "06260001234567" && data.BatchNumber == "LOT-A" && data.SerialNumber == "SERIAL-1" &&
                    data.ExpiryDate == new DateTime(2027, 5, 31), "فشل تحليل بيانات GS1.");
        }

        /// <summary>
        /// The raw GS1 form. The fixed-length GTIN and expiry follow each other directly, while the
        /// variable-length batch must end with the GS control character U+001D before the serial's
        /// identifier.
        /// </summary>
        private static void RawGs1ParserReadsTraceabilityFields()
        {
            Gs1DataMatrixData data = Gs1DataMatrixParser.ParseHumanReadable("01062600012345671727053110LOT-A\u001D21SERIAL-1");
            Require(data.Gtin == "06260001234567" && data.BatchNumber == "LOT-A" && data.SerialNumber == "SERIAL-1" &&
                    data.ExpiryDate == new DateTime(2027, 5, 31), "فشل تحليل GS1 الخام.");
        }

        /// <summary>
        /// Builds a simplified invoice through the local sandbox provider. It checks for a hash, a
        /// Base64 TLV QR payload, and XML marked as unsigned sandbox output.
        /// </summary>
        private static void SandboxEInvoiceProducesHashAndTlv()
        {
            // Exclusive totals: 100 taxable plus 15 tax is 115.
            InvoiceTotals totals = new InvoiceTotals
            {
                GrossTotal = 100m, DiscountTotal = 0m, TaxableTotal = 100m, TaxTotal = 15m, NetTotal = 115m
            };
            LocalZatcaSandboxProvider provider = new LocalZatcaSandboxProvider();
            // The four trailing arguments follow the same number, text, number, text pattern that
            // EInvoiceChainValidator.ValidateNext takes below; here the numbers go from 0 to 1
            // with empty text.
            EInvoiceArtifact artifact = provider.Create(new EInvoiceRequest
            {
                InvoiceId = Guid.NewGuid(),
                InvoiceNumber = 1L,
                Kind = EInvoiceDocumentKind.SimplifiedB2C,
                SellerName = "صيدلية اختبار",
                SellerVatNumber = "310000000000003",
                IssueDateUtc = new DateTime(2026, 8, 2, 8, 0, 0, DateTimeKind.Utc),
                Totals = totals,
                Lines = new[] { new CommercialInvoiceLine { MedicineName = "A", Quantity = 1m, UnitPrice = 100m, TaxRatePercent = 15m } }
            }, 0L, string.Empty, 1L, string.Empty);
            // The line total in the XML is the tax-inclusive 115.00, written with two decimals.
            Require(!String.IsNullOrWhiteSpace(artifact.DocumentHash) && !String.IsNullOrWhiteSpace(artifact.QrTlvBase64) &&
                    artifact.Xml.Contains("LOCAL-SANDBOX-NOT-SIGNED") && artifact.Xml.Contains("<LineTotal>115.00</LineTotal>"),
                    "فشل إنشاء أثر الفاتورة الإلكترونية التجريبي أو إجمالي البند الضريبي.");
        }

        /// <summary>
        /// Registers ten network failures at the same instant. The retry delay must stop growing at
        /// 60 minutes, so the tenth failure schedules the next attempt exactly one hour later.
        /// </summary>
        private static void InsuranceRetryBackoffIsBounded()
        {
            IntegrationOutboxItem item = new IntegrationOutboxItem();
            for (int i = 0; i < 10; i++) item.RegisterFailure("شبكة", new DateTime(2026, 8, 2));
            Require(item.AttemptCount == 10 && item.NextAttemptAtUtc == new DateTime(2026, 8, 2).AddMinutes(60),
                "سياسة إعادة المحاولة غير محددة السقف.");
        }

        /// <summary>
        /// The request matches the accepted sandbox invoice above except for its USD currency,
        /// which the Saudi provider must refuse.
        /// </summary>
        private static void SaudiSandboxRejectsForeignCurrency()
        {
            bool rejected = false;
            try
            {
                LocalZatcaSandboxProvider provider = new LocalZatcaSandboxProvider();
                provider.Create(new EInvoiceRequest
                {
                    InvoiceId = Guid.NewGuid(), InvoiceNumber = 1L, Kind = EInvoiceDocumentKind.SimplifiedB2C,
                    SellerName = "صيدلية اختبار", SellerVatNumber = "310000000000003", CurrencyCode = "USD",
                    IssueDateUtc = new DateTime(2026, 8, 2, 8, 0, 0, DateTimeKind.Utc),
                    Totals = new InvoiceTotals { GrossTotal = 100m, DiscountTotal = 0m, TaxableTotal = 100m, TaxTotal = 15m, NetTotal = 115m },
                    Lines = new[] { new CommercialInvoiceLine { MedicineName = "A", Quantity = 1m, UnitPrice = 100m, TaxRatePercent = 15m } }
                }, 0L, string.Empty, 1L, string.Empty);
            }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "قبل مزود الفاتورة السعودي عملة غير الريال السعودي.");
        }

        /// <summary>
        /// Checks that the e-invoice counter only moves forward: 7 to 8 passes, while reusing 7
        /// must throw.
        /// </summary>
        private static void EInvoiceChainCannotRewind()
        {
            EInvoiceChainValidator.ValidateNext(7L, "previous", 8L, "previous");
            bool rejected = false;
            try { EInvoiceChainValidator.ValidateNext(7L, "previous", 7L, "previous"); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "سمح عداد الفاتورة الإلكترونية بالرجوع.");
        }

        /// <summary>
        /// Asking for Production mode on the EInvoice feature must throw, so live activation cannot
        /// be switched on from settings.
        /// </summary>
        private static void SaudiFeatureProductionActivationIsBlocked()
        {
            bool blocked = false;
            try { SaudiCommercialFeatureSettings.ValidateRequestedMode("EInvoice", SaudiFeatureMode.Production); }
            catch (InvalidOperationException) { blocked = true; }
            Require(blocked, "سمحت إعدادات المعايير السعودية بتفعيل الإنتاج الحي دون اعتماد.");
        }

        /// <summary>
        /// Checks that a whole batch of feature modes is validated as one unit: the call returns
        /// the validated map or throws before any database work starts.
        /// </summary>
        private static void SaudiFeatureBatchValidatesBeforeSql()
        {
            Dictionary<string, SaudiFeatureMode> accepted = new Dictionary<string, SaudiFeatureMode>
            {
                { "EInvoice", SaudiFeatureMode.Simulator },
                { "Rsd", SaudiFeatureMode.Test }
            };
            // A valid batch comes back with both entries and their modes intact.
            IReadOnlyDictionary<string, SaudiFeatureMode> validated = SaudiCommercialFeatureSettings.ValidateBatch(accepted);
            Require(validated.Count == 2 && validated["EInvoice"] == SaudiFeatureMode.Simulator,
                "لم تُعتمد مجموعة المزايا السعودية الصالحة قبل المعاملة.");
            // Each batch fails for a different reason: Production mode, the undefined enum value
            // 99, an unknown feature name, and two keys differing only in letter case. An Ordinal
            // dictionary allows those two keys, but the validator must treat them as duplicates.
            Dictionary<string, SaudiFeatureMode>[] rejectedBatches = new[]
            {
                new Dictionary<string, SaudiFeatureMode> { { "EInvoice", SaudiFeatureMode.Production } },
                new Dictionary<string, SaudiFeatureMode> { { "EInvoice", (SaudiFeatureMode)99 } },
                new Dictionary<string, SaudiFeatureMode> { { "UnknownFeature", SaudiFeatureMode.Test } },
                new Dictionary<string, SaudiFeatureMode>(StringComparer.Ordinal)
                {
                    { "EInvoice", SaudiFeatureMode.Test }, { "einvoice", SaudiFeatureMode.Simulator }
                }
            };
            for (int index = 0; index < rejectedBatches.Length; index++)
            {
                bool rejected = false;
                try { SaudiCommercialFeatureSettings.ValidateBatch(rejectedBatches[index]); }
                catch (InvalidOperationException) { rejected = true; }
                Require(rejected, "قبلت مجموعة المزايا السعودية طلبًا غير صالح قبل بدء معاملة SQL.");
            }
        }

        /// <summary>
        /// Checks that changing feature modes fails when the manager session is replaced while the
        /// batch is being read.
        /// </summary>
        private static void SaudiFeatureBatchRejectsReplacedManagerSession()
        {
            // Starts a manager session, which finally clears so later checks begin without one.
            SessionContext.Start("QA compliance manager", "Manager", null);
            try
            {
                // The collection initializer uses the inherited Dictionary Add, so the batch holds
                // one EInvoice entry.
                SaudiBatchWithSessionChange changes = new SaudiBatchWithSessionChange
                {
                    { "EInvoice", SaudiFeatureMode.Simulator }
                };
                bool rejected = false;
                // While ChangeModes enumerates the batch, the override below restarts the session,
                // so the call must throw UnauthorizedAccessException.
                try { SaudiCommercialFeatureSettings.ChangeModes(changes, "QA session replacement"); }
                catch (UnauthorizedAccessException) { rejected = true; }
                // SessionReplaced shows that the batch was enumerated and the session really was
                // replaced.
                Require(changes.SessionReplaced && rejected, "Saudi compliance settings accepted a replaced manager session.");
            }
            finally
            {
                SessionContext.Clear();
            }
        }

        /// <summary>
        /// Re-declares IEnumerable of key-value pairs, so the explicit GetEnumerator below replaces
        /// Dictionary's implementation whenever the batch is enumerated through that interface,
        /// including through IReadOnlyDictionary. A foreach over a variable typed as Dictionary
        /// would use the public method instead and skip the interception.
        /// </summary>
        private sealed class SaudiBatchWithSessionChange
            : Dictionary<string, SaudiFeatureMode>, IEnumerable<KeyValuePair<string, SaudiFeatureMode>>
        {
            /// <summary>
            /// Set once the interception has run.
            /// </summary>
            internal bool SessionReplaced { get; private set; }

            /// <summary>
            /// Restarts the session with the same user and role, so ChangeModes must notice that
            /// the session itself changed, not only its name or role. It then returns Dictionary's
            /// ordinary enumerator, so the entries are read as usual.
            /// </summary>
            IEnumerator<KeyValuePair<string, SaudiFeatureMode>> IEnumerable<KeyValuePair<string, SaudiFeatureMode>>.GetEnumerator()
            {
                SessionContext.Start(SessionContext.CurrentUser, SessionContext.CurrentRole, null);
                SessionReplaced = true;
                return GetEnumerator();
            }
        }

        /// <summary>
        /// Checks password hashing. New hashes use the PBKDF2-SHA256 format and need no upgrade;
        /// older PBKDF2 hashes still verify but ask for one. New passwords are refused when too
        /// short or padded with spaces.
        /// </summary>
        private static void PasswordHashUsesSha256AndUpgradesLegacyHash()
        {
            string hash = PasswordSecurity.HashPassword("اختبار-كلمة-مرور-آمنة");
            bool upgrade;
            Require(hash.StartsWith("PBKDF2-SHA256$", StringComparison.Ordinal) && PasswordSecurity.VerifyPassword("اختبار-كلمة-مرور-آمنة", hash, out upgrade) && !upgrade,
                "لم تنشئ حماية كلمة المرور تجزئة SHA-256 حديثة قابلة للتحقق.");
            // A fixed salt of bytes 1 to 16 makes the legacy hash reproducible.
            byte[] salt = new byte[16];
            for (int i = 0; i < salt.Length; i++) salt[i] = (byte)(i + 1);
            byte[] oldLegacy;
            // This Rfc2898DeriveBytes constructor uses HMAC-SHA1, producing a hash in the older
            // scheme with 100000 iterations and 32 bytes of output.
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes("اختبار-كلمة-مرور-آمنة", salt, 100000))
                oldLegacy = derive.GetBytes(32);
            // The legacy storage format: the PBKDF2 tag, iteration count, Base64 salt and Base64
            // hash, joined by dollar signs.
            string legacy = "PBKDF2$100000$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(oldLegacy);
            // Verification succeeds and sets the out flag, telling the caller to store a new hash.
            Require(PasswordSecurity.VerifyPassword("اختبار-كلمة-مرور-آمنة", legacy, out upgrade) && upgrade,
                "لم تطلب حماية كلمة المرور ترقية تجزئة PBKDF2 القديمة بعد تحققها.");
            bool whitespaceRejected = false;
            // A leading space in a new password must throw ArgumentException.
            try { PasswordSecurity.HashPassword(" كلمة مرور آمنة"); }
            catch (ArgumentException) { whitespaceRejected = true; }
            Require(whitespaceRejected, "قبلت حماية كلمة المرور مسافات طرفية قد تفشل بها تجربة تسجيل الدخول.");
            bool shortPasswordRejected = false;
            // Two characters fall below the minimum of three that new passwords must meet.
            try { PasswordSecurity.HashPassword("ab"); }
            catch (ArgumentException) { shortPasswordRejected = true; }
            Require(shortPasswordRejected, "قبلت حماية كلمة المرور الجديدة رمزاً أقصر من ثلاثة أحرف.");
            // A longer password is hashed and verifies without an upgrade request.
            string threeCharacterHash = PasswordSecurity.HashPassword("admin1234");
            Require(PasswordSecurity.VerifyPassword("admin1234", threeCharacterHash, out upgrade) && !upgrade,
                "لم تقبل حماية كلمة المرور رمزاً صحيحاً من ثلاثة أحرف أو أكثر.");
            // Hashes made for migrating existing accounts verify without an upgrade flag and are
            // not held to the new-password rules, so an already verified account keeps working.
            string legacyHash = PasswordSecurity.HashLegacyPasswordForMigration("oldpass1");
            Require(PasswordSecurity.VerifyPassword("oldpass1", legacyHash, out upgrade) && !upgrade,
                "منعت سياسة كلمة المرور الجديدة دخول حساب قديم تم التحقق منه بالفعل.");
            // Surrounding spaces are kept for migrated passwords and must match exactly on
            // verification.
            string whitespacedLegacyHash = PasswordSecurity.HashLegacyPasswordForMigration(" كلمة مرور قديمة ");
            Require(PasswordSecurity.VerifyPassword(" كلمة مرور قديمة ", whitespacedLegacyHash, out upgrade) && !upgrade,
                "فشلت ترقية كلمة مرور قديمة صحيحة تحتوي مسافات طرفية.");
        }

        /// <summary>
        /// Parses the generated connection strings back to read their flags. Both the remote and
        /// the local "." connection must encrypt, but only the local one may trust the server
        /// certificate.
        /// </summary>
        private static void DynamicDatabaseSettingsKeepEncryptionEnabled()
        {
            SqlConnectionStringBuilder remote = new SqlConnectionStringBuilder(
                Database.BuildSettingsConnectionString("sql.example.test", "PharmacyManagement_qa", true));
            SqlConnectionStringBuilder local = new SqlConnectionStringBuilder(
                Database.BuildSettingsConnectionString(".", "PharmacyManagement_qa", true));
            Require(remote.Encrypt && !remote.TrustServerCertificate && local.Encrypt && local.TrustServerCertificate,
                "إعدادات الاتصال الديناميكية يجب أن تفرض التشفير وألا تثق بشهادة خادم بعيد تلقائياً.");
        }

        /// <summary>
        /// The database name alone decides the environment: the plain name is production, and the
        /// _qa suffix marks a test database, each with its Arabic label.
        /// </summary>
        private static void RuntimeProfileSeparatesTestDatabases()
        {
            DatabaseConnectionProfile production = new DatabaseConnectionProfile(".", "PharmacyManagementDb", true);
            DatabaseConnectionProfile qa = new DatabaseConnectionProfile(".", "PharmacyManagement_qa", true);
            Require(!production.IsTestEnvironment && production.EnvironmentNameAr == "إنتاج" &&
                    qa.IsTestEnvironment && qa.EnvironmentNameAr == "اختبار",
                "تعذر تمييز قاعدة الإنتاج عن قاعدة الاختبار في إعدادات التشغيل.");
        }

        /// <summary>
        /// The SQL Server system database master must be refused as the pharmacy database.
        /// </summary>
        private static void SystemDatabasesAreRejectedForPharmacySettings()
        {
            bool rejected = false;
            try { Database.BuildSettingsConnectionString(".", "master", true); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "سمح إعداد الاتصال باستخدام قاعدة SQL النظامية master لبيانات الصيدلية.");
        }

        /// <summary>
        /// Only a clear test suffix counts: _qa is accepted, while _testimonial, which merely
        /// starts with _test, is not.
        /// </summary>
        private static void CommercialTestDatabaseNameUsesStrictSuffix()
        {
            Require(CommercialSchemaInstaller.IsClearlyNamedTestDatabase("Pharmacy_qa") &&
                    !CommercialSchemaInstaller.IsClearlyNamedTestDatabase("Pharmacy_testimonial"),
                "شرط قاعدة الاختبار التجاري يجب أن يقبل اللاحقة الصريحة فقط.");
        }

        /// <summary>
        /// Inspects the schema script text and the validation of a migration request.
        /// </summary>
        private static void CommercialSchemaSqlUsesExecutableFeatureLiterals()
        {
            // The feature name must appear as a normal N'...' literal. The doubled-quote form is
            // the escaped text used inside another string and would not run as a value.
            Require(CommercialSchemaInstaller.SchemaSql.Contains("N'CommercialSales'") &&
                    !CommercialSchemaInstaller.SchemaSql.Contains("N''CommercialSales''"),
                "نص تأسيس المخطط التجاري يحتوي اقتباسات SQL غير صالحة لقيم إعدادات الميزات.");
            // The permission probe must cover the rights needed to create tables, alter objects
            // and work on schemas before the install starts.
            Require(CommercialSchemaInstaller.SchemaInstallPermissionSql.Contains("CREATE TABLE") &&
                    CommercialSchemaInstaller.SchemaInstallPermissionSql.Contains("ALTER") &&
                    CommercialSchemaInstaller.SchemaInstallPermissionSql.Contains("SCHEMA"),
                "أمر صيانة QA يجب أن يتحقق من صلاحيات SQL اللازمة للمخطط قبل التثبيت.");
            // A request with a .bak backup path, a test database and the no-backfill
            // acknowledgement passes.
            CommercialSchemaInstaller.Validate(new CommercialMigrationRequest
            {
                VerifiedBackupPath = @"Z:\sql-service-only\verified.bak",
                IsTestDatabase = true,
                AcknowledgeNoHistoricalLotBackfill = true
            });
            bool rejected = false;
            try
            {
                // The same request with a .txt path must throw InvalidOperationException, decided
                // by the extension alone.
                CommercialSchemaInstaller.Validate(new CommercialMigrationRequest
                {
                    VerifiedBackupPath = @"Z:\sql-service-only\verified.txt",
                    IsTestDatabase = true,
                    AcknowledgeNoHistoricalLotBackfill = true
                });
            }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "يجب رفض مسار النسخة غير المنتهي بـ bak قبل طلب التحقق من SQL Server.");
        }

        /// <summary>
        /// The gateway clock is fixed at 2 August, inside the 1 to 3 August validity window. The
        /// only fault is therefore 2 dispensed against 1 prescribed.
        /// </summary>
        private static void PrescriptionValidationRejectsOverDispense()
        {
            SimulatedPrescriptionGateway gateway = new SimulatedPrescriptionGateway(delegate { return new DateTime(2026, 8, 2); });
            PrescriptionRecord prescription = new PrescriptionRecord
            {
                PrescriptionId = "RX-1",
                PatientId = "P-1",
                PrescriberName = "Dr",
                IssuedAt = new DateTime(2026, 8, 1),
                ExpiresAt = new DateTime(2026, 8, 3),
                Items = new[] { new PrescriptionItem { DrugCode = "D", PrescribedQuantity = 1m, DispensedQuantity = 2m } }
            };
            Require(!gateway.Validate(prescription, new PatientRecord { PatientId = "P-1" }).IsAccepted, "قُبلت وصفة بها صرف زائد.");
        }

        /// <summary>
        /// Two items name the same drug once trimmed and compared without case. Each alone is
        /// within its quantity, so only duplicate detection can reject the prescription.
        /// </summary>
        private static void PrescriptionValidationRejectsDuplicateDrugCodes()
        {
            SimulatedPrescriptionGateway gateway = new SimulatedPrescriptionGateway(delegate { return new DateTime(2026, 8, 2); });
            PrescriptionRecord prescription = new PrescriptionRecord
            {
                PrescriptionId = "RX-DUP",
                PatientId = "P-1",
                PrescriberName = "Dr",
                IssuedAt = new DateTime(2026, 8, 1),
                ExpiresAt = new DateTime(2026, 8, 3),
                Items = new[]
                {
                    new PrescriptionItem { DrugCode = "DUP", PrescribedQuantity = 1m, DispensedQuantity = 0m },
                    new PrescriptionItem { DrugCode = " dup ", PrescribedQuantity = 1m, DispensedQuantity = 0m }
                }
            };
            Require(!gateway.Validate(prescription, new PatientRecord { PatientId = "P-1" }).IsAccepted,
                "قبلت محاكاة الوصفة رمز دواء مكرراً يمكن أن يخفي الصرف الزائد.");
        }

        /// <summary>
        /// A line discount of 0.005 has three decimals, one more than money may carry, so
        /// calculation must throw instead of rounding it.
        /// </summary>
        private static void MoneyWithMoreThanTwoDecimalsIsRejected()
        {
            bool rejected = false;
            try { InvoiceTotalsCalculator.Calculate(new[] { new CommercialInvoiceLine { MedicineName = "A", Quantity = 1m, UnitPrice = 1m, LineDiscount = 0.005m } }, 0m); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "قبلت الحسابات مبلغاً لا يمكن حفظه بدقة العملة.");
        }

        /// <summary>
        /// A quantity of 1.0005 has four decimals, where stock quantities allow three.
        /// </summary>
        private static void QuantityWithMoreThanThreeDecimalsIsRejected()
        {
            bool rejected = false;
            try { InvoiceTotalsCalculator.Calculate(new[] { new CommercialInvoiceLine { MedicineName = "A", Quantity = 1.0005m, UnitPrice = 1m } }, 0m); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "قبلت الحسابات كمية لا يمكن حفظها بدقة المخزون.");
        }

        /// <summary>
        /// Checks LotReturnValidator against what each lot actually dispensed, taking earlier
        /// returns into account.
        /// </summary>
        private static void PartialReturnCannotExceedOriginalLotAllocation()
        {
            Guid lotId = Guid.NewGuid();
            // Returning 1 of the 2 dispensed gives one accepted request.
            Require(LotReturnValidator.Validate(
                new[] { new LotAllocation { LotId = lotId, Quantity = 2m } },
                new[] { new LotReturnRequest { LotId = lotId, Quantity = 1m } }).Count == 1,
                "رُفض المرتجع الجزئي الصحيح.");

            bool exceeded = false;
            try
            {
                // Returning 3 against 2 dispensed must throw.
                LotReturnValidator.Validate(
                    new[] { new LotAllocation { LotId = lotId, Quantity = 2m } },
                    new[] { new LotReturnRequest { LotId = lotId, Quantity = 3m } });
            }
            catch (InvalidOperationException) { exceeded = true; }
            Require(exceeded, "قُبل مرتجع أكبر من كمية الدفعة المصروفة.");

            exceeded = false;
            try
            {
                // The third argument holds earlier returns for the lot. 1.5 already returned plus
                // 1 now is 2.5, more than the 2 dispensed.
                LotReturnValidator.Validate(
                    new[] { new LotAllocation { LotId = lotId, Quantity = 2m } },
                    new[] { new LotReturnRequest { LotId = lotId, Quantity = 1.5m } },
                    new[] { new LotReturnRequest { LotId = lotId, Quantity = 1m } });
            }
            catch (InvalidOperationException) { exceeded = true; }
            Require(exceeded, "قُبل مرتجع تراكمي أكبر من كمية الدفعة المصروفة.");
        }

        /// <summary>
        /// Checks that requests for one lot are merged, over-precise quantities are refused, and
        /// invalid earlier returns are not ignored.
        /// </summary>
        private static void PartialReturnRejectsInvalidQuantityPrecisionAndNormalizesDuplicates()
        {
            Guid lotId = Guid.NewGuid();
            // 0.25 and 0.75 for the same lot are merged into a single request of 1.
            IReadOnlyList<LotReturnRequest> normalized = LotReturnValidator.Validate(
                new[] { new LotAllocation { LotId = lotId, Quantity = 2m } },
                new[]
                {
                    new LotReturnRequest { LotId = lotId, Quantity = 0.25m },
                    new LotReturnRequest { LotId = lotId, Quantity = 0.75m }
                });
            Require(normalized.Count == 1 && normalized[0].LotId == lotId && normalized[0].Quantity == 1m,
                "لم يوحّد المتحقق بنود المرتجع المكررة لنفس الدفعة.");

            bool rejectedPrecision = false;
            try
            {
                // 1.0005 has four decimals, beyond stock precision.
                LotReturnValidator.Validate(
                    new[] { new LotAllocation { LotId = lotId, Quantity = 2m } },
                    new[] { new LotReturnRequest { LotId = lotId, Quantity = 1.0005m } });
            }
            catch (InvalidOperationException) { rejectedPrecision = true; }
            Require(rejectedPrecision, "قبل المتحقق كمية مرتجع أدق من دقة المخزون.");

            bool rejectedPriorDuplicate = false;
            try
            {
                // The earlier return of −1 is invalid. Netting it would make the new 0.5 look
                // allowed, so the validator must reject the whole call instead.
                LotReturnValidator.Validate(
                    new[] { new LotAllocation { LotId = lotId, Quantity = 2m } },
                    new[] { new LotReturnRequest { LotId = lotId, Quantity = -1m } },
                    new[] { new LotReturnRequest { LotId = lotId, Quantity = 0.5m } });
            }
            catch (InvalidOperationException) { rejectedPriorDuplicate = true; }
            Require(rejectedPriorDuplicate, "تجاهل المتحقق سجل مرتجع سابقاً غير صالح.");
        }

        /// <summary>
        /// Returns one of two units and then the other, checking that the two credits split the
        /// original line exactly.
        /// </summary>
        private static void CommercialReturnKeepsOriginalLineValuesAcrossPartialAndFinalCredits()
        {
            // A sale of 2 at 100 with a discount of 10: 190 taxable, 28.50 tax at 15%, 218.50 net,
            // and cost 2 × 60 = 120.
            CommercialReturnSourceLine line = new CommercialReturnSourceLine
            {
                OriginalLineId = Guid.NewGuid(), MedicineName = "A", Quantity = 2m, UnitPrice = 100m,
                DiscountTotal = 10m, TaxRate = 15m, TaxTotal = 28.50m, NetTotal = 218.50m,
                UnitCost = 60m, CostTotal = 120m, PriceTaxMode = CommercialPriceTaxMode.Exclusive
            };

            // With empty history and one unit, each amount is halved: 100, 5, 14.25, 109.25 and
            // cost 60.
            CommercialReturnCalculatedLine partial = CommercialReturnCalculator.CalculateLine(
                line, Array.Empty<CommercialReturnPostedLine>(), 1m);
            Require(partial.GrossTotal == 100m && partial.DiscountTotal == 5m && partial.TaxTotal == 14.25m &&
                partial.NetTotal == 109.25m && partial.CostTotal == 60m,
                "لم يوزع المرتجع الجزئي قيم سطر البيع الثابتة بدقة.");

            // With the first return posted, the last unit must take exactly what is left, so the
            // two returns sum to the sale.
            CommercialReturnCalculatedLine remaining = CommercialReturnCalculator.CalculateLine(
                line, new[] { Posted(partial) }, 1m);
            Require(partial.GrossTotal + remaining.GrossTotal == 200m &&
                partial.DiscountTotal + remaining.DiscountTotal == 10m &&
                partial.TaxTotal + remaining.TaxTotal == 28.50m &&
                partial.NetTotal + remaining.NetTotal == 218.50m && partial.CostTotal + remaining.CostTotal == 120m,
                "المرتجع النهائي لم يحفظ بالضبط ما تبقى من لقطة البيع الأصلية.");
            // Credit-note totals are built from calculated lines and must equal the single partial
            // line.
            InvoiceTotals creditTotals = CommercialReturnCalculator.CalculateTotals(new[] { partial });
            Require(creditTotals.GrossTotal == 100m && creditTotals.DiscountTotal == 5m &&
                creditTotals.TaxTotal == 14.25m && creditTotals.NetTotal == 109.25m,
                "إجماليات الإشعار الدائن لا تطابق السطر المرتجع.");
        }

        /// <summary>
        /// Three units at 0.05 with 15% tax: 0.15 gross, tax 0.0225 rounded to 0.02, net 0.17.
        /// Returned one at a time, each unit's tax is 0.0075, rounded to 0.01. The first two
        /// returns therefore use up the 0.02, and the last must carry 0 tax and a net of 0.05.
        /// </summary>
        private static void CommercialReturnFinalRoundingRemainderProducesExactCreditArtifact()
        {
            CommercialReturnSourceLine line = new CommercialReturnSourceLine
            {
                OriginalLineId = Guid.NewGuid(), MedicineName = "تقريب", Quantity = 3m,
                UnitPrice = 0.05m, DiscountTotal = 0m, TaxRate = 15m,
                TaxTotal = 0.02m, NetTotal = 0.17m, UnitCost = 0.01m, CostTotal = 0.03m,
                PriceTaxMode = CommercialPriceTaxMode.Exclusive
            };
            CommercialReturnCalculatedLine first = CommercialReturnCalculator.CalculateLine(
                line, Array.Empty<CommercialReturnPostedLine>(), 1m);
            CommercialReturnCalculatedLine second = CommercialReturnCalculator.CalculateLine(
                line, new[] { Posted(first) }, 1m);
            CommercialReturnCalculatedLine final = CommercialReturnCalculator.CalculateLine(
                line, new[] { Posted(first), Posted(second) }, 1m);
            // The first and second nets are 0.06 each, so with the final 0.05 they add back to the
            // original 0.17.
            Require(first.TaxTotal == 0.01m && second.TaxTotal == 0.01m && final.TaxTotal == 0m &&
                first.NetTotal + second.NetTotal + final.NetTotal == line.NetTotal,
                "لم يحتفظ المرتجع الأخير بباقي التقريب المعتمد من الفاتورة الأصلية.");
            // Totals and the exact line snapshot come from the final return, so the artifact can
            // be compared with the stored amounts.
            InvoiceTotals totals = CommercialReturnCalculator.CalculateTotals(new[] { final });
            LocalZatcaSandboxProvider provider = new LocalZatcaSandboxProvider();
            EInvoiceArtifact artifact = provider.Create(new EInvoiceRequest
            {
                InvoiceId = Guid.NewGuid(), InvoiceNumber = 4L, Kind = EInvoiceDocumentKind.CreditNote,
                OriginalInvoiceId = Guid.NewGuid(), AdjustmentReason = "باقي تقريب",
                SellerName = "صيدلية اختبار", SellerVatNumber = "310000000000003",
                IssueDateUtc = new DateTime(2026, 9, 16, 1, 0, 0, DateTimeKind.Utc), Totals = totals,
                Lines = new[] { final.ToCreditNoteLine() },
                ExactLines = new[]
                {
                    new EInvoiceLineSnapshot
                    {
                        // The snapshot carries the stored amounts, with taxable taken as net minus
                        // tax, 0.05 here.
                        MedicineName = final.MedicineName, Quantity = final.Quantity, UnitPrice = final.UnitPrice,
                        GrossAmount = final.GrossTotal, DiscountAmount = final.DiscountTotal,
                        TaxableAmount = final.NetTotal - final.TaxTotal, TaxRatePercent = final.TaxRate,
                        TaxAmount = final.TaxTotal, LineTotal = final.NetTotal,
                        PriceTaxMode = final.PriceTaxMode
                    }
                }
            }, 2L, "previous", 3L, "previous");
            // Recomputing 15% of 0.05 would give 0.01 tax and a 0.06 total. The XML must instead
            // show the stored 0.00 and 0.05.
            Require(artifact.Xml.Contains("<TaxAmount>0.00</TaxAmount>") && artifact.Xml.Contains("<LineTotal>0.05</LineTotal>"),
                "مولد الأثر الإلكتروني أعاد تقريب باقي المرتجع بدلاً من حفظ اللقطة المعتمدة.");
        }

        /// <summary>
        /// Turns a calculated line into posted history for the next call. BaseQuantity stays at its
        /// default because these returns are in whole units.
        /// </summary>
        private static CommercialReturnPostedLine Posted(CommercialReturnCalculatedLine line)
        {
            return new CommercialReturnPostedLine
            {
                Quantity = line.Quantity, GrossTotal = line.GrossTotal, DiscountTotal = line.DiscountTotal,
                TaxTotal = line.TaxTotal, NetTotal = line.NetTotal, CostTotal = line.CostTotal
            };
        }

        /// <summary>
        /// Checks the whole-unit limits of CalculateLine: quantities above the sale and fractional
        /// quantities must throw.
        /// </summary>
        private static void CommercialReturnRejectsOverReturnAndFractionalQuantity()
        {
            CommercialReturnSourceLine line = new CommercialReturnSourceLine
            {
                OriginalLineId = Guid.NewGuid(), MedicineName = "A", Quantity = 2m, UnitPrice = 115m,
                DiscountTotal = 0m, TaxRate = 15m, TaxTotal = 30m, NetTotal = 230m,
                UnitCost = 50m, CostTotal = 100m, PriceTaxMode = CommercialPriceTaxMode.Inclusive
            };
            bool rejected = false;
            try
            {
                // Three against the two sold.
                CommercialReturnCalculator.CalculateLine(line, Array.Empty<CommercialReturnPostedLine>(), 3m);
            }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "قبل الحاسب مرتجعاً يتجاوز كمية البيع التجاري.");

            rejected = false;
            try
            {
                // Half a unit; CalculateLine only takes whole units, unlike CalculateBaseLine in
                // the first check.
                CommercialReturnCalculator.CalculateLine(line, Array.Empty<CommercialReturnPostedLine>(), 0.5m);
            }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "قبل الحاسب مرتجعاً كسرياً رغم أن مسار البيع التجاري يبيع عبوات كاملة فقط.");
        }

        /// <summary>
        /// The optional last argument supplies the cost of the lot actually returned. The results
        /// must use 40 and then 50 rather than the line's unit cost of 45, while still totalling
        /// the 90 sold.
        /// </summary>
        private static void CommercialReturnUsesActualSoldLotCost()
        {
            CommercialReturnSourceLine line = new CommercialReturnSourceLine
            {
                OriginalLineId = Guid.NewGuid(), MedicineName = "A", Quantity = 2m, UnitPrice = 100m,
                DiscountTotal = 0m, TaxRate = 15m, TaxTotal = 30m, NetTotal = 230m,
                UnitCost = 45m, CostTotal = 90m, PriceTaxMode = CommercialPriceTaxMode.Exclusive
            };

            CommercialReturnCalculatedLine first = CommercialReturnCalculator.CalculateLine(
                line, Array.Empty<CommercialReturnPostedLine>(), 1m, 40m);
            CommercialReturnCalculatedLine second = CommercialReturnCalculator.CalculateLine(
                line, new[]
                {
                    new CommercialReturnPostedLine
                    {
                        Quantity = 1m, GrossTotal = first.GrossTotal, DiscountTotal = first.DiscountTotal,
                        TaxTotal = first.TaxTotal, NetTotal = first.NetTotal, CostTotal = first.CostTotal
                    }
                }, 1m, 50m);

            Require(first.CostTotal == 40m && second.CostTotal == 50m,
                "يجب أن تسترد تكلفة المرتجع من الدفعات المصروفة فعلاً لا من متوسط تكلفة الصنف.");
        }

        /// <summary>
        /// Checks that a credit note carries the original invoice id, and that one without it is
        /// refused.
        /// </summary>
        private static void CreditNoteRequiresOriginalInvoiceAndPreservesItsLink()
        {
            var originalInvoiceId = Guid.NewGuid();
            InvoiceTotals totals = new InvoiceTotals
            {
                GrossTotal = 100m, DiscountTotal = 0m, TaxableTotal = 100m,
                TaxTotal = 15m, NetTotal = 115m
            };
            LocalZatcaSandboxProvider provider = new LocalZatcaSandboxProvider();
            EInvoiceArtifact credit = provider.Create(new EInvoiceRequest
            {
                InvoiceId = Guid.NewGuid(), InvoiceNumber = 2L, Kind = EInvoiceDocumentKind.CreditNote,
                OriginalInvoiceId = originalInvoiceId, AdjustmentReason = "مرتجع اختبار",
                SellerName = "صيدلية اختبار", SellerVatNumber = "310000000000003",
                IssueDateUtc = new DateTime(2026, 9, 16, 1, 0, 0, DateTimeKind.Utc), Totals = totals,
                Lines = new[] { new CommercialInvoiceLine { MedicineName = "A", Quantity = 1m, UnitPrice = 100m, TaxRatePercent = 15m } }
            }, 1L, "previous", 2L, "previous");
            // The id is searched for in its hyphenated D format.
            Require(credit.Xml.Contains(originalInvoiceId.ToString("D")) && credit.Xml.Contains("CreditNote"),
                "لم يحفظ الأثر الإلكتروني رابط الإشعار الدائن بالفاتورة الأصلية.");

            bool rejectedWithoutOriginal = false;
            try
            {
                LocalZatcaSandboxProvider invalidProvider = new LocalZatcaSandboxProvider();
                // This request has no original invoice, no reason and no issue date, so the
                // provider must throw. Its chain arguments reuse the first note's hash.
                invalidProvider.Create(new EInvoiceRequest
                {
                    InvoiceId = Guid.NewGuid(), InvoiceNumber = 3L, Kind = EInvoiceDocumentKind.CreditNote,
                    SellerName = "صيدلية اختبار", SellerVatNumber = "310000000000003",
                    Totals = totals,
                    Lines = new[] { new CommercialInvoiceLine { MedicineName = "A", Quantity = 1m, UnitPrice = 100m, TaxRatePercent = 15m } }
                }, 2L, credit.DocumentHash, 3L, credit.DocumentHash);
            }
            catch (InvalidOperationException) { rejectedWithoutOriginal = true; }
            Require(rejectedWithoutOriginal, "قبل مزود الأثر الإلكتروني إشعاراً دائناً بلا فاتورة أصلية وسبب.");
        }

        /// <summary>
        /// No method and Cash settle through account 1000, Payable through 2000. Any other text
        /// must throw rather than fall back to a default.
        /// </summary>
        private static void PurchaseSettlementFollowsExplicitPaymentMethod()
        {
            Require(AccountingService.GetPurchaseSettlementAccount(null) == "1000" &&
                    AccountingService.GetPurchaseSettlementAccount("Cash") == "1000" &&
                    AccountingService.GetPurchaseSettlementAccount("Payable") == "2000",
                "طريقة سداد الشراء لا تختار حساب النقد أو ذمم الموردين الصحيح.");
            bool rejected = false;
            try { AccountingService.GetPurchaseSettlementAccount("Unknown"); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "قبل قيد الشراء طريقة سداد غير معروفة.");
        }

        /// <summary>
        /// Refund codes map to settlement accounts: Cash and OriginalMethod to 1000, Card to 1010,
        /// Credit to 1100. Unknown codes throw.
        /// </summary>
        private static void CommercialReturnPostsToTheSelectedSettlementAccount()
        {
            Require(AccountingService.GetCommercialSalesReturnSettlementAccount("Cash") == "1000" &&
                AccountingService.GetCommercialSalesReturnSettlementAccount("OriginalMethod") == "1000" &&
                AccountingService.GetCommercialSalesReturnSettlementAccount("Card") == "1010" &&
                AccountingService.GetCommercialSalesReturnSettlementAccount("Credit") == "1100",
                "قيد المرتجع لا يختار حساب تسوية طريقة الاسترداد الصحيحة.");
            bool rejected = false;
            try { AccountingService.GetCommercialSalesReturnSettlementAccount("Unknown"); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "قبل القيد طريقة استرداد غير مدعومة.");
        }

        /// <summary>
        /// A fully discounted line refunds nothing, so the journal moves only cost: 1200 is debited
        /// and 5000 credited for 60.
        /// </summary>
        private static void CommercialReturnFreeItemRestoresCostWithoutRefund()
        {
            InvoiceTotals freeLine = new InvoiceTotals { GrossTotal = 100m, DiscountTotal = 100m, TaxableTotal = 0m, TaxTotal = 0m, NetTotal = 0m };
            var lines = AccountingService.BuildCommercialSalesReturnJournalLines(freeLine, 60m, "Cash", "اختبار");
            Require(lines.Count == 2 && lines[0].AccountCode == "1200" && lines[0].Debit == 60m && lines[0].Credit == 0m &&
                    lines[1].AccountCode == "5000" && lines[1].Credit == 60m && lines[1].Debit == 0m,
                "يجب أن يعكس المرتجع المجاني تكلفة المخزون دون حركة نقدية.");
            // With neither a refund nor a cost, no journal lines are produced at all.
            Require(AccountingService.BuildCommercialSalesReturnJournalLines(freeLine, 0m, "Cash", "اختبار").Count == 0,
                "المرتجع بلا استرداد ولا تكلفة لا يحتاج إلى قيد صفري.");
            bool rejected = false;
            // A negative cost must throw.
            try { AccountingService.BuildCommercialSalesReturnJournalLines(freeLine, -1m, "Cash", "اختبار"); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "قبل قيد المرتجع تكلفة مخزون سالبة.");
        }

        /// <summary>
        /// A normal return of 100 plus 15 tax refunded by card, with a cost of 60. The journal has
        /// five lines: card account 1010 is credited 115, tax account 2100 is debited 15, and
        /// debits and credits both total 175, the 115 refund plus the 60 cost.
        /// </summary>
        private static void CommercialReturnJournalBalancesRefundAndCost()
        {
            var lines = AccountingService.BuildCommercialSalesReturnJournalLines(new InvoiceTotals
            {
                GrossTotal = 100m, DiscountTotal = 0m, TaxableTotal = 100m, TaxTotal = 15m, NetTotal = 115m
            }, 60m, "Card", "اختبار");
            decimal debit = 0m, credit = 0m;
            // Sums every line, so the balance check covers all accounts, not only the two named.
            foreach (var line in lines) { debit += line.Debit; credit += line.Credit; }
            Require(lines.Count == 5 && debit == 175m && credit == 175m && lines.Exists(line => line.AccountCode == "1010" && line.Credit == 115m) &&
                    lines.Exists(line => line.AccountCode == "2100" && line.Debit == 15m),
                "قيد المرتجع العادي يجب أن يوازن الاسترداد والضريبة والتكلفة.");
        }

        /// <summary>
        /// Checks that only the session user can issue a return, and only with a role that allows
        /// it.
        /// </summary>
        private static void CommercialSalesReturnAuthorizationBindsTheSessionUser()
        {
            CommercialSalesReturnRequest request = new CommercialSalesReturnRequest { IssuedBy = "مدير اختبار" };
            SessionContext.Start("مدير اختبار", "Manager", null);
            // A manager issuing under its own name passes.
            CommercialSalesReturnService.EnsureRequestCanBeIssued(request);
            bool spoofRejected = false;
            // A name other than the session user's must throw InvalidOperationException.
            request.IssuedBy = "مستخدم آخر";
            try { CommercialSalesReturnService.EnsureRequestCanBeIssued(request); }
            catch (InvalidOperationException) { spoofRejected = true; }
            Require(spoofRejected, "قبل مسار الاعتماد انتحال منفذ المرتجع خلاف مستخدم الجلسة.");
            // A cashier issuing under its own name must throw UnauthorizedAccessException. The two
            // exception types keep the name check and the role check apart.
            SessionContext.Start("كاشير اختبار", "Cashier", null);
            request.IssuedBy = "كاشير اختبار";
            bool cashierRejected = false;
            try { CommercialSalesReturnService.EnsureRequestCanBeIssued(request); }
            catch (UnauthorizedAccessException) { cashierRejected = true; }
            Require(cashierRejected, "قبل مسار الاعتماد مستخدم بيع بلا صلاحية مرتجع مستقلة.");
            // Clears the session so later checks start without one.
            SessionContext.Clear();
        }

        /// <summary>
        /// Restocked and quarantined goods restore inventory value; damaged goods do not.
        /// </summary>
        private static void CommercialReturnDamagedDispositionDoesNotRestoreInventoryValue()
        {
            Require(CommercialReturnDispositionPolicy.RestoresInventoryValue(CommercialReturnDisposition.Restock) &&
                    CommercialReturnDispositionPolicy.RestoresInventoryValue(CommercialReturnDisposition.Quarantine) &&
                    !CommercialReturnDispositionPolicy.RestoresInventoryValue(CommercialReturnDisposition.Damaged),
                "لا يجوز إعادة تكلفة الصنف التالف إلى أصل المخزون القابل للبيع أو المحجور.");
        }

        /// <summary>
        /// Cash needs no customer, while Credit needs a customer id that is not blank or
        /// whitespace.
        /// </summary>
        private static void CommercialReturnCreditRequiresIdentifiedCustomer()
        {
            CommercialReturnCreditPolicy.EnsureCustomerIsIdentified("Cash", string.Empty);
            CommercialReturnCreditPolicy.EnsureCustomerIsIdentified("Credit", "C-17");
            bool rejected = false;
            try { CommercialReturnCreditPolicy.EnsureCustomerIsIdentified("Credit", " "); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "قبل المرتجع كرصيد عميل بلا عميل محدد.");
        }

        private static void CommercialReturnRequestValidationRejectsOversizedAuditFields()
        {
            // The request is otherwise valid, so each rejection below comes from one oversized
            // field.
            CommercialSalesReturnRequest request = new CommercialSalesReturnRequest
            {
                OriginalInvoiceId = Guid.NewGuid(), RequestId = "request", ReturnReason = "سبب",
                IssuedBy = new string('م', 201),
                Lines = new[]
                {
                    new CommercialSalesReturnRequestLine
                    {
                        OriginalLineId = Guid.NewGuid(), Quantity = 1m,
                        Lots = new[]
                        {
                            new CommercialReturnLotRequest
                            {
                                OriginalSaleAllocationId = Guid.NewGuid(), Quantity = 1m,
                                Disposition = CommercialReturnDisposition.Restock
                            }
                        }
                    }
                }
            };
            bool rejected = false;
            // An IssuedBy of 201 characters must throw.
            try { CommercialSalesReturnRepository.ValidateRequest(request); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "قبل طلب مرتجع باسم منفذ يتجاوز حد التدقيق.");

            request.IssuedBy = "مستخدم";
            // With a valid issuer restored, notes of 1001 characters must throw.
            request.Notes = new string('ن', 1001);
            rejected = false;
            try { CommercialSalesReturnRepository.ValidateRequest(request); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "قبل طلب مرتجع بملاحظات تتجاوز حد التدقيق.");
        }

        /// <summary>
        /// With full commercial mode on, aggregate stock changes without lot movements must throw;
        /// with it off, they are allowed.
        /// </summary>
        private static void FullCommercialBlocksLegacyAggregateInventoryOperations()
        {
            CommercialInventoryOperationPolicy.EnsureLegacyAggregateOperationAllowed(false);
            bool rejected = false;
            try { CommercialInventoryOperationPolicy.EnsureLegacyAggregateOperationAllowed(true); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "سمح وضع البيع التجاري بعملية تغير الرصيد المجمع دون حركة دفعة موثقة.");
        }

        /// <summary>
        /// Checks that the print snapshot copies the totals it is given instead of keeping the
        /// caller's object.
        /// </summary>
        private static void PrintSnapshotDefensivelyCopiesTotals()
        {
            InvoiceTotals source = new InvoiceTotals
            {
                PriceTaxMode = CommercialPriceTaxMode.Inclusive, GrossTotal = 115m, DiscountTotal = 0m,
                TaxableTotal = 100m, TaxTotal = 15m, NetTotal = 115m
            };
            // The snapshot takes its price tax mode from the totals object.
            CommercialInvoicePrintSnapshot snapshot = new CommercialInvoicePrintSnapshot(Guid.NewGuid(), 1L,
                new DateTime(2026, 8, 2, 8, 0, 0, DateTimeKind.Utc), "SAR", 1m, "C-1", "عميل", "777",
                "عنوان", "cashier", "", source, new[]
                {
                    new CommercialInvoicePrintLine("A", 1m, 115m, 0m, 0m, 15m, 15m, 115m, null)
                });
            // Changing the source after construction must not reach the snapshot, whose net stays
            // 115.
            source.NetTotal = 999m;
            Require(snapshot.PriceTaxMode == CommercialPriceTaxMode.Inclusive && snapshot.Totals.NetTotal == 115m && snapshot.Lines.Count == 1 && snapshot.Lines[0].LineTotal == 115m,
                "لقطة الطباعة التجارية شاركت مرجعاً قابلاً للتعديل مع بيانات الإدخال.");
        }

        /// <summary>
        /// Included tax on 3.03 at 20% is 3.03 × 20 / 120 = 0.505. Rounding half away from zero
        /// gives 0.51, where banker's rounding would give 0.50, and the result must match the
        /// shared rounding helper.
        /// </summary>
        private static void LegacyIncludedTaxUsesSharedRounding()
        {
            Require(AccountingService.CalculateIncludedTax(3.03m, 20m) == InvoiceTotalsCalculator.Round(0.505m),
                "Legacy included tax differs from the shared rounding policy.");
            Require(AccountingService.CalculateIncludedTax(3.03m, 20m) == 0.51m,
                "Legacy included tax must round half away from zero (3.03 at 20% -> 0.51).");
            // 9.50 × 15 / 115 = 1.2391, rounded to 1.24.
            Require(AccountingService.CalculateIncludedTax(9.50m, 15m) == 1.24m,
                "Legacy included tax baseline changed unexpectedly.");
        }

        /// <summary>
        /// Throws InvalidOperationException with the given message when the condition is false.
        /// Callers place it outside their own catch blocks for that type, so a failed check is
        /// never mistaken for an expected rejection.
        /// </summary>
        private static void Require(bool condition, string error)
        {
            if (!condition) throw new InvalidOperationException(error);
        }
    }
}
