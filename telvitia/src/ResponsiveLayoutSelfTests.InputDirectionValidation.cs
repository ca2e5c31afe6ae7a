/*
 * Runs self-checks against several WinForms screens of the pharmacy application: the pharmacy
 * profile screen in Arabic and English, report date and numeric input validation, inventory
 * quantity previews, fractional movement summaries, and an asynchronous inventory read flow. Each
 * check builds a real form, drives it through window sizes or input values, and reaches private
 * members by reflection where the behaviour is not public. Every check throws an exception with a
 * diagnostic message at the first mismatch. The only global state touched is the saved theme mode,
 * which is changed and then restored in a finally block. The async check drives tasks by pumping
 * Application.DoEvents until they complete, so continuations posted back to the UI thread can run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using Control = System.Windows.Forms.Control;
using Label = System.Windows.Forms.Label;
using ComboBox = System.Windows.Forms.ComboBox;
using Button = AntdUI.Button;
using TextBox = System.Windows.Forms.TextBox;
using DataGridView = System.Windows.Forms.DataGridView;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Checks the pharmacy profile screen at three window sizes for title, toolbar style, card
        /// placement and field direction, then checks a round trip through the private form reader,
        /// and finally checks a second construction that must show English captions with saving
        /// disabled.
        /// </summary>
        private static void VerifyPharmacyCompanyInputDirection()
        {
            using (var form = new PharmacyCompanyPreview())
            {
                // 760 and 1000 are below the 1180 width tested further down, so the cards must
                // stack there; at 1366 they must sit side by side.
                Size[] sizes = { new Size(760, 600), new Size(1000, 700), new Size(1366, 768) };
                foreach (Size size in sizes)
                {
                    // The form is shown only on the first pass, so the later sizes re-lay out the
                    // same live window.
                    if (size.Width == 760)
                    {
                        form.Show();
                        Application.DoEvents();
                    }

                    Prepare(form, size);
                    Application.DoEvents();
                    if (size.Width == 760)
                    {
                        // At the narrowest width the form is drawn once to an off-screen bitmap,
                        // which forces a full paint pass before the layout is inspected; the image
                        // is then discarded.
                        using (var bitmap = new Bitmap(form.Width, form.Height))
                        {
                            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                        }
                    }

                    var surface = Require<System.Windows.Forms.Panel>(form, "profileSurface");
                    var identityCard = Require<AntdUI.Panel>(surface, "profileIdentityCard");
                    var contactCard = Require<AntdUI.Panel>(surface, "profileContactCard");
                    var toolbar = Require<System.Windows.Forms.Panel>(form, "panelToolbar");
                    var content = Require<System.Windows.Forms.Panel>(form, "panelContent");
                    // Both the window caption and the heading label must equal the exact title, so
                    // any text appended to either one fails the check.
                    if (form.Text != "بيانات الصيدلية" || Require<Label>(form, "lblTitle").Text != "بيانات الصيدلية")
                    {
                        throw new InvalidOperationException("Pharmacy profile title includes an obsolete system/company suffix.");
                    }
                    // The action strip must use the plain surface colour, and the content panel
                    // must never show a horizontal scrollbar; the message reports the viewport,
                    // display rectangle and surface bounds to help locate the overflow.
                    if (toolbar.BackColor != UiTheme.Surface || content.HorizontalScroll.Visible)
                    {
                        throw new InvalidOperationException(
                            "Pharmacy profile has a colored action strip or unnecessary horizontal scrolling at " +
                            size + "; viewport=" + content.ClientSize +
                            ", display=" + content.DisplayRectangle +
                            ", surface=" + surface.Bounds + ".");
                    }
                    // The toolbar's bottom must equal the client height, which keeps it pinned to
                    // the bottom edge at every size, and the two cards must not intersect.
                    if (toolbar.Bottom != form.ClientSize.Height ||
                        identityCard.Bounds.IntersectsWith(contactCard.Bounds))
                    {
                        throw new InvalidOperationException("Pharmacy profile cards or fixed actions overlap at " +
                            size + ".");
                    }
                    // Each footer button must keep a 1-pixel border in the primary colour, a left
                    // icon 18 pixels wide, and a font of at least 9 points.
                    foreach (string name in new[]
                    {
                        "btnToolAdd", "btnToolSave", "btnToolPrint", "btnToolHelp", "btnToolExit"
                    })
                    {
                        var button = Require<AntdUI.Button>(toolbar, name);
                        if (button.BorderWidth != 1f || button.DefaultBorderColor != UiTheme.Primary ||
                            button.IconPosition != TAlignMini.Left ||
                            button.IconSize.Width != 18 || button.Font.SizeInPoints < 9f)
                        {
                            throw new InvalidOperationException(
                                "Pharmacy profile footer action has lost its readable outlined style: " + name);
                        }
                    }
                    // The Arabic screen runs right to left, so the add button must be further
                    // right than exit. For example, Left values of 600 and 20 pass, while equal
                    // values fail.
                    var previousButton = Require<AntdUI.Button>(toolbar, "btnToolAdd");
                    var exitButton = Require<AntdUI.Button>(toolbar, "btnToolExit");
                    if (previousButton.Left <= exitButton.Left)
                    {
                        throw new InvalidOperationException(
                            "Pharmacy profile footer does not begin at the language leading edge at " +
                            size + ".");
                    }
                    // Below 1180 pixels wide, the identity card must end above the contact card
                    // and the content panel must scroll. At wider sizes the identity card must be
                    // to the right of the contact card, on the leading side.
                    if (size.Width < 1180)
                    {
                        if (identityCard.Bottom >= contactCard.Top || !Require<System.Windows.Forms.Panel>(form, "panelContent").AutoScroll)
                        {
                            throw new InvalidOperationException("Pharmacy profile must stack and scroll at " + size + ".");
                        }
                    }
                    else if (identityCard.Left <= contactCard.Left)
                    {
                        throw new InvalidOperationException("Pharmacy profile identity card is on the wrong leading side at " + size + ".");
                    }

                    // At every size, the Arabic name field and the email field must stay inside
                    // their own cards.
                    var nameAr = Require<TextBox>(form, "txtNameAr");
                    RequireInside(identityCard, nameAr, "pharmacy Arabic name " + size);
                    RequireInside(contactCard, Require<Input>(form, "txtEmail"), "pharmacy email " + size);
                }

                // These checks run once, on the final 1366-pixel layout. The Arabic box is
                // compared through its parent container's Left value.
                var arabicName = Require<TextBox>(form, "txtNameAr");
                var englishName = Require<Input>(form, "txtNameEn");
                var email = Require<Input>(form, "txtEmail");
                if (arabicName.Parent.Left <= englishName.Left)
                {
                    throw new InvalidOperationException("Pharmacy profile language fields are not ordered from the leading edge.");
                }
                // The Arabic field must read right to left with right alignment, while the English
                // name and email must read left to right with left alignment.
                if (arabicName.RightToLeft != RightToLeft.Yes || arabicName.TextAlign != HorizontalAlignment.Right ||
                    englishName.RightToLeft != RightToLeft.No || englishName.TextAlign != HorizontalAlignment.Left ||
                    email.RightToLeft != RightToLeft.No || email.TextAlign != HorizontalAlignment.Left)
                {
                    throw new InvalidOperationException("Pharmacy company text fields do not preserve Arabic and LTR input direction.");
                }

                // Mixed Arabic and Latin text, including a dash and a "\n" line break, is written
                // into the fields and then read back through the private ReadFromForm. Invoking it
                // on the preview works only because the preview is a PharmacyCompanyForm instance;
                // otherwise reflection would reject the target.
                arabicName.Text = "صيدلية المهندس — Pharma 500 mg";
                englishName.Text = "Engineer Pharmacy";
                Require<TextBox>(form, "txtInvoiceNotes").Text = "سطر أول\nSecond line";
                var saved = (PharmacyProfile)typeof(PharmacyCompanyForm).GetMethod("ReadFromForm",
                    BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                // The saved profile must hold the text exactly as typed, including the newline
                // inside the invoice notes.
                if (saved.NameAr != arabicName.Text || saved.NameEn != englishName.Text ||
                    saved.InvoiceNotes != "سطر أول\nSecond line")
                {
                    throw new InvalidOperationException("Pharmacy profile AntdUI fields changed saved Arabic or multiline text.");
                }
            }

            // The expectations below show that this construction yields English captions and a
            // disabled Save button.
            using (var form = new PharmacyCompanyForm(true, true))
            {
                form.Show();
                Prepare(form, new Size(1366, 768));
                Application.DoEvents();
                var identityCard = Require<AntdUI.Panel>(form, "profileIdentityCard");
                var contactCard = Require<AntdUI.Panel>(form, "profileContactCard");
                var saveButton = Require<AntdUI.Button>(form, "btnToolSave");
                var previousButton = Require<AntdUI.Button>(form, "btnToolAdd");
                var exitButton = Require<AntdUI.Button>(form, "btnToolExit");
                // Exact English texts are required for the caption, title, section heading and
                // field label. Save must be disabled but must still carry its accessible name.
                if (form.Text != "Pharmacy profile" ||
                    Require<Label>(form, "lblTitle").Text != "Pharmacy profile" ||
                    Require<Label>(form, "profileIdentityHeading").Text != "Identity and registration" ||
                    Require<Label>(form, "lblNameEn").Text != "English name" ||
                    saveButton.Text != "Save" || saveButton.Enabled ||
                    saveButton.AccessibleName != "Save pharmacy profile")
                {
                    throw new InvalidOperationException("Pharmacy profile English preview is incomplete or permits persistence.");
                }
                // In English the leading edge is the left: the identity card is left of the
                // contact card, add is left of exit, and the Save icon moves to the right.
                if (identityCard.Left >= contactCard.Left ||
                    previousButton.Left >= exitButton.Left ||
                    saveButton.IconPosition != TAlignMini.Right)
                {
                    throw new InvalidOperationException("Pharmacy profile English layout does not start at the left leading edge.");
                }
                // Switching the interface language must not flip the Arabic field's direction. The
                // preview must also show the fixed fixture names.
                var preservedArabicName = Require<TextBox>(form, "txtNameAr");
                var preservedEnglishName = Require<Input>(form, "txtNameEn");
                if (preservedArabicName.RightToLeft != RightToLeft.Yes ||
                    preservedArabicName.TextAlign != HorizontalAlignment.Right ||
                    preservedEnglishName.RightToLeft != RightToLeft.No ||
                    preservedEnglishName.TextAlign != HorizontalAlignment.Left ||
                    preservedArabicName.Text != "صيدلية المهندس" ||
                    preservedEnglishName.Text != "Engineer Pharmacy")
                {
                    throw new InvalidOperationException("Pharmacy profile preview changed field direction or fixture values.");
                }
            }
        }

        /// <summary>
        /// A range that starts and ends on the same day is valid, and so is a forward range. An end
        /// one day before the start, such as today to yesterday, must be rejected.
        /// </summary>
        private static void VerifyOperationalReportDateValidation()
        {
            DateTime today = DateTime.Today;
            if (!OperationalReportCatalog.IsValidDateRange(today, today) ||
                !OperationalReportCatalog.IsValidDateRange(today, today.AddDays(1)) ||
                OperationalReportCatalog.IsValidDateRange(today, today.AddDays(-1)))
            {
                throw new InvalidOperationException("Operational report date validation accepts an invalid period.");
            }
        }

        /// <summary>
        /// Checks the inventory report's date-range check and its non-negative parser for both a
        /// WinForms TextBox and an AntdUI Input, then checks the per-operation quantity rules.
        /// </summary>
        private static void VerifyInventoryReportInputValidation()
        {
            using (var form = new InventoryDataFormProbe())
            using (var text = new System.Windows.Forms.TextBox { Text = "0" })
            {
                // The same-day range must be accepted and a reversed range rejected, matching the
                // operational report rule.
                if (!form.IsDateRangeAccepted(DateTime.Today, DateTime.Today) ||
                    form.IsDateRangeAccepted(DateTime.Today, DateTime.Today.AddDays(-1)))
                {
                    throw new InvalidOperationException("Inventory report date-range validation accepts an invalid interval.");
                }
                // Zero is a valid boundary value and must come back unchanged. Negative input must
                // throw InvalidOperationException; any other exception type escapes the self-test
                // instead of setting the flag.
                if (form.ParseNonNegative(text, "حد الاختبار") != 0)
                {
                    throw new InvalidOperationException("Inventory report non-negative parser changed a valid zero value.");
                }
                text.Text = "-1";
                bool rejected = false;
                try { form.ParseNonNegative(text, "حد الاختبار"); }
                catch (InvalidOperationException) { rejected = true; }
                if (!rejected)
                {
                    throw new InvalidOperationException("Inventory report non-negative parser accepted a negative value.");
                }
                // The same parser is fed an AntdUI Input: "30" must give 30 and "-1" must throw.
                using (var input = new Input())
                {
                    input.Text = "30";
                    if (form.ParseNonNegative(input, "أيام الركود") != 30)
                    {
                        throw new InvalidOperationException("Inventory report parser changed an AntdUI numeric input.");
                    }
                    input.Text = "-1";
                    rejected = false;
                    try { form.ParseNonNegative(input, "أيام الركود"); }
                    catch (InvalidOperationException) { rejected = true; }
                    if (!rejected)
                    {
                        throw new InvalidOperationException("Inventory report parser accepted a negative AntdUI input.");
                    }
                }
                // Opening stock accepts 0 and a receipt accepts 1, but a receipt rejects 0; an
                // adjustment and an issue both reject -1.
                if (!InventoryOperationForm.IsLocallyValidQuantity(InventoryOperationMode.OpeningStock, 0) ||
                    InventoryOperationForm.IsLocallyValidQuantity(InventoryOperationMode.Adjustment, -1) ||
                    !InventoryOperationForm.IsLocallyValidQuantity(InventoryOperationMode.Receipt, 1) ||
                    InventoryOperationForm.IsLocallyValidQuantity(InventoryOperationMode.Receipt, 0) ||
                    InventoryOperationForm.IsLocallyValidQuantity(InventoryOperationMode.Issue, -1))
                {
                    throw new InvalidOperationException("Inventory operation input validation does not preserve the operation quantity rules.");
                }
            }
        }

        /// <summary>
        /// Checks that the receipt preview reports a storage limit instead of wrapping an
        /// overflowing balance, and that it recovers for a normal quantity afterwards.
        /// </summary>
        private static void VerifyInventoryQuantityPreview()
        {
            using (var form = new InventoryOperationForm(InventoryOperationMode.Receipt, false))
            {
                var input = (Control)Require<Input>(form, "inventoryOperationQuantity");
                // The private balance is set to int.MaxValue, so a quantity of 1 would wrap
                // 2147483647 + 1 to -2147483648 in unchecked Int32 arithmetic. The preview must
                // show the limit message rather than a negative-stock warning.
                typeof(InventoryOperationForm).GetField("currentValue",
                    BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, int.MaxValue);
                var preview = (Label)typeof(InventoryOperationForm).GetField("preview",
                    BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

                input.Text = "1";
                if (!preview.Text.Contains("حد تخزين الكمية"))
                {
                    throw new Exception("Receipt preview wraps an overflowing balance into a negative-stock warning.");
                }

                // With a balance of 10 and a quantity of 5, the preview must contain 15 and 5,
                // formatted with N0 under the current culture.
                typeof(InventoryOperationForm).GetField("currentValue",
                    BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, 10);
                input.Text = "5";
                if (!preview.Text.Contains((10 + 5).ToString("N0")) || !preview.Text.Contains(5.ToString("N0")))
                {
                    throw new Exception("Receipt preview does not recover after a quantity-limit error.");
                }
            }
        }

        /// <summary>
        /// Checks the movement summary totals, three-decimal quantity cells, two-decimal money
        /// cells and large totals in every combination of theme and direction.
        /// </summary>
        private static void VerifyInventoryFractionalMovementSummary()
        {
            // The user's saved theme is captured so the finally block can restore it whatever
            // happens.
            string original = Properties.Setings.Default.ThemeMode;
            try
            {
                // There are four passes: Light and Dark, each with right-to-left and left-to-right
                // layout.
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = theme;
                    foreach (bool ltr in new[] { false, true })
                    {
                        using (var form = new InventoryMovementForm(false))
                        {
                            form.ApplyPresentation(ltr);
                            // Incoming sums to 0.25+0.25+0.5+1.25 = 2.25, outgoing to
                            // 0+0.001+0.499+1.25 = 1.75, and net to 0.25+0.249+0.001+0 = 0.5. The
                            // all-NULL row must add nothing.
                            var table = new DataTable();
                            foreach (string name in new[] { "الوارد", "الصادر", "صافي الحركة", "تكلفة الوحدة", "سعر الوحدة" })
                            {
                                table.Columns.Add(name, typeof(decimal));
                            }
                            table.Rows.Add(0.25m, 0m, 0.25m, 1.25m, 2.50m);
                            table.Rows.Add(0.25m, 0.001m, 0.249m, 1.25m, 2.50m);
                            table.Rows.Add(0.5m, 0.499m, 0.001m, 1.25m, 2.50m);
                            table.Rows.Add(1.25m, 1.25m, 0m, 1.25m, 2.50m);
                            table.Rows.Add(DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);
                            // This column is added after the rows exist, so it is DBNull
                            // everywhere except row 1, which gets 0.125.
                            table.Columns.Add("الرصيد قبل", typeof(decimal));
                            table.Rows[1]["الرصيد قبل"] = 0.125m;
                            form.PresentMovementTable(table, null);
                            Prepare(form, new Size(960, 640));

                            // The value labels are gathered from every summary card. Exactly four
                            // are expected; the entries at index 1, 2 and 3 must be incoming,
                            // outgoing and net, formatted with up to three decimals.
                            var summary = Require<FlowLayoutPanel>(form, "inventoryDataSummary");
                            string[] totals = summary.Controls.Cast<Control>()
                                .SelectMany(card => card.Controls.Cast<Control>())
                                .OfType<Label>()
                                .Where(label => label.Name == "inventoryMetricValue")
                                .Select(label => label.Text)
                                .ToArray();
                            if (totals.Length != 4 ||
                                totals[1] != 2.25m.ToString("#,##0.###") ||
                                totals[2] != 1.75m.ToString("#,##0.###") ||
                                totals[3] != 0.5m.ToString("#,##0.###"))
                            {
                                throw new Exception("Fractional movement incoming/outgoing/net summary rounds individual rows or NULL.");
                            }
                            // The 0.001 outgoing cell must keep three decimals, while the
                            // unit-cost money column keeps its own N2 format.
                            var grid = Require<DataGridView>(form, "inventoryDataGrid");
                            if (Convert.ToString(grid.Rows[1].Cells["الصادر"].FormattedValue) != 0.001m.ToString("#,##0.###") ||
                                grid.Columns["تكلفة الوحدة"].DefaultCellStyle.Format != "N2")
                            {
                                throw new Exception("Quantity scale or independent money format was lost.");
                            }

                            // Reapplying the theme must not replace the quantity format. For
                            // example, a two-decimal format would show 0.125 as 0.13.
                            UiTheme.Apply(form);
                            if (Convert.ToString(grid.Rows[1].Cells["الرصيد قبل"].FormattedValue) != 0.125m.ToString("#,##0.###"))
                            {
                                throw new Exception("Theme reapplication rounded fractional stock balance.");
                            }
                            // Flipping direction must keep the three-decimal quantity format on
                            // the quantity columns.
                            form.ApplyPresentation(!ltr);
                            if (grid.Columns["الصادر"].DefaultCellStyle.Format != "#,##0.###")
                            {
                                throw new Exception("Direction change lost fractional quantity formatting.");
                            }

                            // Two rows of 2,000,000,000 push incoming to 4,000,000,002.25 and net
                            // to 4,000,000,000.5. Both exceed Int32.MaxValue (2,147,483,647), so
                            // the totals must not be summed as int.
                            table.Rows.Add(2000000000m, 0m, 2000000000m, 1.25m, 2.50m);
                            table.Rows.Add(2000000000m, 0m, 2000000000m, 1.25m, 2.50m);
                            form.PresentMovementTable(table, null);
                            totals = summary.Controls.Cast<Control>()
                                .SelectMany(card => card.Controls.Cast<Control>())
                                .OfType<Label>()
                                .Where(label => label.Name == "inventoryMetricValue")
                                .Select(label => label.Text)
                                .ToArray();
                            if (totals[1] != 4000000002.25m.ToString("#,##0.###") ||
                                totals[3] != 4000000000.5m.ToString("#,##0.###"))
                            {
                                throw new Exception("Movement totals retain Int32 overflow limit.");
                            }
                        }
                    }
                }
            }
            finally { Properties.Setings.Default.ThemeMode = original; }
            // The pass line is printed only after all four theme and direction passes succeed.
            Console.WriteLine("PASS fractional movement summaries: exact incoming/outgoing/net, NULL, three-decimal cells, money unchanged, large totals, both themes and directions; mock data only.");
        }

        /// <summary>
        /// Drives the inventory screen's async balance read with a probe whose reads stay pending
        /// until the test completes them. It checks message-loop responsiveness, cancellation,
        /// out-of-order results, failure, retry, changed context and dispose, then checks the typed
        /// movement projection.
        /// </summary>
        private static void VerifyInventoryAsyncScreen()
        {
            using (var form = new InventoryOperationForm(InventoryOperationMode.Receipt, false))
            {
                form.Show();
                Application.DoEvents();
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                Type type = typeof(InventoryOperationForm);
                // The probe keeps a pending result and the cancellation token for each medicine
                // key. The test completes those results by hand to control the order in which
                // reads finish.
                var probe = new InventoryScreenReadProbe();
                // The session's delegate reads this captured local each time it runs, so setting
                // it to false later simulates a context change while a read is in flight.
                bool context = true;
                var session = new InventoryPostingSession(
                    new InventoryContextProbe(),
                    new OperationActor { UserName = "original-user", UserRole = "original-role" },
                    () => context,
                    null,
                    probe);
                // The session and the async-read switch are injected into private fields, because
                // the form is built without them.
                type.GetField("pendingInventorySession", flags).SetValue(form, session);
                type.GetField("inventoryAsyncReads", flags).SetValue(form, true);
                // Medicines A and B are given balances of 10 and 20 for the reads that follow.
                var medicines = new DataTable();
                medicines.Columns.Add("MedName");
                medicines.Columns.Add("DisplayName");
                medicines.Columns.Add("MedQty", typeof(int));
                medicines.Rows.Add("A", "الصنف الأول", 10);
                medicines.Rows.Add("B", "باراسيتامول 500 mg", 20);
                type.GetMethod("SetMedicineOptions", flags).Invoke(form, new object[] { medicines });
                var picker = Require<ComboBox>(form, "inventoryOperationMedicine");
                picker.SelectedValue = "A";
                // The first read must return an incomplete task instead of blocking, and commit
                // must stay disabled until a balance arrives.
                Task first = form.RefreshInventorySnapshotAsync(false);
                if (first.IsCompleted || Require<Button>(form, "inventoryOperationCommit").Enabled)
                {
                    throw new Exception("Read blocks UI or allows commit before balance.");
                }

                // BeginInvoke queues a message, and DoEvents must run it while the read is
                // pending, which proves the UI thread is free.
                bool processed = false;
                form.BeginInvoke(new Action(() => { processed = true; }));
                Application.DoEvents();
                if (!processed) { throw new Exception("Pending read blocks message loop."); }
                // Selecting B and starting a second read must cancel A's token.
                picker.SelectedValue = "B";
                Task second = form.RefreshInventorySnapshotAsync(false);
                if (!probe.Tokens["A"].IsCancellationRequested) { throw new Exception("Previous read is not cancelled."); }
                // B finishes first with 20 and A finishes late with 99. The balance must stay at
                // 20, so the superseded result is ignored. Each loop pumps messages with 1 ms
                // sleeps until the task completes, and GetResult rethrows any fault.
                probe.Pending["B"].SetResult(new InventoryOperationReadSnapshot("B", 20,
                    Array.Empty<InventoryMovementReadRow>()));
                while (!second.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
                second.GetAwaiter().GetResult();
                probe.Pending["A"].SetResult(new InventoryOperationReadSnapshot("A", 99,
                    Array.Empty<InventoryMovementReadRow>()));
                while (!first.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
                first.GetAwaiter().GetResult();
                if ((int)type.GetField("currentValue", flags).GetValue(form) != 20)
                {
                    throw new Exception("Obsolete response replaced current medicine balance.");
                }

                // While a fresh read is pending, the balance must drop to 0 and no summary control
                // may still show the old 20.
                Task failure = form.RefreshInventorySnapshotAsync(false);
                var summary = Require<FlowLayoutPanel>(form, "inventoryDataSummary");
                if ((int)type.GetField("currentValue", flags).GetValue(form) != 0 ||
                    summary.Controls.Cast<Control>().SelectMany(card => card.Controls.Cast<Control>())
                        .Any(control => control.Text == "20"))
                {
                    throw new Exception("Pending read exposes the previous stock summary.");
                }
                // A failed read must end its task without throwing, and it must leave both commit
                // and the private ready flag off.
                probe.Pending["B"].SetException(new InvalidOperationException("Simulated read failure"));
                while (!failure.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
                failure.GetAwaiter().GetResult();
                if (Require<Button>(form, "inventoryOperationCommit").Enabled ||
                    (bool)type.GetField("inventoryReadReady", flags).GetValue(form))
                {
                    throw new Exception("Failed balance read enables commit.");
                }

                // A successful retry must re-enable commit and restore the balance of 20.
                Task retry = form.RefreshInventorySnapshotAsync(false);
                probe.Pending["B"].SetResult(new InventoryOperationReadSnapshot("B", 20,
                    Array.Empty<InventoryMovementReadRow>()));
                while (!retry.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
                retry.GetAwaiter().GetResult();
                if (!Require<Button>(form, "inventoryOperationCommit").Enabled ||
                    (int)type.GetField("currentValue", flags).GetValue(form) != 20)
                {
                    throw new Exception("Successful balance retry does not restore availability.");
                }
                // The status label must no longer hold the Arabic failure wording or an accessible
                // description from the failed read.
                if (Require<Label>(form, "inventoryDataStatus").Text.Contains("تعذر") ||
                    !string.IsNullOrEmpty(Require<Label>(form, "inventoryDataStatus").AccessibleDescription))
                {
                    throw new Exception("Successful read retry leaves a stale failure message.");
                }

                // The context turns false before the read completes, so the result of 88 arrives
                // for a changed context and must not enable commit.
                Task staleRead = form.RefreshInventorySnapshotAsync(false);
                context = false;
                probe.Pending["B"].SetResult(new InventoryOperationReadSnapshot("B", 88,
                    Array.Empty<InventoryMovementReadRow>()));
                while (!staleRead.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
                staleRead.GetAwaiter().GetResult();
                if (Require<Button>(form, "inventoryOperationCommit").Enabled ||
                    (bool)type.GetField("inventoryReadReady", flags).GetValue(form))
                {
                    throw new Exception("Changed context allowed commit.");
                }
                // Disposing the form while a read is pending must cancel that read. Completing the
                // read after dispose must still finish the task without an exception.
                context = true;
                Task disposeTask = form.RefreshInventorySnapshotAsync(false);
                form.Dispose();
                if (!probe.Tokens["B"].IsCancellationRequested)
                {
                    throw new Exception("Disposed screen kept read active.");
                }
                probe.Pending["B"].SetResult(new InventoryOperationReadSnapshot("B", 77,
                    Array.Empty<InventoryMovementReadRow>()));
                while (!disposeTask.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
                disposeTask.GetAwaiter().GetResult();
            }

            // A raw movement row with quantity -2, balance 8, unit cost 1.25, several null fields
            // and an Arabic note is projected through the static table builder.
            var raw = new InventoryMovementReadRow(DateTime.Today, "باراسيتامول 500 mg",
                null, null, -2m, null, 8m, 1.25m, null, null, "ملاحظة عربية");
            var snapshot = new InventoryOperationReadSnapshot("باراسيتامول 500 mg", 8,
                new List<InventoryMovementReadRow> { raw });
            DataTable display = InventoryOperationForm.InventoryMovementTable(snapshot);
            // The projection must have 13 columns, show the -2 quantity as 2 at index 5, turn
            // nulls into DBNull at indexes 2 and 7, and keep the Arabic note at index 12.
            if (display.Columns.Count != 13 || (decimal)display.Rows[0][5] != 2m ||
                display.Rows[0][2] != DBNull.Value || display.Rows[0][7] != DBNull.Value ||
                (string)display.Rows[0][12] != "ملاحظة عربية")
            {
                throw new Exception("Typed movement display lost quantity/null/Arabic.");
            }
            // The pass line is printed only after every async step and the projection check
            // succeed.
            Console.WriteLine("PASS async inventory screen: message loop, cancellation, out-of-order result, changed context, dispose and Arabic/null projection; no SQL.");
        }
    }
}
