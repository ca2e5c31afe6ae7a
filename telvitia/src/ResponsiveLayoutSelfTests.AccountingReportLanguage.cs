/*
 * Exercises AccountingReportsForm through reflection on its private members. Each test opens the
 * form with true as its second argument, which the checks treat as a preview, and places it
 * off-screen. It then injects an accepted request snapshot and a small DataTable straight into
 * private fields. After that it switches language, window size, report key or saved template, and
 * checks captions, layout direction, filter visibility and request capture. The shared evidence in
 * every test is the reportLoadGeneration counter together with the loadedRequest and currentTable
 * references: each is read first and must be unchanged afterwards, which shows that presentation
 * work neither started a load nor rewrote data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AntdUI;
using telvitia.Properties;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Checks that switching language changes only what is displayed. The title, grid headers,
        /// tabs, action buttons, option captions, print period, print table, confirmation text and
        /// summary must follow the language, while the raw snapshot, the accepted request and the
        /// load counter stay untouched.
        /// </summary>
        private static void VerifyAccountingReportLanguage()
        {
            using (var form = new AccountingReportsForm("CostCenters", true))
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                // A position this far outside any screen keeps the shown window out of view while
                // still letting it create handles and run layout.
                form.Location = new Point(-20000, -20000);
                form.Show();
                // GetField and GetMethod return null when a private member is missing, so a
                // renamed member fails the test at once with a NullReferenceException.
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                var type = typeof(AccountingReportsForm);
                var from = Require<DatePicker>(form, "fromDateFilter");
                var to = Require<DatePicker>(form, "toDateFilter");
                // The pickers are set before the capture so the accepted request holds this
                // period, and later checks look for its end date in the period text and the
                // accessibility metadata.
                from.Value = new DateTime(2026, 9, 1);
                to.Value = new DateTime(2026, 9, 30);
                // An identical request must reuse the accepted snapshot.
                // Mutating AntdUI picker values is not a data load.
                var loadedRequest = type.GetMethod("CaptureReportRequest", flags)
                    .Invoke(form, null);
                // Storing the captured object as loadedRequest marks it as accepted without
                // calling LoadData, and it is the exact reference later compared with
                // ReferenceEquals.
                type.GetField("loadedRequest", flags).SetValue(form, loadedRequest);
                using (var raw = new DataTable())
                {
                    // Column names are Arabic and serve as keys: the grid columns and the
                    // print-table columns are looked up by them, so only header text and captions
                    // may translate, never ColumnName.
                    raw.Columns.Add("اسم الحساب", typeof(string));
                    raw.Columns.Add("مدين", typeof(decimal));
                    raw.Columns.Add("دائن", typeof(decimal));
                    raw.Columns.Add("الصافي", typeof(decimal));
                    // A mixed-script name and decimal amounts show whether values survive
                    // translation unchanged; the net 10.50 equals debit 12.50 minus credit 2.
                    raw.Rows.Add("صيدلية Pharmacy 500 mg", 12.50m, 2m, 10.50m);
                    // Assigning currentTable directly gives the form a result without running any
                    // query.
                    type.GetField("currentTable", flags).SetValue(form, raw);
                    var grid = Require<DataGridView>(form, "accountingReportGrid");
                    grid.DataSource = raw;
                    // Baseline for the load counter; any different value later means some step
                    // started a report load.
                    int generation = (int)type.GetField("reportLoadGeneration",
                        flags).GetValue(form);
                    // Three sizes times the Arabic, English, Arabic sequence gives nine passes,
                    // and ending on Arabic proves the English pass can be undone.
                    foreach (var size in new[]
                    {
                        new Size(760, 640), new Size(960, 640), new Size(1366, 768)
                    })
                    foreach (var english in new[] { false, true, false })
                    {
                        Prepare(form, size);
                        form.ApplyPresentation(english);
                        // Pumps pending messages so that layout and text changes made by
                        // ApplyPresentation are in place before they are read.
                        Application.DoEvents();
                        if (form.Text != (english ? "Cost center analysis" :
                            "تقرير تحليل مراكز التكلفة")
                            || grid.Columns["اسم الحساب"].HeaderText != (english
                                ? "Account name" : "اسم الحساب")
                            || grid.Columns["مدين"].HeaderText != (english
                                ? "Debit" : "مدين"))
                        {
                            throw new InvalidOperationException(
                                "Accounting report title or raw-column display did not roundtrip.");
                        }
                        // Single demands exactly one tab tagged BalanceSheet, so a missing or
                        // duplicated tab after a rebuild throws here.
                        var balance = Require<FlowLayoutPanel>(
                            form, "accountingReportTabs").Controls.Cast<AntdUI.Button>()
                            .Single(tab => Convert.ToString(tab.Tag) == "BalanceSheet");
                        var actions = Require<FlowLayoutPanel>(
                            form, "accountingReportActions");
                        // The first and fourth action buttons are located by position. Every
                        // action button's IconPosition, read as an int, must match the value
                        // expected for the current language, so a single button left unchanged
                        // fails the pass.
                        if (balance.Text != (english
                                ? "Balance sheet" : "الميزانية العمومية")
                            || actions.Controls[0].Text != (english
                                ? "View results" : "عرض النتيجة")
                            || actions.Controls[3].Text != (english
                                ? "Exit" : "خروج")
                            || actions.Controls.Cast<AntdUI.Button>().Any(button =>
                                (int)button.IconPosition != (english ? 40 : 20)))
                        {
                            throw new InvalidOperationException(
                                "Accounting action/tab captions or icons did not follow presentation language.");
                        }
                        var previous = (CheckBox)type.GetField(
                            "includePreviousBalance", flags).GetValue(form);
                        var inventory = (CheckBox)type.GetField(
                            "excludeInventoryValue", flags).GetValue(form);
                        if (previous.Text != (english ? "Include opening balance" :
                                "تضمين الرصيد الافتتاحي")
                            || inventory.Text != (english ? "Exclude inventory from profit and loss" :
                                "استثناء المخزون من الأرباح والخسائر"))
                        {
                            throw new InvalidOperationException(
                                "Accounting option captions remain untranslated.");
                        }
                        // The print period comes from the accepted snapshot: it must start with
                        // the language's label and still contain the snapshot's end date.
                        var printPeriod = (string)type.GetMethod("GetLoadedReportPeriod",
                            flags).Invoke(form, null);
                        if (!printPeriod.StartsWith(english ? "Period: " : "الفترة: ")
                            || !printPeriod.Contains("2026/09/30"))
                        {
                            throw new InvalidOperationException(
                                "Accounting loaded print period did not preserve its snapshot/language.");
                        }
                        // Printing reads the accepted snapshot, never the
                        // translated visible DataGridView metadata.
                        using (var printable = (DataTable)type.GetMethod(
                            "GetPrintTable", flags).Invoke(form, null))
                        {
                            // The print table must be a separate object with translated captions,
                            // the original Arabic column keys, a decimal type and the same first
                            // row. The raw table's caption must keep its Arabic text, which shows
                            // that translation happened only on the copy.
                            if (ReferenceEquals(raw, printable)
                                || printable.Columns["اسم الحساب"].Caption
                                    != (english ? "Account name" : "اسم الحساب")
                                || printable.Columns["مدين"].Caption
                                    != (english ? "Debit" : "مدين")
                                || printable.Columns["مدين"].DataType != typeof(decimal)
                                || (string)printable.Rows[0][0] != "صيدلية Pharmacy 500 mg"
                                || (decimal)printable.Rows[0][1] != 12.50m
                                || raw.Columns["اسم الحساب"].Caption != "اسم الحساب")
                            {
                                throw new InvalidOperationException(
                                    "Accounting print captions changed the raw snapshot, keys, types or values.");
                            }
                        }
                        // Template names can themselves contain braces. Format
                        // only the shared placeholder pattern and then inject
                        // the actual name without interpreting it again.
                        var sampleName = "صيدلية Pharmacy {name} 500 mg";
                        // The argument list is wrapped in its own object[] so that reflection
                        // passes it as the method's single array parameter and does not spread it
                        // into separate parameters.
                        var message = (string)type.GetMethod("FormatReportMessage",
                            flags).Invoke(form, new object[] {
                                "هل تريد حذف قالب «{0}»؟ لا يؤثر ذلك على بيانات التقارير.",
                                new object[] { sampleName } });
                        // The name must appear verbatim, braces included; in English the message
                        // must also begin with the English wording, which shows the Arabic pattern
                        // was translated before the name was inserted.
                        if (!message.Contains(sampleName) || (english
                            && !message.StartsWith("Delete template")))
                        {
                            throw new InvalidOperationException(
                                "Accounting template confirmation changed a mixed name with braces.");
                        }
                        // Five summary cards are expected, and one label inside them must carry
                        // the affected-accounts caption in the current language.
                        var summary = Require<FlowLayoutPanel>(form, "accountingReportSummary");
                        if (summary.Controls.Count != 5
                            || !summary.Controls.Cast<Control>().SelectMany(card =>
                                card.Controls.Cast<Control>())
                                .Any(label => label.Text.Contains(english
                                    ? "Affected accounts" : "عدد الحسابات المتأثرة")))
                        {
                            throw new InvalidOperationException(
                                "Accounting loaded summary did not roundtrip.");
                        }
                        // After every pass the grid must still be bound to the same raw table, the
                        // accepted request and the counter must be unchanged, and the first row's
                        // values must be intact.
                        if (!ReferenceEquals(raw, grid.DataSource)
                            || !ReferenceEquals(loadedRequest, type.GetField(
                                "loadedRequest", flags).GetValue(form))
                            || generation != (int)type.GetField(
                                "reportLoadGeneration", flags).GetValue(form)
                            || (string)raw.Rows[0][0] != "صيدلية Pharmacy 500 mg"
                            || (decimal)raw.Rows[0][1] != 12.50m)
                        {
                            throw new InvalidOperationException(
                                "Accounting translation mutated source values or triggered loading.");
                        }
                    }

                    foreach (var methodName in new[]
                    {
                        "LoadData", "ExportCsv", "PrintReport"
                    })
                    {
                        // Report retrieval/export remain disabled while a
                        // preview is open, including closed/empty previews.
                        type.GetMethod(methodName, flags).Invoke(form, null);
                    }
                    // None of the three live operations may have bumped the counter while the form
                    // is in preview.
                    if (generation != (int)type.GetField("reportLoadGeneration",
                        flags).GetValue(form))
                    {
                        throw new InvalidOperationException(
                            "Accounting preview invoked a live report operation.");
                    }

                    // activeCaptions and activeTexts are parallel arrays: the report key at each
                    // index must produce the English title at the same index.
                    var activeCaptions = new[]
                    {
                        "Tax", "CostCenters", "GeneralJournal", "TrialBalance",
                        "ProfitLoss", "BalanceSheet"
                    };
                    var activeTexts = new[]
                    {
                        "Tax report", "Cost center analysis",
                        "General journal report", "Trial balance",
                        "Profit and loss", "Balance sheet"
                    };
                    for (int index = 0; index < activeCaptions.Length; index++)
                    {
                        // activeReport is set directly, not through a tab click, so no load path
                        // is triggered while the key changes.
                        type.GetField("activeReport", flags).SetValue(
                            form, activeCaptions[index]);
                        // Exercise the language transition the way a local
                        // switch does: rebuild the shared filter/action shell
                        // for the already accepted report, then translate it.
                        type.GetMethod("ConfigureReportFilters", flags).Invoke(form, new object[]
                        {
                            Require<TableLayoutPanel>(form, "accountingReportFilters")
                        });
                        form.ApplyPresentation(true);
                        // The end-date picker's parent must hold exactly one Label. TrialBalance
                        // captions it as a single as-of date, and every other report as the end of
                        // a range.
                        if (form.Text != activeTexts[index]
                            || to.Parent.Controls.OfType<System.Windows.Forms.Label>()
                                .Single().Text
                                != (activeCaptions[index] == "TrialBalance"
                                    ? "As of date" : "To date"))
                        {
                            throw new InvalidOperationException(
                                "Accounting report title/date caption is untranslated: "
                                + activeCaptions[index]);
                        }
                        // Translating/rebuilding from pending pickers must not
                        // mutate accepted metadata shown to the user.
                        if (!grid.AccessibleDescription.Contains("Cost center analysis")
                            || !grid.AccessibleDescription.Contains("2026/09/30"))
                        {
                            throw new InvalidOperationException(
                                "Pending accounting filters replaced accepted result metadata during translation.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks that window, grid, flow panels, tabs, summary cards and date pickers take the
        /// correct RightToLeft setting for each language. It also checks that rebuilding tabs,
        /// summary and grid formatting after the switch leaves the accepted data and the load
        /// counter alone.
        /// </summary>
        private static void VerifyAccountingReportDirection()
        {
            using (var form = new AccountingReportsForm("CostCenters", true))
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                var type = typeof(AccountingReportsForm);
                var fromPicker = Require<DatePicker>(form, "fromDateFilter");
                var toPicker = Require<DatePicker>(form, "toDateFilter");
                fromPicker.Value = new DateTime(2026, 9, 1);
                toPicker.Value = new DateTime(2026, 9, 30);
                // Same snapshot setup as the language test, with a two-column table.
                var loadedRequest = type.GetMethod("CaptureReportRequest",
                    flags).Invoke(form, null);
                type.GetField("loadedRequest", flags).SetValue(form, loadedRequest);
                using (var raw = new DataTable())
                {
                    raw.Columns.Add("اسم الحساب", typeof(string));
                    raw.Columns.Add("مدين", typeof(decimal));
                    raw.Rows.Add("صيدلية Pharmacy 500 mg", 12.50m);
                    type.GetField("currentTable", flags).SetValue(form, raw);
                    var grid = Require<DataGridView>(form, "accountingReportGrid");
                    grid.DataSource = raw;
                    int generation = (int)type.GetField("reportLoadGeneration",
                        flags).GetValue(form);
                    foreach (var size in new[]
                    {
                        new Size(760, 640), new Size(960, 640), new Size(1366, 768)
                    })
                    foreach (var english in new[] { false, true, false })
                    {
                        Prepare(form, size);
                        // The tabs, summary and grid formatting are rebuilt after the language is
                        // applied, so the checks below cover controls created under the new
                        // direction, not only controls translated in place.
                        form.ApplyTemplatePresentation(english);
                        type.GetMethod("BuildReportTabs", flags).Invoke(form, null);
                        type.GetMethod("RenderSummary", flags).Invoke(form, null);
                        type.GetMethod("FormatGrid", flags).Invoke(form, null);
                        Application.DoEvents();
                        // Arabic expects RightToLeft.Yes and English expects No.
                        var expected = english ? RightToLeft.No : RightToLeft.Yes;
                        // RightToLeftLayout must be the opposite of the english flag: mirrored for
                        // Arabic, plain for English.
                        if (form.RightToLeft != expected
                            || form.RightToLeftLayout == english
                            || grid.RightToLeft != expected)
                        {
                            throw new InvalidOperationException(
                                "Accounting window/grid direction does not follow language.");
                        }
                        foreach (var flowName in new[]
                        {
                            "accountingReportTabs", "accountingReportActions",
                            "accountingReportSummary"
                        })
                        {
                            var flow = Require<FlowLayoutPanel>(form, flowName);
                            // All three flows must reverse FlowDirection with the language, but
                            // the summary flow itself stays RightToLeft.No while tabs and actions
                            // follow the expected direction.
                            bool directionAccepted = flow.FlowDirection
                                    == (english ? FlowDirection.LeftToRight : FlowDirection.RightToLeft)
                                && flow.RightToLeft == (flowName == "accountingReportSummary"
                                    ? RightToLeft.No : expected);
                            if (!directionAccepted)
                            {
                                throw new InvalidOperationException(
                                    "Accounting dynamic flow direction is inconsistent: "
                                    + flowName);
                            }
                        }
                        // Each rebuilt tab follows the language direction. Summary cards and both
                        // date pickers stay left-to-right in both languages, so structured values
                        // such as dates and amounts keep one reading order.
                        if (Require<FlowLayoutPanel>(form, "accountingReportTabs")
                                .Controls.Cast<Control>()
                                .Any(tab => tab.RightToLeft != expected)
                            || Require<FlowLayoutPanel>(form, "accountingReportSummary")
                                .Controls.Cast<Control>()
                                .Any(card => card.RightToLeft != RightToLeft.No)
                            || fromPicker.RightToLeft != RightToLeft.No
                            || toPicker.RightToLeft != RightToLeft.No)
                        {
                            throw new InvalidOperationException(
                                "New accounting controls or structured dates changed direction incorrectly.");
                        }
                        // Unlike the language test, this also confirms that currentTable is still
                        // the same reference and that the first column key kept its Arabic name.
                        if (!ReferenceEquals(raw, grid.DataSource)
                            || !ReferenceEquals(raw, type.GetField(
                                "currentTable", flags).GetValue(form))
                            || !ReferenceEquals(loadedRequest, type.GetField(
                                "loadedRequest", flags).GetValue(form))
                            || generation != (int)type.GetField(
                                "reportLoadGeneration", flags).GetValue(form)
                            || raw.Columns[0].ColumnName != "اسم الحساب"
                            || (string)raw.Rows[0][0] != "صيدلية Pharmacy 500 mg"
                            || (decimal)raw.Rows[0][1] != 12.50m)
                        {
                            throw new InvalidOperationException(
                                "Accounting direction change mutated the accepted data or triggered loading.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks every report key and checks several things: one font family across the window,
        /// which filter groups are visible, the date picker size and direction, that captions do
        /// not overlap at three sizes, how dates map into the captured request, that empty or
        /// invalid dates are rejected, that a saved template replaces pending filter values, and
        /// how an identifier is read from a cost-center item.
        /// </summary>
        private static void VerifyAccountingEffectiveFilters()
        {
            using (var form = new AccountingReportsForm("TrialBalance", true))
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                var type = typeof(AccountingReportsForm);
                var from = Require<DatePicker>(form, "fromDateFilter");
                var to = Require<DatePicker>(form, "toDateFilter");
                var costCenter = Require<ComboBox>(form, "costCenterFilter");
                var previous = (CheckBox)type.GetField("includePreviousBalance",
                    flags).GetValue(form);
                var inventory = (CheckBox)type.GetField("excludeInventoryValue",
                    flags).GetValue(form);
                var panel = Require<TableLayoutPanel>(form, "accountingReportFilters");
                // CaptureReportRequest is kept as a MethodInfo because it is invoked many times
                // below, including inside AssertInvalidAccountingDate.
                var capture = type.GetMethod("CaptureReportRequest", flags);

                // The created font serves only as a reference for the family name; its size has no
                // part in the comparison, and the using block disposes it.
                using (var mono = AppFonts.Create(10f))
                {
                    // One typographic contract for the consultation window.
                    // Individual controls may retain their AntdUI roles, but
                    // they cannot override the configured application family.
                    var accountingTypography = new List<Control>
                    {
                        from, to, costCenter,
                        (Control)type.GetField("reportTitle", flags).GetValue(form),
                        (Control)type.GetField("templateDetails", flags).GetValue(form),
                        (Control)type.GetField("savedTemplates", flags).GetValue(form)
                    };
                    accountingTypography.AddRange(Require<FlowLayoutPanel>(
                        form, "accountingReportTabs").Controls.OfType<AntdUI.Button>());
                    accountingTypography.AddRange(Require<FlowLayoutPanel>(
                        form, "accountingReportActions").Controls.OfType<AntdUI.Button>());
                    foreach (var control in accountingTypography)
                    {
                        // Only the family name is compared, case-insensitively, so controls may
                        // keep their own size and style.
                        if (!string.Equals(control.Font.FontFamily.Name,
                            mono.FontFamily.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException(
                                "Accounting report typography diverged from the shared configured font: "
                                + control.Name);
                        }
                    }
                }

                // For each key the filter panel is rebuilt once with ConfigureReportFilters, then
                // checked at three sizes, then used for request capture.
                foreach (var report in new[]
                {
                    "Tax", "CostCenters", "GeneralJournal", "TrialBalance",
                    "ProfitLoss", "BalanceSheet"
                })
                {
                    type.GetField("activeReport", flags).SetValue(form, report);
                    type.GetMethod("ConfigureReportFilters", flags).Invoke(form, new object[] { panel });
                    foreach (var size in new[]
                    {
                        new Size(760, 640), new Size(960, 640), new Size(1366, 768)
                    })
                    {
                        Prepare(form, size);
                        Application.DoEvents();
                        // TrialBalance is the only key without a date range.
                        bool usesDates = report != "TrialBalance";
                        // Expected visibility: the cost-center group, two parents up from the
                        // combo, only for CostCenters; the previous-balance option for
                        // BalanceSheet and ProfitLoss; the inventory option only for ProfitLoss.
                        // For ProfitLoss, for example, dates, previous balance and inventory are
                        // visible and cost center is hidden. The pickers must be 44 pixels high,
                        // at most 420 wide, and left-to-right.
                        if (from.Parent.Visible != usesDates
                            || costCenter.Parent.Parent.Visible != (report == "CostCenters")
                            || previous.Visible != (report == "BalanceSheet" || report == "ProfitLoss")
                            || inventory.Visible != (report == "ProfitLoss")
                            || from.Height != 44 || to.Height != 44
                            || from.Width > 420 || to.Width > 420
                            || from.RightToLeft != RightToLeft.No
                            || to.RightToLeft != RightToLeft.No
                            // No accounting report exposes a CostCenter writer.
                            // Avoid a blank/default first row that implies a
                            // selectable "without constraint" option.
                            || costCenter.Items.Cast<object>().Any(value =>
                                Convert.ToString(value) == "بدون"))
                        {
                            throw new InvalidOperationException(
                                "Accounting filters show ignored options or lose the shared date contract: "
                                + report + "; " + size);
                        }
                        // Each visible group must hold exactly one Label and exactly one other
                        // control, or Single throws. The caption must end above the value, the
                        // value must fit inside the group, and the group must fit inside the
                        // panel's client height.
                        foreach (var group in panel.Controls.OfType<System.Windows.Forms.Panel>()
                            .Where(value => value.Visible))
                        {
                            var caption = group.Controls.OfType<System.Windows.Forms.Label>().Single();
                            var value = group.Controls.Cast<Control>()
                                .Single(item => !ReferenceEquals(item, caption));
                            if (caption.Bottom > value.Top
                                || value.Bottom > group.ClientSize.Height
                                || group.Bottom > panel.ClientSize.Height)
                            {
                                throw new InvalidOperationException(
                                    "Accounting effective filter overlaps: " + report
                                    + "; " + size + "; " + caption.Text);
                            }
                        }
                    }

                    from.Value = new DateTime(2026, 9, 1);
                    to.Value = new DateTime(2026, 9, 30);
                    // The cast fails if CaptureReportRequest returns a different type.
                    var request = (AccountingReportReadRequest)capture.Invoke(form, null);
                    // For TrialBalance the start date must equal the end date, while every other
                    // key keeps the start picker's value.
                    if (request.ReportKey != report
                        || request.ToDate != new DateTime(2026, 9, 30)
                        // Year-end has no beginning period; the others
                        // must retain a genuine inclusive start date.
                        || request.FromDate != (report == "TrialBalance"
                            ? request.ToDate : new DateTime(2026, 9, 1)))
                    {
                        throw new InvalidOperationException(
                            "AntdUI dates changed accounting request mapping.");
                    }
                    // A cleared start picker is rejected only where dates are shown; for
                    // TrialBalance the capture must succeed, and any exception fails the test.
                    from.Value = null;
                    if (report == "TrialBalance")
                    {
                        // The hidden duration start date is not a pending
                        // control. It must not block the valid year-end.
                        capture.Invoke(form, null);
                    }
                    else
                    {
                        AssertInvalidAccountingDate(capture, form);
                    }
                    from.Value = new DateTime(2026, 9, 1);
                    to.Value = null;
                    AssertInvalidAccountingDate(capture, form);
                    to.Value = new DateTime(2026, 9, 30);
                    // The Value was just set to a valid date, yet text that does not parse must
                    // still be rejected, so the capture may not rely on Value alone.
                    to.Text = "invalid date";
                    AssertInvalidAccountingDate(capture, form);
                    // Clearing and then setting the end date restores a valid picker before the
                    // next report key.
                    to.Value = null;
                    to.Value = new DateTime(2026, 9, 30);
                }

                // A ProfitLoss template whose flags are the opposite of the defaults checked
                // below, so its values are visibly applied.
                var template = new ReportTemplate
                {
                    ReportKey = "ProfitLoss",
                    FromDate = new DateTime(2026, 9, 1),
                    ToDate = new DateTime(2026, 9, 30),
                    Branch = "الفرع الرئيسي",
                    Level = "2",
                    ValuationMethod = "آخر سعر تكلفة",
                    CostCenter = "الكل",
                    IncludePreviousBalance = false,
                    ExcludeInventoryValue = true
                };
                // Invalid text is typed first, so applying the template must replace pending
                // picker text; otherwise the capture below throws through reflection and the test
                // fails.
                to.Text = "invalid date";
                int generationBefore = (int)type.GetField(
                    "reportLoadGeneration", flags).GetValue(form);
                type.GetMethod("ApplyAccountingTemplateFields", flags).Invoke(
                    form, new object[] { template });
                var applied = (AccountingReportReadRequest)capture.Invoke(form, null);
                // The captured request must reflect the template's dates, key and flags; the
                // branch, level and valuation combos must show its text; and the counter must show
                // that applying the template did not load anything.
                if (applied.FromDate != template.FromDate
                    || applied.ToDate != template.ToDate
                    || applied.ReportKey != template.ReportKey
                    || applied.IncludePreviousBalance
                    || !applied.ExcludeInventoryValue
                    || ((ComboBox)type.GetField("branch", flags).GetValue(form))
                        .Text != template.Branch
                    || ((ComboBox)type.GetField("level", flags).GetValue(form))
                        .Text != template.Level
                    || ((ComboBox)type.GetField("valuationMethod", flags)
                        .GetValue(form)).Text != template.ValuationMethod
                    || generationBefore != (int)type.GetField(
                        "reportLoadGeneration", flags).GetValue(form))
                {
                    throw new InvalidOperationException(
                        "Accounting template application changed legacy metadata or retained invalid date text.");
                }

                // The identifier is expected from the leading number of the item text, so this
                // item must produce 42 while the combo keeps showing the full mixed-script text.
                costCenter.Items.Add("42 - صيدلية Pharmacy 500 mg");
                costCenter.SelectedIndex = costCenter.Items.Count - 1;
                // activeReport is switched after the selection so that the capture builds a
                // CostCenters request that includes the cost-center identifier.
                type.GetField("activeReport", flags).SetValue(form, "CostCenters");
                var costCenterRequest = (AccountingReportReadRequest)capture.Invoke(form, null);
                // GetValueOrDefault turns a missing identifier into 0, which also fails the check.
                if (costCenterRequest.CostCenterId.GetValueOrDefault() != 42
                    || costCenter.Text != "42 - صيدلية Pharmacy 500 mg")
                {
                    throw new InvalidOperationException(
                        "Native cost-center selection changed the identifier or mixed text.");
                }
            }
        }

        /// <summary>
        /// Passes only when the invoked method throws an ArgumentException or a subclass, which
        /// MethodInfo.Invoke wraps in TargetInvocationException. Any other exception propagates
        /// unchanged, and a capture that returns normally falls through to the failure throw.
        /// </summary>
        private static void AssertInvalidAccountingDate(System.Reflection.MethodInfo capture, Form form)
        {
            try
            {
                capture.Invoke(form, null);
            }
            catch (System.Reflection.TargetInvocationException ex)
                when (ex.InnerException is ArgumentException)
            {
                return;
            }
            throw new InvalidOperationException(
                "Empty or invalid accounting date reached the query boundary.");
        }

        /// <summary>
        /// Runs the template-details check under the Light and then the Dark theme. Long and
        /// mixed-script template names must display unclipped in the read-only details box across
        /// sizes and languages. Template writes must stay disabled and have no effect, and clearing
        /// the selection must hide the details.
        /// </summary>
        private static void VerifyAccountingTemplateDetails()
        {
            // The setting is saved here and restored in finally, so a failing check cannot leave
            // another theme behind.
            string originalTheme = Setings.Default.ThemeMode;
            try
            {
                foreach (var theme in new[] { "Light", "Dark" })
                {
                    // The theme is set before each form is built, so each theme gets its own form
                    // instance.
                    Setings.Default.ThemeMode = theme;
                    using (var form = new AccountingReportsForm("TrialBalance", true))
                    {
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-20000, -20000);
                        form.Show();
                        var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                        var type = typeof(AccountingReportsForm);
                        var choices = (IList)type.GetField("savedTemplateChoices",
                            flags).GetValue(form);
                        var combo = Require<ComboBox>(form, "savedReportTemplates");
                        var frame = Require<AntdUI.Panel>(form, "savedReportTemplatesFrame");
                        var context = Require<AntdUI.Panel>(
                            form, "accountingReportTemplateContext");
                        var details = Require<TextBox>(
                            form, "accountingReportTemplateDetails");
                        // Only a reference to compare against; the test never reads its contents.
                        var raw = new DataTable();
                        raw.Columns.Add("اسم الحساب", typeof(string));
                        raw.Rows.Add("صيدلية Pharma 500 mg");
                        type.GetField("currentTable", flags).SetValue(form, raw);
                        int generation = (int)type.GetField("reportLoadGeneration",
                            flags).GetValue(form);
                        // Sixty wide Latin letters, sixty Arabic letters, and a mixed name with
                        // literal braces test wrapping, direction and brace handling.
                        var templateNames = new[]
                        {
                            new string('W', 60),
                            new string('م', 60),
                            "مُراجعة Pharmacy 500 mg {2026}"
                        };
                        foreach (var templateName in templateNames)
                        {
                            var template = new ReportTemplate
                            {
                                Name = templateName,
                                ReportKey = "TrialBalance"
                            };
                            // The nested choice type is private, so it is built with non-public
                            // binding flags; its arguments are the display text and the template.
                            object choice = Activator.CreateInstance(
                                type.GetNestedType("ReportTemplateChoice", flags),
                                flags, null,
                                new object[] { templateName + " — ميزان المراجعة", template },
                                null);
                            // Both lists are cleared and refilled in step, so index 0 of the
                            // combo, which holds the display text, matches index 0 of the choices,
                            // which holds the object.
                            choices.Clear();
                            combo.Items.Clear();
                            choices.Add(choice);
                            combo.Items.Add(choice.ToString());
                            combo.SelectedIndex = 0;

                            foreach (var size in new[]
                            {
                                new Size(760, 640), new Size(960, 640), new Size(1366, 768)
                            })
                            foreach (var english in new[] { false, true, false })
                            {
                                Prepare(form, size);
                                form.ApplyTemplatePresentation(english);
                                Application.DoEvents();
                                // The line count comes from the last character's line. The line
                                // height is the font height, or the measured gap between the first
                                // two lines if that gap is larger. With a line height of 20 and
                                // the last line starting at 40, the box's client height must be at
                                // least 60 for nothing to be clipped.
                                int lines = details.GetLineFromCharIndex(
                                    details.TextLength) + 1;
                                int lineHeight = details.Font.Height;
                                if (lines > 1)
                                {
                                    lineHeight = Math.Max(lineHeight,
                                        details.GetPositionFromCharIndex(
                                            details.GetFirstCharIndexFromLine(1)).Y
                                        - details.GetPositionFromCharIndex(0).Y);
                                }
                                int lastLine = details.GetPositionFromCharIndex(
                                    Math.Max(0, details.TextLength - 1)).Y;
                                // The details must be visible and inside their parent, contain the
                                // name, and stay read-only and wrapping. The frame, radius and
                                // shadow values and the combo's draw mode must hold. The data
                                // reference, counter and active report must be unchanged.
                                if (!context.Visible
                                    || !details.Text.Contains(templateName)
                                    || !details.AccessibleDescription.Contains(templateName)
                                    || !combo.AccessibleDescription.Contains(templateName)
                                    || template.Name != templateName
                                    || !details.ReadOnly || !details.WordWrap
                                    || details.ClientSize.Height < lastLine + lineHeight
                                    || context.Top < 0
                                    || context.Bottom > context.Parent.ClientSize.Height
                                    || frame.Height < 44
                                    || frame.BorderWidth != 1
                                    || frame.Shadow != 0
                                    || context.Radius != 12
                                    || context.Shadow != 0
                                    || combo.DrawMode != DrawMode.OwnerDrawFixed
                                    || combo.DropDownStyle != ComboBoxStyle.DropDownList
                                    || !ReferenceEquals(raw, type.GetField(
                                        "currentTable", flags).GetValue(form))
                                    || generation != (int)type.GetField(
                                        "reportLoadGeneration", flags).GetValue(form)
                                    || (string)type.GetField("activeReport", flags)
                                        .GetValue(form) != "TrialBalance")
                                {
                                    throw new InvalidOperationException(
                                        "Accounting template details clipped, changed data or loaded a report: "
                                        + size + "; English=" + english);
                                }
                                // Both template write buttons must stay disabled in preview,
                                // whatever the language or size.
                                if (Require<AntdUI.Button>(form, "saveAccountingReportTemplate").Enabled
                                    || Require<AntdUI.Button>(form,
                                        "deleteAccountingReportTemplate").Enabled)
                                {
                                    throw new InvalidOperationException(
                                        "Accounting preview must disable template writes.");
                                }
                            }
                        }
                        // Even a disabled command/button or programmatic call
                        // must not store/delete real templates from a preview.
                        type.GetMethod("SaveCurrentTemplate", flags).Invoke(form, null);
                        // Delete is invoked directly as well, so the check does not depend on the
                        // buttons being disabled.
                        type.GetMethod("DeleteSelectedTemplate", flags).Invoke(form, null);
                        // Clearing the selection must hide the context panel and empty the details
                        // text.
                        combo.SelectedIndex = -1;
                        if (context.Visible || details.TextLength != 0)
                        {
                            throw new InvalidOperationException(
                                "Clearing a saved accounting template must remove its details.");
                        }
                    }
                }
            }
            finally
            {
                // Restores the saved theme even if an exception escaped the loop.
                Setings.Default.ThemeMode = originalTheme;
            }
        }
    }
}
