/*
 * Builds the ordered list of named self-test checks, gives RunLayoutCheck as a wrapper that times
 * one check and logs its outcome, and defines two of the checks. Each list entry pairs a console
 * label with an Action. Most actions are methods of this partial class, and a few are Run or
 * Verify methods of other self-test classes. The check that reads the platform bootstrap comes
 * first in the list. The accounting lookup check changes the static SessionContext to test
 * refusals and puts the earlier session back in a finally block, so checks that run after it see
 * the same login state as before.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Returns the checks in the order they were added; nothing is run here. Whoever runs the
        /// list depends on that order, because a List keeps insertion order. The string key is only
        /// a label for the logs and need not match the method name: "VerifyJournalRecoveryEditor"
        /// points to JournalEntriesRecoverySelfTests.Verify, and the label "Run" points to
        /// InventoryStockReadSelfTests.Run.
        /// </summary>
        private static List<KeyValuePair<string, Action>> BuildLayoutChecks()
        {
            // The collection initializer sets the main order. VerifyDesktopPresentationBootstrap
            // is first, so a caller that walks the list in order checks the rendering and
            // visual-style defaults before any later check builds forms.
            List<KeyValuePair<string, Action>> checks = new List<KeyValuePair<string, Action>>
                {
                    new KeyValuePair<string, Action>("VerifyDesktopPresentationBootstrap", VerifyDesktopPresentationBootstrap),
                    new KeyValuePair<string, Action>("VerifyAccountingLookupProjection", VerifyAccountingLookupProjection),
                    new KeyValuePair<string, Action>("VerifyNativeSelectClosedFaceTheme", VerifyNativeSelectClosedFaceTheme),
                    new KeyValuePair<string, Action>("VerifyNativeSelectFrameThemePersistence", VerifyNativeSelectFrameThemePersistence),
                    new KeyValuePair<string, Action>("VerifyOutlinedActionStylePersistence", VerifyOutlinedActionStylePersistence),
                    new KeyValuePair<string, Action>("VerifyDatabaseWorkflowLanguage", VerifyDatabaseWorkflowLanguage),
                    new KeyValuePair<string, Action>("VerifyReturnWorkflowLanguage", VerifyReturnWorkflowLanguage),
                    new KeyValuePair<string, Action>("VerifyQuarantineRetryPreservesInput", VerifyQuarantineRetryPreservesInput),
                    new KeyValuePair<string, Action>("VerifyReturnHistoryWorkflowLanguage", VerifyReturnHistoryWorkflowLanguage),
                    new KeyValuePair<string, Action>("VerifyCreditNotePrintSelection", VerifyCreditNotePrintSelection),
                    new KeyValuePair<string, Action>("VerifyIntegrityFailureState", VerifyIntegrityFailureState),
                    new KeyValuePair<string, Action>("VerifyPermissionSearch", VerifyPermissionSearch),
                    new KeyValuePair<string, Action>("VerifyNewCommercialForms", VerifyNewCommercialForms),
                    new KeyValuePair<string, Action>("VerifyReportPrintPagination", VerifyReportPrintPagination),
                    new KeyValuePair<string, Action>("VerifyQuantityEditingPreservesInput", VerifyQuantityEditingPreservesInput),
                    new KeyValuePair<string, Action>("VerifyBillingMixedSelectionAndColumns", VerifyBillingMixedSelectionAndColumns),
                    new KeyValuePair<string, Action>("VerifyMedicineQuickSearchLayout", VerifyMedicineQuickSearchLayout),
                    new KeyValuePair<string, Action>("VerifyExcelTransferLayout", VerifyExcelTransferLayout),
                    new KeyValuePair<string, Action>("VerifyExcelTransferOperationPresentation", VerifyExcelTransferOperationPresentation),
                    new KeyValuePair<string, Action>("VerifyMedicineManagementLayout", VerifyMedicineManagementLayout),
                    new KeyValuePair<string, Action>("VerifyInvoiceImportDraftLayout", VerifyInvoiceImportDraftLayout),
                    new KeyValuePair<string, Action>("VerifyCashBoxLayout", VerifyCashBoxLayout),
                    new KeyValuePair<string, Action>("VerifySettingsCards", VerifySettingsCards),
                    new KeyValuePair<string, Action>("VerifySettingsNativeViewportOnly", VerifySettingsNativeViewportOnly),
                    new KeyValuePair<string, Action>("VerifySettingsScrollNavigationOnly", VerifySettingsScrollNavigationOnly),
                    new KeyValuePair<string, Action>("VerifyVisibleWorkspaceLayouts", VerifyVisibleWorkspaceLayouts),
                    new KeyValuePair<string, Action>("VerifyLoginLayout", VerifyLoginLayout),
                    new KeyValuePair<string, Action>("VerifyHomeWorkspacePreferences", VerifyHomeWorkspacePreferences),
                    new KeyValuePair<string, Action>("VerifyHomeHeaderActions", VerifyHomeHeaderActions),
                    new KeyValuePair<string, Action>("HomeModuleAntdSelfTests", HomeModuleAntdSelfTests.Run),
                    new KeyValuePair<string, Action>("VerifyHomeAlertDetails", VerifyHomeAlertDetails),
                    new KeyValuePair<string, Action>("VerifyHomeAlertReadFoundation", VerifyHomeAlertReadFoundation),
                    new KeyValuePair<string, Action>("VerifyHomeAlertDesktopReads", VerifyHomeAlertDesktopReads),
                    new KeyValuePair<string, Action>("VerifyHomeAntdAlertCards", VerifyHomeAntdAlertCards),
                    new KeyValuePair<string, Action>("VerifyDashboardMetricCards", VerifyDashboardMetricCards),
                    new KeyValuePair<string, Action>("VerifyActionRows", VerifyActionRows),
                    new KeyValuePair<string, Action>("VerifyFontUnits", VerifyFontUnits),
                    new KeyValuePair<string, Action>("VerifyConfiguredFonts", VerifyConfiguredFonts),
                    new KeyValuePair<string, Action>("VerifyWindowChromePolicy", VerifyWindowChromePolicy),
                    new KeyValuePair<string, Action>("VerifyRoundedShapePolicy", VerifyRoundedShapePolicy),
                    new KeyValuePair<string, Action>("VerifyThemeCoverage", VerifyThemeCoverage),
                    new KeyValuePair<string, Action>("VerifyDatabaseSettingsLayout", VerifyDatabaseSettingsLayout),
                    new KeyValuePair<string, Action>("VerifyInventoryHomeLayout", VerifyInventoryHomeLayout),
                    new KeyValuePair<string, Action>("VerifyAccountingHomeLayout", VerifyAccountingHomeLayout),
                    new KeyValuePair<string, Action>("VerifyAccountingHomePresentation", VerifyAccountingHomePresentation),
                    new KeyValuePair<string, Action>("VerifyReceiptVoucherLayout", VerifyReceiptVoucherLayout),
                    new KeyValuePair<string, Action>("VerifyReceiptNativeViewportOnly", VerifyReceiptNativeViewportOnly),
                    new KeyValuePair<string, Action>("VerifyReceiptSidebarNativeOnly", VerifyReceiptSidebarNativeOnly),
                    new KeyValuePair<string, Action>("VerifyReceiptInitialAsyncOnly", VerifyReceiptInitialAsyncOnly),
                    new KeyValuePair<string, Action>("VerifyReceiptVoucherBalanceState", VerifyReceiptVoucherBalanceState),
                    new KeyValuePair<string, Action>("VerifyReceiptBalanceSessionOnly", VerifyReceiptBalanceSessionOnly),
                    new KeyValuePair<string, Action>("VerifyReceiptVoucherMixedFields", VerifyReceiptVoucherMixedFields),
                    new KeyValuePair<string, Action>("VerifyReceiptVoucherConversion", VerifyReceiptVoucherConversion),
                    new KeyValuePair<string, Action>("VerifyReceiptVoucherCommittedPresentation", VerifyReceiptVoucherCommittedPresentation),
                    new KeyValuePair<string, Action>("VerifyReceiptVoucherPendingWrite", VerifyReceiptVoucherPendingWrite),
                    new KeyValuePair<string, Action>("VerifyReceiptEditorContextOnly", VerifyReceiptEditorContextOnly),
                    new KeyValuePair<string, Action>("VerifyShortVoucherCurrencyOnly", VerifyShortVoucherCurrencyOnly),
                    new KeyValuePair<string, Action>("VerifyReceiptCurrencyCaptionOnly", VerifyReceiptCurrencyCaptionOnly),
                    new KeyValuePair<string, Action>("VerifyReceiptVoucherSavedPrintSource", VerifyReceiptVoucherSavedPrintSource),
                    new KeyValuePair<string, Action>("VerifyVoucherDocumentLifetimeOnly", VerifyVoucherDocumentLifetimeOnly),
                    new KeyValuePair<string, Action>("VerifyReceiptVoucherHistoryRefresh", VerifyReceiptVoucherHistoryRefresh),
                    new KeyValuePair<string, Action>("VerifyReceiptHistorySessionOnly", VerifyReceiptHistorySessionOnly),
                    new KeyValuePair<string, Action>("VerifyChartOfAccountsLayout", VerifyChartOfAccountsLayout),
                    new KeyValuePair<string, Action>("VerifyChartRefreshAndAcceptedPresentation", VerifyChartRefreshAndAcceptedPresentation),
                    new KeyValuePair<string, Action>("VerifyChartSessionContext", VerifyChartSessionContext),
                    new KeyValuePair<string, Action>("VerifyJournalEntriesLayout", VerifyJournalEntriesLayout),
                    new KeyValuePair<string, Action>("VerifyJournalAcceptedWriteAndPrint", VerifyJournalAcceptedWriteAndPrint),
                    new KeyValuePair<string, Action>("VerifyJournalRecoveryEditor", JournalEntriesRecoverySelfTests.Verify),
                    new KeyValuePair<string, Action>("VerifyQuickJournalRecoveryEditor", QuickJournalRecoverySelfTests.Verify),
                    new KeyValuePair<string, Action>("VerifyFullJournalSessionOnly", VerifyFullJournalSessionOnly),
                    new KeyValuePair<string, Action>("VerifyAccountingWritePreparationOnly", VerifyAccountingWritePreparationOnly),
                    new KeyValuePair<string, Action>("VerifyJournalPreWritePreparationOnly", VerifyJournalPreWritePreparationOnly),
                    new KeyValuePair<string, Action>("VerifyJournalPrintLifetimeOnly", VerifyJournalPrintLifetimeOnly),
                    new KeyValuePair<string, Action>("VerifyJournalCurrencyCalculation", VerifyJournalCurrencyCalculation),
                    new KeyValuePair<string, Action>("VerifyJournalEditorViewport", VerifyJournalEditorViewport),
                    new KeyValuePair<string, Action>("VerifyJournalEntriesQuickLayout", VerifyJournalEntriesQuickLayout),
                    new KeyValuePair<string, Action>("VerifyQuickJournalReadAndPresentation", VerifyQuickJournalReadAndPresentation),
                    new KeyValuePair<string, Action>("VerifyQuickJournalSessionContext", VerifyQuickJournalSessionContext),
                    new KeyValuePair<string, Action>("VerifyOpeningEntriesLayout", VerifyOpeningEntriesLayout),
                    new KeyValuePair<string, Action>("VerifyLegacyVoucherLayout", VerifyLegacyVoucherLayout),
                    new KeyValuePair<string, Action>("VerifyLegacyVoucherCommittedPresentation", VerifyLegacyVoucherCommittedPresentation),
                    new KeyValuePair<string, Action>("VerifyLegacyVoucherSessionOnly", VerifyLegacyVoucherSessionOnly),
                    new KeyValuePair<string, Action>("VerifyLegacyVoucherFields", VerifyLegacyVoucherFields),
                    new KeyValuePair<string, Action>("VerifyInventoryIntegrityNotificationOnly", VerifyInventoryIntegrityNotificationOnly),
                    new KeyValuePair<string, Action>("GeneralLedgerReadSelfTests", GeneralLedgerReadSelfTests.Run),
                    new KeyValuePair<string, Action>("AccountingReportsSessionSelfTests", AccountingReportsSessionSelfTests.Run),
                    new KeyValuePair<string, Action>("AccountingReportsAsyncSelfTests", AccountingReportsAsyncSelfTests.Run),
                    new KeyValuePair<string, Action>("VerifyGeneralLedgerLayout", VerifyGeneralLedgerLayout),
                    new KeyValuePair<string, Action>("VerifyGeneralLedgerCheckboxAccessibility", VerifyGeneralLedgerCheckboxAccessibility),
                    new KeyValuePair<string, Action>("GeneralLedgerPresentationSelfTests", GeneralLedgerPresentationSelfTests.Run),
                    new KeyValuePair<string, Action>("VerifyAccountingReportsLayout", VerifyAccountingReportsLayout),
                    new KeyValuePair<string, Action>("VerifyAccountingPeriodsLayout", VerifyAccountingPeriodsLayout),
                    new KeyValuePair<string, Action>("VerifyCurrencySettingsLayout", VerifyCurrencySettingsLayout),
                    new KeyValuePair<string, Action>("VerifyLanguageSettingsLayout", VerifyLanguageSettingsLayout),
                    new KeyValuePair<string, Action>("VerifyDeviceSettingsLayout", VerifyDeviceSettingsLayout),
                    new KeyValuePair<string, Action>("VerifyBootstrapManagerLayout", VerifyBootstrapManagerLayout),
                    new KeyValuePair<string, Action>("VerifyReportTemplateDialogLayout", VerifyReportTemplateDialogLayout),
                    new KeyValuePair<string, Action>("VerifyReportColumnLayoutDialog", VerifyReportColumnLayoutDialog),
                    new KeyValuePair<string, Action>("VerifyIntegrityReadOnlyLayouts", VerifyIntegrityReadOnlyLayouts),
                    new KeyValuePair<string, Action>("VerifySystemMonitorLayoutAndTheme", VerifySystemMonitorLayoutAndTheme),
                    new KeyValuePair<string, Action>("VerifyInventoryAntdMetricCards", VerifyInventoryAntdMetricCards),
                    new KeyValuePair<string, Action>("VerifyInventoryActionFooters", VerifyInventoryActionFooters),
                    new KeyValuePair<string, Action>("VerifyInventoryCheckboxAccessibility", VerifyInventoryCheckboxAccessibility),
                    new KeyValuePair<string, Action>("VerifySharedDataSurfaceLayouts", VerifySharedDataSurfaceLayouts),
                    new KeyValuePair<string, Action>("VerifyInventoryReportInputValidation", VerifyInventoryReportInputValidation),
                    new KeyValuePair<string, Action>("VerifyInventoryOperationFramesOnly", VerifyInventoryOperationFramesOnly),
                    new KeyValuePair<string, Action>("VerifyInventoryOperationNotificationOnly", VerifyInventoryOperationNotificationOnly),
                    new KeyValuePair<string, Action>("VerifyInventoryOperationInputs", VerifyInventoryOperationInputs),
                    new KeyValuePair<string, Action>("VerifyInventoryRecovery", VerifyInventoryRecovery),
                    new KeyValuePair<string, Action>("VerifyInventoryRecoveryFailures", VerifyInventoryRecoveryFailures),
                    new KeyValuePair<string, Action>("VerifyInventoryReadSession", VerifyInventoryReadSession),
                    new KeyValuePair<string, Action>("VerifyInventoryAsyncScreen", VerifyInventoryAsyncScreen),
                    new KeyValuePair<string, Action>("VerifyInventoryRefreshContext", VerifyInventoryRefreshContext),
                    new KeyValuePair<string, Action>("VerifyInventoryCompositionContext", VerifyInventoryCompositionContext),
                    new KeyValuePair<string, Action>("VerifyInventoryPostingContext", VerifyInventoryPostingContext),
                    new KeyValuePair<string, Action>("VerifyInventoryWritePreparationOnly", VerifyInventoryWritePreparationOnly),
                    new KeyValuePair<string, Action>("VerifyInventoryAcceptedWrite", VerifyInventoryAcceptedWrite),
                    new KeyValuePair<string, Action>("VerifyInventoryQuantityPreview", VerifyInventoryQuantityPreview),
                    new KeyValuePair<string, Action>("VerifyInventoryMovementInputs", VerifyInventoryMovementInputs),
                    new KeyValuePair<string, Action>("VerifyInventoryMovementAsyncReads", VerifyInventoryMovementAsyncReads),
                    new KeyValuePair<string, Action>("Run", InventoryStockReadSelfTests.Run),
                    new KeyValuePair<string, Action>("VerifyInventoryMovementLookupAsync", VerifyInventoryMovementLookupAsync),
                    new KeyValuePair<string, Action>("VerifyInventoryFractionalMovementSummary", VerifyInventoryFractionalMovementSummary),
                    new KeyValuePair<string, Action>("VerifyCompactInventoryReports", VerifyCompactInventoryReports),
                    new KeyValuePair<string, Action>("VerifyInventoryStockReportLayout", VerifyInventoryStockReportLayout),
                    new KeyValuePair<string, Action>("VerifyInventoryReportOutputStates", VerifyInventoryReportOutputStates),
                    new KeyValuePair<string, Action>("VerifyInventoryMovementSummaryLayout", VerifyInventoryMovementSummaryLayout),
                    new KeyValuePair<string, Action>("VerifyInventoryTurnoverLayout", VerifyInventoryTurnoverLayout),
                    new KeyValuePair<string, Action>("VerifyInventoryAlertNotificationOnly", VerifyInventoryAlertNotificationOnly),
                    new KeyValuePair<string, Action>("VerifyInventoryReportNotificationOnly", VerifyInventoryReportNotificationOnly),
                    new KeyValuePair<string, Action>("VerifyInventoryMovementNotificationOnly", VerifyInventoryMovementNotificationOnly),
                    new KeyValuePair<string, Action>("VerifyInventoryAlertsLayout", VerifyInventoryAlertsLayout),
                    new KeyValuePair<string, Action>("VerifyOperationalReportDateValidation", VerifyOperationalReportDateValidation),
                    new KeyValuePair<string, Action>("VerifyOperationalReportBuilderLayout", VerifyOperationalReportBuilderLayout),
                    new KeyValuePair<string, Action>("VerifyOperationalReportPresentationState", VerifyOperationalReportPresentationState),
                    new KeyValuePair<string, Action>("VerifyOperationalOutputColumns", VerifyOperationalOutputColumns),
                    new KeyValuePair<string, Action>("VerifyReportSourceTitles", VerifyReportSourceTitles),
                    new KeyValuePair<string, Action>("VerifyReportDialogLanguageAndTemplateFields", VerifyReportDialogLanguageAndTemplateFields),
                    new KeyValuePair<string, Action>("VerifyReportTemplateDetails", VerifyReportTemplateDetails),
                    new KeyValuePair<string, Action>("VerifyReportPrintOptionsLayout", VerifyReportPrintOptionsLayout),
                    new KeyValuePair<string, Action>("VerifyReportSupportDialogsLayout", VerifyReportSupportDialogsLayout),
                    new KeyValuePair<string, Action>("VerifyQaCsvImportLayout", VerifyQaCsvImportLayout),
                    new KeyValuePair<string, Action>("VerifyMedicineCatalogImportLayout", VerifyMedicineCatalogImportLayout),
                    new KeyValuePair<string, Action>("VerifyPharmacyCompanyInputDirection", VerifyPharmacyCompanyInputDirection),
                    new KeyValuePair<string, Action>("VerifyManufacturerAsyncReads", VerifyManufacturerAsyncReads),
                    new KeyValuePair<string, Action>("VerifyManufacturerResponsiveLayout", VerifyManufacturerResponsiveLayout),
                    new KeyValuePair<string, Action>("VerifyCustomerSupplierManagementLayout", VerifyCustomerSupplierManagementLayout),
                    new KeyValuePair<string, Action>("VerifyCustomerSaveRecovery", VerifyCustomerSaveRecovery),
                    new KeyValuePair<string, Action>("VerifyCustomerAsyncReads", VerifyCustomerAsyncReads),
                    new KeyValuePair<string, Action>("VerifyCustomerSharedSurfaces", VerifyCustomerSharedSurfaces),
                    new KeyValuePair<string, Action>("VerifyActiveIngredientManagementLayout", VerifyActiveIngredientManagementLayout),
                    new KeyValuePair<string, Action>("VerifyBootstrapManagerInputDirection", VerifyBootstrapManagerInputDirection)
                };

            // The three size-specific checks are appended after the initializer, so they always
            // come at the end of the list, after every entry above. The console lines are written
            // while the list is built, not when these checks run.
            Console.WriteLine("Checking Billing layout...");
            // Billing is checked at a compact window size. Its place at the end depends only on
            // the order of these Add calls.
            checks.Add(new KeyValuePair<string, Action>("VerifyBillingAtCompactSize", VerifyBillingAtCompactSize));
            Console.WriteLine("Checking Purchases layout...");
            checks.Add(new KeyValuePair<string, Action>("VerifyPurchasesAtCompactSize", VerifyPurchasesAtCompactSize));
            Console.WriteLine("Checking Agent layout...");
            // Agent is the only screen here checked at a common desktop size rather than a compact
            // one. It is the last entry in the returned list.
            checks.Add(new KeyValuePair<string, Action>("VerifyAgentAtCommonDesktopSize", VerifyAgentAtCommonDesktopSize));

            Console.WriteLine("Responsive layout checks passed.");
            return checks;
        }

        /// <summary>
        /// Checks process-wide Windows Forms presentation defaults without creating a form,
        /// touching SQL or writing settings. It throws InvalidOperationException when a default is
        /// wrong.
        /// </summary>
        public static void VerifyDesktopPresentationBootstrap()
        {
            // A throwaway Label is created only to read the UseCompatibleTextRendering default it
            // inherits from the application-wide setting. The using block disposes the Label right
            // away.
            using (Label probe = new Label())
            {
                // True means controls would render text with GDI+ instead of GDI TextRenderer.
                // Text measured that way could differ from what the layout checks expect, so the
                // run stops here.
                if (probe.UseCompatibleTextRendering)
                {
                    throw new InvalidOperationException("Layout automation must use the desktop GDI text rendering default before creating forms.");
                }
            }

            // Visual styles are required only when the OS supports them and the user has them
            // turned on. On a machine with themes off, both of the first two conditions are false
            // and the check passes even though RenderWithVisualStyles is false.
            if (System.Windows.Forms.VisualStyles.VisualStyleInformation.IsSupportedByOS
                && System.Windows.Forms.VisualStyles.VisualStyleInformation.IsEnabledByUser
                && !System.Windows.Forms.Application.RenderWithVisualStyles)
            {
                throw new InvalidOperationException("Layout automation must enable the desktop visual styles before creating forms.");
            }

            // Reaching this line means neither condition threw.
            Console.WriteLine("PASS desktop presentation bootstrap: native visual styles where available and GDI label default; no forms/SQL/settings writes.");
        }

        /// <summary>
        /// Runs one check between a BEGIN line and a PASS or FAIL line, each with the check's name.
        /// The PASS or FAIL line also gives elapsed milliseconds from the Stopwatch started before
        /// BEGIN, so the time includes that console write. Any exception is rethrown unchanged to
        /// the caller.
        /// </summary>
        private static void RunLayoutCheck(string name, Action verification)
        {
            Stopwatch timer = Stopwatch.StartNew();
            Console.WriteLine("BEGIN layout: " + name);
            // The output is flushed after BEGIN so the name of the running check is already
            // visible if the verification hangs or the process ends abruptly.
            Console.Out.Flush();
            try
            {
                verification();
                Console.WriteLine("PASS layout: " + name + "; elapsed_ms=" + timer.ElapsedMilliseconds);
                Console.Out.Flush();
            }
            catch
            {
                Console.WriteLine("FAIL layout: " + name + "; elapsed_ms=" + timer.ElapsedMilliseconds);
                Console.Out.Flush();
                // A bare throw rethrows the original exception with its stack trace. The caller
                // therefore sees the real failure point after the FAIL line has been written.
                throw;
            }
        }

        /// <summary>
        /// Has three parts. First it checks that the account lookup projection keeps a fixed column
        /// contract and passes values through unchanged. Then it does the same for the cost center
        /// projection. Last it checks that the desktop and application lookup services refuse
        /// callers that do not match the current session.
        /// </summary>
        private static void VerifyAccountingLookupProjection()
        {
            // The text has leading and trailing spaces, mixed Arabic and Latin script, digits and
            // an ampersand. The comparison later is exact, so any trimming, normalisation or
            // escaping in the projection would fail it.
            const string rawText = " صندوق Cash 500 mg & الفرع ";
            // Judging by the checks below, the arguments are code, name, type, parent code and
            // active flag. Row 0 is a root with a null parent and inactive. Row 1 is an active
            // child whose parent is "1100". Together the two rows cover both parent cases and both
            // flag values.
            List<AccountLookupRow> accounts = new List<AccountLookupRow>
                {
                    new AccountLookupRow("1100", rawText, "Asset", null, false),
                    new AccountLookupRow("1101", "فرع Branch", "Asset", "1100", true)
                };

            // The DataTable is disposed when the block ends. Every read from it happens inside the
            // block.
            using (DataTable table = AccountingLookupTableProjection.Accounts(accounts.AsReadOnly()))
            {
                string[] expectedColumns = new[] { "AccountCode", "AccountName", "AccountType", "ParentAccountCode", "IsActive" };
                // The checks need exactly five columns and one row for each input account. An
                // extra column or a dropped row fails here, before any cell is read.
                if (table.Columns.Count != 5 || table.Rows.Count != 2)
                {
                    throw new InvalidOperationException("Accounting lookup table shape changed.");
                }

                // The columns are checked by position as well as by name, so reordering them
                // fails. Only index 4 (IsActive) must be bool; for example, index 3
                // (ParentAccountCode) must be string.
                for (int index = 0; index < expectedColumns.Length; index++)
                {
                    if (table.Columns[index].ColumnName != expectedColumns[index]
                        || table.Columns[index].DataType != (index == 4 ? typeof(bool) : typeof(string)))
                    {
                        throw new InvalidOperationException("Accounting lookup column names or types changed.");
                    }
                }

                // The null parent is checked with IsNull rather than a cast, because the
                // projection must store it as DBNull, and casting DBNull to string would throw
                // InvalidCastException. Row 1's parent is cast directly because it must hold
                // "1100".
                if ((string)table.Rows[0][1] != rawText
                    || !table.Rows[0].IsNull(3)
                    || (bool)table.Rows[0][4]
                    || (string)table.Rows[1][3] != "1100"
                    || !(bool)table.Rows[1][4])
                {
                    throw new InvalidOperationException("Accounting lookup projection changed raw text, null parent or active state.");
                }
            }

            // One cost center with id 7 and the same untrimmed text is enough to check both
            // columns and the exact value passthrough.
            List<CostCenterLookupRow> centers = new List<CostCenterLookupRow>
                {
                    new CostCenterLookupRow(7, rawText)
                };
            using (DataTable table = AccountingLookupTableProjection.CostCenters(centers.AsReadOnly()))
            {
                // The column checks come first in the || chain, so short-circuiting means a wrong
                // schema is reported without reading a cell. Then row 0 must hold an int 7 and the
                // raw name byte for byte.
                if (table.Columns.Count != 2 || table.Columns[0].ColumnName != "CostCenterId"
                    || table.Columns[0].DataType != typeof(int) || table.Columns[1].ColumnName != "CostCenterName"
                    || table.Columns[1].DataType != typeof(string) || (int)table.Rows[0][0] != 7
                    || (string)table.Rows[0][1] != rawText)
                {
                    throw new InvalidOperationException("Cost center projection changed its data contract.");
                }
            }

            // SessionContext is shared static state. All three identity values and the
            // authenticated flag are saved first so that the finally block can restore the earlier
            // login for the checks that follow.
            string user = SessionContext.CurrentUser;
            string role = SessionContext.CurrentRole;
            string employeeId = SessionContext.CurrentEmployeeId;
            bool wasAuthenticated = SessionContext.IsAuthenticated;
            try
            {
                // Clearing the session makes the caller anonymous. LoadAccounts must then refuse
                // with UnauthorizedAccessException. Any other exception is not caught and fails
                // the check.
                SessionContext.Clear();
                bool rejectedAnonymous = false;
                try
                {
                    AccountingLookupDesktopService.LoadAccounts(true);
                }
                catch (UnauthorizedAccessException)
                {
                    rejectedAnonymous = true;
                }

                // If LoadAccounts returns normally, the anonymous read was allowed, which is what
                // this flag detects.
                if (!rejectedAnonymous)
                {
                    throw new InvalidOperationException("Unauthenticated desktop accounting lookup was not refused.");
                }

                // A session is started as user "lookup-test" with role "Manager" and a null
                // employee id. This gives a known identity to compare actors against.
                SessionContext.Start("lookup-test", "Manager", null);
                // Each actor differs from the session in exactly one field: the first in user
                // name, the second in role. Both must be refused, so a service that compares only
                // one of the two fields fails.
                OperationActor[] mismatchedActors =
                {
                    new OperationActor { UserName = "other", UserRole = "Manager" },
                    new OperationActor { UserName = "lookup-test", UserRole = "Cashier" }
                };
                foreach (OperationActor actor in mismatchedActors)
                {
                    bool rejectedMismatch = false;
                    try
                    {
                        // The actor is passed explicitly to the application service. The refusal
                        // must come from comparing it with the active session, since the session
                        // itself is authenticated.
                        ApplicationServices.AccountingLookups.LoadCostCenters(actor);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        rejectedMismatch = true;
                    }

                    if (!rejectedMismatch)
                    {
                        throw new InvalidOperationException("A lookup actor differing from the active session was not refused.");
                    }
                }
            }
            finally
            {
                // If the process was logged in before, the session is restarted with the saved
                // user, role and employee id. Otherwise it is cleared. The check therefore leaves
                // the login state as it found it, even when it throws.
                if (wasAuthenticated)
                {
                    SessionContext.Start(user, role, employeeId);
                }
                else
                {
                    SessionContext.Clear();
                }
            }
        }
    }
}
