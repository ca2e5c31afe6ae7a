/*
 * Maps form types to the names of their page-header panel, title label and subtitle label,
 * together with an icon, optional Arabic and English fallback subtitles, a trailing reserve value
 * and a flag for creating a missing header. ValidateCatalogCoverage checks the table against
 * itself and against every concrete top-level Form in the assembly. Apply picks the first matching
 * entry for a form, finds or creates the header, title and subtitle controls, and passes them to
 * ScreenChrome.Apply. On the first successful call per form it records the header in a weak table
 * and hooks resize, right-to-left and Shown events so ScreenChrome.Relayout runs again; later
 * calls reuse the recorded header and hook nothing more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace telvitia
{
    internal static class ScreenChromeCatalog
    {
        /// <summary>
        /// One row of the catalog; every field is set once by the constructor and only read
        /// afterwards in the code here.
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// Optional parameters default to no fallback subtitles, a trailing reserve of 0 and no
            /// header creation.
            /// </summary>
            internal Entry(Type formType, string headerName, string titleName,
                           string subtitleName, AppIcon icon,
                           string subtitleAr = null, string subtitleEn = null,
                           int trailingReserve = 0, bool createHeader = false)
            {
                FormType = formType;
                HeaderName = headerName;
                TitleName = titleName;
                SubtitleName = subtitleName;
                Icon = icon;
                SubtitleAr = subtitleAr;
                SubtitleEn = subtitleEn;
                TrailingReserve = trailingReserve;
                CreateHeader = createHeader;
            }

            internal Type FormType;
            internal string HeaderName;
            internal string TitleName;
            internal string SubtitleName;
            internal AppIcon Icon;
            /// <summary>
            /// SubtitleAr and SubtitleEn reach ScreenChrome.Apply only when the form's subtitle
            /// label is missing or has blank text.
            /// </summary>
            internal string SubtitleAr;
            internal string SubtitleEn;
            /// <summary>
            /// Passed unchanged to ScreenChrome.Apply; for example Medicine uses 370 and
            /// CustomerSupplierManagementForm 210, all others 0.
            /// </summary>
            internal int TrailingReserve;
            /// <summary>
            /// When true and no Panel with HeaderName exists, Apply builds a top-docked panel 80
            /// pixels high instead of skipping the form.
            /// </summary>
            internal bool CreateHeader;
        }

        /// <summary>
        /// Order matters: Apply takes the first entry whose type the form is an instance of, so an
        /// entry for a derived form must precede any entry for its base type. Entries with a null
        /// subtitle name carry both fallback texts to satisfy validation; the positional "0, true"
        /// arguments mean trailing reserve 0 and createHeader true.
        /// </summary>
        private static readonly Entry[] Entries =
        {
            new Entry(typeof(Home), "panel1", "label1", "label2", AppIcon.Dashboard),
            new Entry(typeof(AccountingHomeForm), "header", "titleLabel", null,
                AppIcon.Dashboard,
                "إدارة الحسابات والقيود والتقارير المالية",
                "Manage accounts, journals and financial reports"),
            new Entry(typeof(InventoryHomeForm), "header", "titleLabel", null,
                AppIcon.Medicine,
                "متابعة المخزون والحركات والتقارير",
                "Monitor stock, movements and reports"),
            new Entry(typeof(Agent), "panel1", "label2", null, AppIcon.User,
                "إدارة بيانات الموظفين والصلاحيات",
                "Manage employees and permissions"),
            new Entry(typeof(Dashboard), "panel1", "label1", "label2",
                AppIcon.Dashboard),
            new Entry(typeof(Medicine), "panel1", "label2", "unitsPricingHint",
                AppIcon.Medicine, trailingReserve: 370),
            new Entry(typeof(Manufacturer), "panel1", "label2", null,
                AppIcon.Medicine,
                "إدارة الشركات والموردين",
                "Manage companies and suppliers"),
            new Entry(typeof(CustomerSupplierManagementForm),
                "customerManagementHeader", "customerManagementTitle",
                "customerManagementSubtitle", AppIcon.User,
                trailingReserve: 210),
            new Entry(typeof(CashBoxManagementForm), "cashBoxHeader",
                "cashBoxTitle", "cashBoxSubtitle", AppIcon.Currency),
            new Entry(typeof(DailyOperationsForm), "dailyOperationsHeader",
                "dailyOperationsTitle", "dailyOperationsSubtitle",
                AppIcon.Report),
            new Entry(typeof(DailyOperationDetailsForm),
                "dailyOperationDetailsHeader", "dailyOperationDetailsTitle",
                "dailyOperationDetailsSubtitle", AppIcon.Report),
            new Entry(typeof(PeriodCloseReadinessForm), "periodReadinessHeader",
                "periodReadinessTitle", "periodReadinessSubtitle",
                AppIcon.Compliance),
            new Entry(typeof(SettingsForm), "panelHeader", "lblTitle",
                "lblSubtitle", AppIcon.Settings),
            new Entry(typeof(SystemMonitorForm), "header", "titleLabel",
                "subtitleLabel", AppIcon.Dashboard),
            new Entry(typeof(Billing), "pnlBillingHeader", "lblBillingTitle",
                "lblBillingSubtitle", AppIcon.Sale),
            new Entry(typeof(Purchases), "pnlPurchasesHeader",
                "lblPurchasesTitle", "lblPurchasesSubtitle", AppIcon.Sale),
            new Entry(typeof(InventoryDataForm), "inventoryDataHeader",
                "inventoryDataTitle", null, AppIcon.Medicine,
                "عرض بيانات المخزون والحركات",
                "View stock data and movements"),
            new Entry(typeof(ChartOfAccountsForm), "chartOfAccountsHeader",
                "chartHeaderTitle", "chartHeaderHint", AppIcon.Database),
            new Entry(typeof(JournalEntriesForm), "journalTitleBar",
                "journalScreenTitle", null, AppIcon.Report,
                "إنشاء ومراجعة القيود المحاسبية",
                "Create and review journal entries"),
            new Entry(typeof(AccountingDataForm), "accountingDataHeader",
                "accountingDataTitle", null, AppIcon.Report,
                "إدارة القيود والسندات والبيانات المحاسبية",
                "Manage journals, vouchers and accounting data"),
            new Entry(typeof(ReceiptVoucherForm), "receiptVoucherHeader",
                "receiptVoucherScreenTitle", null, AppIcon.Currency,
                "إنشاء ومراجعة سندات القبض",
                "Create and review receipt vouchers"),
            new Entry(typeof(GeneralLedgerForm), "generalLedgerHeader",
                "generalLedgerTitle", null, AppIcon.Report,
                "مراجعة حركة الحسابات والأرصدة",
                "Review account movements and balances", 0, true),
            new Entry(typeof(AccountingReportsForm), "accountingReportsHeader",
                "reportTitle", null, AppIcon.Report,
                "عرض التقارير المالية وتصديرها",
                "View and export financial reports", 0, true),
            new Entry(typeof(OperationalReportBuilderForm),
                "operationalReportHeader", "operationalReportTitle",
                "operationalReportSubtitle", AppIcon.Report),
            new Entry(typeof(SolrorioCatalogForm), "solrorioCatalogHeader",
                "solrorioCatalogTitle", "solrorioCatalogSubtitle", AppIcon.Database),
            new Entry(typeof(SolrorioInsightsForm), "solrorioInsightsHeader",
                "solrorioInsightsTitle", "solrorioInsightsSubtitle", AppIcon.Report),
            new Entry(typeof(AccessibilitySettingsForm), "accessibilityHeader",
                "accessibilityTitle", "accessibilityHint", AppIcon.Settings,
                createHeader: true),
            new Entry(typeof(CurrencySettingsForm), "panelHeader", "lblTitle",
                "lblSubtitle", AppIcon.Currency),
            new Entry(typeof(DatabaseSettingsForm), "databaseSettingsHeader",
                "databaseSettingsTitle", "databaseSettingsSubtitle",
                AppIcon.Database),
            new Entry(typeof(DeviceSettingsForm), "deviceSettingsHeader",
                "deviceSettingsTitle", "deviceSettingsSubtitle", AppIcon.Print),
            new Entry(typeof(EmployeeOperationPermissionsForm),
                "permissionsHeader", "permissionsTitle", "permissionsSubtitle",
                AppIcon.User),
            new Entry(typeof(HomeWorkspaceSettingsForm),
                "homeWorkspaceHeader", "homeWorkspaceTitle",
                "homeWorkspaceSubtitle", AppIcon.Dashboard),
            new Entry(typeof(InvoiceHeaderDefaultsForm),
                "invoiceHeaderDefaultsHeader", "invoiceHeaderDefaultsTitle",
                "invoiceHeaderDefaultsSubtitle", AppIcon.Report),
            new Entry(typeof(LanguageSettingsForm), "languageHeader",
                "languageTitle", "languageSubtitle", AppIcon.Language),
            new Entry(typeof(PharmacyCompanyForm), "panelHeader", "lblTitle",
                "lblSubtitle", AppIcon.Medicine),
            new Entry(typeof(SalesShortcutSettingsForm), "shortcutHeader",
                "shortcutTitle", "shortcutSubtitle", AppIcon.Sale),
            new Entry(typeof(SaudiCommercialSettingsForm),
                "saudiCommercialHeader", "saudiCommercialTitle",
                "saudiCommercialHint", AppIcon.Compliance),
            new Entry(typeof(TaxSettingsForm), "taxSettingsHeader",
                "taxSettingsTitle", "taxSettingsSubtitle", AppIcon.Currency),
            new Entry(typeof(BootstrapManagerForm), "bootstrapManagerHeader",
                "bootstrapManagerTitle", "bootstrapManagerNote",
                AppIcon.Database),
            new Entry(typeof(AccountingIntegrityForm), "accountingIntegrityHeader",
                "accountingIntegrityTitle", "accountingIntegritySubtitle",
                AppIcon.Compliance),
            new Entry(typeof(InventoryIntegrityForm), "inventoryIntegrityHeader",
                "inventoryIntegrityTitle", "inventoryIntegritySubtitle",
                AppIcon.Compliance),
            new Entry(typeof(AccountingPeriodManagementForm),
                "accountingPeriodsHeader", "accountingPeriodsTitle",
                "accountingPeriodsHelp", AppIcon.Report),
            new Entry(typeof(ActiveIngredientManagementForm),
                "activeIngredientHeader", "activeIngredientTitle",
                "activeIngredientSubtitle", AppIcon.Medicine),
            new Entry(typeof(CommercialSalesReturnForm),
                "commercialReturnHeader", "commercialReturnTitle",
                "commercialReturnHelp", AppIcon.Report),
            new Entry(typeof(CommercialSalesReturnHistoryForm),
                "returnHistoryHeader", "returnHistoryTitle",
                "returnHistorySubtitle", AppIcon.Report),
            new Entry(typeof(QuarantineResolutionForm),
                "quarantineResolutionHeader", "quarantineResolutionTitle",
                "quarantineResolutionHelp", AppIcon.Compliance),
            new Entry(typeof(InvoiceImportDraftForm), "invoiceDraftHeader",
                "invoiceDraftTitle", "invoiceDraftHint", AppIcon.Database),
            new Entry(typeof(MedicineCatalogImportForm),
                "catalogImportHeader", "catalogImportTitle",
                "catalogImportHint", AppIcon.Medicine),
            new Entry(typeof(MedicineCatalogIssuesForm), "catalogIssuesHeader",
                "catalogIssuesTitle", "catalogIssuesSummary",
                AppIcon.Medicine),
            new Entry(typeof(ExcelDataTransferForm), "excelTransferHeader",
                "excelTransferTitle", "excelTransferSubtitle", AppIcon.Report),
            new Entry(typeof(MedicineUnitCatalogEditor),
                "medicineUnitEditorHeader", "medicineUnitEditorTitle",
                "medicineUnitEditorSubtitle", AppIcon.Medicine),
            new Entry(typeof(QaCsvImportForm), "csvImportHeader",
                "csvImportTitle", "csvImportHint", AppIcon.Database)
        };

        /// <summary>
        /// Form types allowed to have no catalog entry during coverage validation; none of them
        /// appears in Entries.
        /// </summary>
        private static readonly HashSet<Type> DocumentedExceptions =
            new HashSet<Type>
            {
                typeof(Login),
                typeof(MedicineQuickSearchForm),
                typeof(AntdComponentsForm),
                typeof(ReportColumnLayoutDialog),
                typeof(ReportPrintOptionsDialog),
                typeof(ReportTemplateNameDialog),
                typeof(AppNotificationForm),
                typeof(UnsavedChangesDialog)
            };

        /// <summary>
        /// Keyed weakly by form, so recording a form here does not keep it alive; an existing
        /// record means events are already hooked and the header is known.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, Panel> Applied =
            new ConditionalWeakTable<Form, Panel>();

        internal static int CatalogFormCount => Entries.Length;

        /// <summary>
        /// Throws InvalidOperationException on the first broken rule, checked in order: duplicates,
        /// incomplete entries, uncovered forms, exceptions that are not forms.
        /// </summary>
        internal static void ValidateCatalogCoverage()
        {
            // Groups by exact Type, so two entries for the same form give a count of 2 and throw,
            // while a base type and a derived type form separate groups.
            if (Entries.GroupBy(entry => entry.FormType)
                       .Any(group => group.Count() != 1))
                throw new InvalidOperationException(
                    "Page-header catalog contains a duplicate form mapping.");

            foreach (var entry in Entries)
            {
                // A header name is needed for Apply to find or create the header panel; a blank
                // title name would leave Find unable to locate the title.
                if (string.IsNullOrWhiteSpace(entry.TitleName)
                    || string.IsNullOrWhiteSpace(entry.HeaderName))
                    throw new InvalidOperationException(
                        "Page-header catalog entry is incomplete: " + entry.FormType.FullName);
                // Each entry needs some subtitle source: a label name to look up, or at least one
                // fallback text.
                if (string.IsNullOrWhiteSpace(entry.SubtitleName)
                    && string.IsNullOrWhiteSpace(entry.SubtitleAr)
                    && string.IsNullOrWhiteSpace(entry.SubtitleEn))
                    throw new InvalidOperationException(
                        "Page-header catalog entry has no subtitle contract: " + entry.FormType.FullName);
            }

            // Scans only this assembly, skipping abstract and nested types; sorting by full name
            // makes the reported missing form the same on every run.
            foreach (Type formType in typeof(ScreenChromeCatalog).Assembly.GetTypes()
                                         .Where(type => !type.IsAbstract
                                             && !type.IsNested
                                             && typeof(Form).IsAssignableFrom(type))
                                         .OrderBy(type => type.FullName))
            {
                // Uses IsAssignableFrom, matching Apply's IsInstanceOfType test, so a form derived
                // from a catalogued type counts as covered.
                if (!DocumentedExceptions.Contains(formType)
                    && !Entries.Any(entry => entry.FormType.IsAssignableFrom(formType)))
                    throw new InvalidOperationException(
                        "Production form has no page-header catalog entry: " + formType.FullName);
            }

            // Guards the exception list itself, so a non-Form type listed there fails validation.
            foreach (Type exception in DocumentedExceptions)
            {
                if (!typeof(Form).IsAssignableFrom(exception))
                    throw new InvalidOperationException(
                        "Page-header exception is not a Form: " + exception.FullName);
            }
        }

        internal static void Apply(Form form)
        {
            // Login is skipped here as well as being listed among the exceptions, so it is never
            // given catalog chrome.
            if (form == null || form is Login) return;
            // Linear search in array order; the first entry whose type the form is or derives from
            // wins.
            Entry entry = Entries.FirstOrDefault(candidate =>
                candidate.FormType.IsInstanceOfType(form));
            // Forms with no matching entry are left unchanged.
            if (entry == null) return;
            // On repeat calls the header comes from the table and the name search and creation
            // below are skipped.
            bool hadManagedHeader = Applied.TryGetValue(
                form, out Panel header);
            if (!hadManagedHeader)
            {
                // Searches all nested controls, not only direct children, and returns the first
                // Panel with that name.
                header = Find<Panel>(form, entry.HeaderName);
                if (header == null && entry.CreateHeader)
                {
                    header = new Panel
                    {
                        Name = entry.HeaderName ?? "screenChromeHeader",
                        Dock = DockStyle.Top,
                        Height = 80
                    };
                    // Added straight to the form; the z-order step further down then moves it.
                    form.Controls.Add(header);
                }
            }
            // When no header is found or created nothing is applied or recorded, so a later Apply
            // searches again.
            if (header == null) return;
            // Looks across the whole form rather than only inside the header; a missing title
            // becomes a new label showing the form's caption, placed in the header.
            var title = Find<Label>(form, entry.TitleName);
            if (title == null)
            {
                title = new Label { Name = entry.TitleName ?? "screenChromeTitle", Text = form.Text };
                header.Controls.Add(title);
            }
            // Entries without a subtitle name look for "screenChromeSubtitle", the same name given
            // to a created label, so a label added on an earlier call is found again instead of
            // duplicated.
            var subtitle = Find<Label>(form, entry.SubtitleName ?? "screenChromeSubtitle");
            // Decided before any label is created: true when the label is missing or blank. For
            // example, Home's label2 with non-blank text gives false, and both fallback texts are
            // passed as null.
            bool needsDefaultSubtitle = subtitle == null
                || string.IsNullOrWhiteSpace(subtitle.Text);
            if (subtitle == null)
            {
                subtitle = new Label { Name = entry.SubtitleName ?? "screenChromeSubtitle" };
                header.Controls.Add(subtitle);
            }
            // The sixth argument is always true from this call site.
            ScreenChrome.Apply(
                form, header, title, subtitle, entry.TrailingReserve,
                true, entry.Icon,
                needsDefaultSubtitle ? entry.SubtitleAr : null,
                needsDefaultSubtitle ? entry.SubtitleEn : null);
            // Only when the header is a direct child: moving it to the last index puts it at the
            // back of the z-order, and WinForms docks controls from the back first, so the
            // top-docked header claims the top edge before the other docked controls.
            if (ReferenceEquals(header.Parent, form))
                form.Controls.SetChildIndex(header, form.Controls.Count - 1);
            // Runs once per form; a second Apply finds the record and adds no further handlers.
            if (!hadManagedHeader)
            {
                Applied.Add(form, header);
                // Each handler captures this header, so relayout always targets the panel recorded
                // for the form.
                form.Resize += (sender, args) => ScreenChrome.Relayout(header);
                form.RightToLeftChanged += (sender, args) => ScreenChrome.Relayout(header);
                form.RightToLeftLayoutChanged += (sender, args) => ScreenChrome.Relayout(header);
                // Relayout on Shown, after the form has its final size and layout direction.
                form.Shown += (sender, args) => ScreenChrome.Relayout(header);
            }
        }

        /// <summary>
        /// Returns null for a null or empty name without searching; otherwise searches all
        /// descendants by Name, and OfType skips same-named controls of another type, returning the
        /// first match of type T.
        /// </summary>
        private static T Find<T>(Control root, string name) where T : Control =>
            string.IsNullOrEmpty(name)
                ? null
                : root.Controls.Find(name, true).OfType<T>().FirstOrDefault();
    }
}
