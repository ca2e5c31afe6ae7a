/*
 * Builds a right-to-left sample window of the shared desktop components and runs a self-check that
 * renders it and asserts on its controls, icons, calendar localization and settings layout.
 * AntdComponentsForm stacks a heading, a card of four labelled editors, an invoice table bound to
 * a DataTable, an icon button gallery and a status line into a scrollable single-column table.
 * AntdComponentChecks.Run saves the theme and font settings, runs the calendar and asset checks,
 * then renders this form and SettingsForm to PNG files under the evidence directory for the Light
 * and Dark themes. Every check goes through Require, which throws on the first false condition,
 * and the finally block restores the saved settings whether or not a check failed.
 */
using System.Linq;

namespace telvitia {
    /// <summary>
    /// Sample window whose controls are found by Name in the checks below, so renaming any named
    /// control here breaks those lookups.
    /// </summary>
    internal sealed class AntdComponentsForm : System.Windows.Forms.Form {
        /// <summary>
        /// Layout is mirrored for right-to-left text, and DPI scaling uses a 96-dpi baseline, so
        /// the fixed pixel sizes below scale with the display.
        /// </summary>
        internal AntdComponentsForm() { Text = "دليل المكونات — AntdUI وOutlined"; Name = "AntdComponentsForm"; ClientSize = new System.Drawing.Size(960, 640); MinimumSize = new System.Drawing.Size(640, 480); AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi; AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F); RightToLeft = System.Windows.Forms.RightToLeft.Yes; RightToLeftLayout = true; Font = AppFonts.Create(10F);
            // Root sizes itself to its rows and docks to the top inside the scroll host. The rows
            // total 45+274+180+160+42 = 701 px, plus 32 px of padding, which is taller than the
            // 640 px client height, so the host shows a scroll bar.
            var root = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true, Padding = new System.Windows.Forms.Padding(16), ColumnCount = 1, RowCount = 5 };
            root.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 45F));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 274F));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 180F));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 160F));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 42F));
            // AutoScroll on this host is what lets the oversized root be reached, because root is
            // AutoSize rather than filling the window.
            var scrollHost = new AntdUI.Panel { Name = "componentsScrollHost", Dock = System.Windows.Forms.DockStyle.Fill, AutoScroll = true, Padding = System.Windows.Forms.Padding.Empty, Margin = System.Windows.Forms.Padding.Empty };
            scrollHost.Controls.Add(root); Controls.Add(scrollHost);
            root.Controls.Add(new System.Windows.Forms.Label { Text = "تصميم موحد • بيانات تجريبية", Dock = System.Windows.Forms.DockStyle.Fill, Font = AppFonts.Create(16F, System.Drawing.FontStyle.Bold), TextAlign = System.Drawing.ContentAlignment.MiddleRight }, 0, 0);
            var numericCard = DesktopComponents.Card("sampleCard");
            numericCard.Dock = System.Windows.Forms.DockStyle.Fill;
            // Two columns: a fixed 110 px label column and an editor column taking the rest. The
            // four rows share the card height at 25% each, one row per AddField call.
            var fields = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 2, RowCount = 4, RightToLeft = System.Windows.Forms.RightToLeft.Yes }; fields.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 110F)); fields.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F)); for (var i = 0; i < 4; i++) fields.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            var arabicInput = new System.Windows.Forms.TextBox { Name = "antdArabicInput", AccessibleName = "اسم الدواء", Text = "باراسيتامول 500 mg" };
            // Editor stays a native TextBox wrapped in a frame, and Run requires antdArabicInput
            // to still be a TextBox and its frame to be at least 44 px tall.
            AddField(fields, "الدواء", DesktopComponents.NativeTextFrame(arabicInput, "antdArabicInputFrame", false), 0);
            var arabicSelect = new NativeThemedSelect { Name = "antdArabicSelect", AccessibleName = "اختيار الدواء", DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
            // SelectedIndex is set only after the items are added, because a ComboBox throws
            // ArgumentOutOfRangeException for index 0 on an empty list.
            arabicSelect.Items.AddRange(new object[] { "باراسيتامول 500 mg", "مُستَلزمات طِبّية" }); arabicSelect.SelectedIndex = 0;
            AddField(fields, "الاختيار", DesktopComponents.NativeSelectFrame(arabicSelect, "antdArabicSelectFrame", "اختيار الدواء", true, false), 1);
            // Three-decimal quantity sample; 1.250m keeps its scale, so a display that trims
            // trailing zeros would show a different string.
            AddField(fields, "الكمية", DesktopComponents.Quantity("antdQuantity", "الكمية", 1.250m), 2);
            AddField(fields, "التاريخ", DesktopComponents.DatePicker("antdArabicDate", "التاريخ", new System.DateTime(2026, 9, 23)), 3);
            numericCard.Controls.Add(fields);
            root.Controls.Add(numericCard, 0, 1);
            var table = DesktopComponents.Table("antdInvoiceTable", "جدول فاتورة تجريبية");
            ((System.Windows.Forms.Control)table).Dock = System.Windows.Forms.DockStyle.Fill; table.Columns = new AntdUI.ColumnCollection { new AntdUI.Column("Name", "الصنف", AntdUI.ColumnAlign.Center) { Width = "fill" }, new AntdUI.Column("Qty", "الكمية", AntdUI.ColumnAlign.Center) { Width = "90" }, new AntdUI.Column("Amount", "الإجمالي", AntdUI.ColumnAlign.Center) { Width = "120" } };
            // Quantities and amounts are typed decimal so the table receives exact values instead
            // of strings.
            var invoiceRows = new System.Data.DataTable(); invoiceRows.Columns.Add("Name", typeof(string)); invoiceRows.Columns.Add("Qty", typeof(decimal)); invoiceRows.Columns.Add("Amount", typeof(decimal));
            invoiceRows.Rows.Add("باراسيتامول 500 mg", 1.250m, 1250.50m); invoiceRows.Rows.Add("مُستَلزمات طِبّية", 2m, 850m);
            table.DataSource = invoiceRows;
            root.Controls.Add(table, 0, 2);
            var gallery = new System.Windows.Forms.FlowLayoutPanel { Name = "outlinedGallery", Dock = System.Windows.Forms.DockStyle.Fill, AutoScroll = true, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft, WrapContents = true };
            // Every AppIcon value needs an entry here, because the gallery loop indexes this
            // dictionary by each enum value and would throw KeyNotFoundException on a missing one.
            var names = new System.Collections.Generic.Dictionary<AppIcon, string> { { AppIcon.Save, "حفظ" }, { AppIcon.Search, "بحث" }, { AppIcon.Print, "طباعة" }, { AppIcon.Sale, "بيع" }, { AppIcon.Settings, "إعدادات" }, { AppIcon.Medicine, "دواء" }, { AppIcon.Dashboard, "الرئيسية" }, { AppIcon.Currency, "عملة" }, { AppIcon.Language, "لغة" }, { AppIcon.Compliance, "معايير" }, { AppIcon.Database, "بيانات" }, { AppIcon.Report, "تقرير" }, { AppIcon.Back, "رجوع" }, { AppIcon.Forward, "تقدم" }, { AppIcon.Close, "إغلاق" }, { AppIcon.Confirm, "تأكيد" }, { AppIcon.Delete, "حذف" }, { AppIcon.Add, "إضافة" }, { AppIcon.Refresh, "تحديث" }, { AppIcon.Dark, "داكن" }, { AppIcon.Light, "فاتح" }, { AppIcon.User, "مستخدم" }, { AppIcon.Logout, "خروج" }, { AppIcon.Fullscreen, "ملء الشاشة" }, { AppIcon.FullscreenExit, "استعادة الشاشة" } };
            // Created before the gallery loop so each button's click lambda can capture it and
            // rewrite its text.
            var status = new System.Windows.Forms.Label { Name = "previewStatus", Text = "الحقول الأصلية محفوظة لحين اجتياز العربية. الأزرار تجريبية فقط.", Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleRight };
            // One button per AppIcon value, with Save the only one given true as the last
            // argument. A click only changes the status text from the sender's AccessibleName, and
            // Run requires every gallery button to have a non-empty AccessibleName.
            foreach (AppIcon icon in System.Enum.GetValues(typeof(AppIcon))) { var button = DesktopComponents.Action("icon_" + icon, names[icon], icon, icon == AppIcon.Save); button.Click += (s, e) => status.Text = "معاينة: " + ((System.Windows.Forms.Control)s).AccessibleName + " — دون حفظ بيانات"; gallery.Controls.Add(button); }
            root.Controls.Add(gallery, 0, 3);
            root.Controls.Add(status, 0, 4);
            // Theme is applied after the whole tree is built. The colours assigned a few lines
            // below come later and so override whatever it set on root, fields and gallery.
            UiTheme.Apply(this);
            // On each text change the content direction is reapplied, passing true only when the
            // form itself is left-to-right.
            arabicInput.TextChanged += (s, e) => UiDirection.ApplyContentDirection(arabicInput, RightToLeft == System.Windows.Forms.RightToLeft.No);
            arabicSelect.TextChanged += (s, e) => UiDirection.ApplyContentDirection(arabicSelect, RightToLeft == System.Windows.Forms.RightToLeft.No);
            root.BackColor = UiTheme.Background; fields.BackColor = UiTheme.Surface; gallery.BackColor = UiTheme.Background;
            // Heading and status labels are switched to left-to-right reading order, yet keep
            // MiddleRight alignment so they still sit on the right edge.
            foreach (System.Windows.Forms.Control control in root.Controls) if (control is System.Windows.Forms.Label label) { label.ForeColor = UiTheme.Text; label.RightToLeft = System.Windows.Forms.RightToLeft.No; }
            // Same treatment for the four field captions created by AddField.
            foreach (System.Windows.Forms.Control control in fields.Controls) if (control is System.Windows.Forms.Label label) { label.ForeColor = UiTheme.Text; label.RightToLeft = System.Windows.Forms.RightToLeft.No; }
        }

        /// <summary>
        /// Places a caption in column 0 and the editor in column 1 of the given row. TabIndex
        /// equals the row, so Tab moves through rows 0 to 3 in order, and the 6 px margin separates
        /// the editor from the caption.
        /// </summary>
        private static void AddField(System.Windows.Forms.TableLayoutPanel panel, string title, System.Windows.Forms.Control field, int row)
        {
            panel.Controls.Add(new System.Windows.Forms.Label { Text = title, Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleRight }, 0, row);
            field.Dock = System.Windows.Forms.DockStyle.Fill; field.Margin = new System.Windows.Forms.Padding(6); field.TabIndex = row; panel.Controls.Add(field, 1, row);
        }
    }

    internal static class AntdComponentChecks {
        /// <summary>
        /// Runs every check in order and throws InvalidOperationException on the first failure. The
        /// catch writes the message to stderr and rethrows, and the finally restores the theme and
        /// font settings and reinitializes fonts with the saved family.
        /// </summary>
        internal static void Run(string evidenceDirectory) {
            // CreateDirectory does nothing when the folder already exists, so repeated runs
            // overwrite the PNG files in place.
            System.IO.Directory.CreateDirectory(evidenceDirectory);
            // Both settings are changed below and must be captured before the try so the finally
            // can put them back.
            var savedTheme = telvitia.Properties.Setings.Default.ThemeMode;
            var savedFont = telvitia.Properties.Setings.Default.UiFontFamily;
            try {
                VerifyCalendarLocalization();
                VerifyLegacyVisualAssetsRemoved();
                // Fixes the font family for the whole run so renders do not depend on the user's
                // saved choice.
                telvitia.Properties.Setings.Default.UiFontFamily = "IBM Plex Sans Arabic"; AppFonts.Initialize("IBM Plex Sans Arabic");
                // Each icon is rasterized unmirrored in black at 16, 20 and 24 px, and each bitmap
                // is disposed after its check.
                foreach (AppIcon icon in System.Enum.GetValues(typeof(AppIcon))) foreach (var size in new[] { 16, 20, 24 }) using (var bmp = AntdUI.SvgExtend.SvgToBmp(OutlinedIcons.Svg(icon, false), size, size, System.Drawing.Color.Black)) {
                    // Size must match the request exactly. The scan stops at the first pixel with
                    // non-zero alpha: the inner break ends a column and the outer condition !all
                    // ends the loop, so only a fully transparent bitmap fails.
                    Require(bmp != null && bmp.Width == size && bmp.Height == size, "Icon cannot render: " + icon); var all = false; for (int i = 0; i < size && !all; i++) for (int j = 0; j < size; j++) if (bmp.GetPixel(i, j).A > 0) { all = true; break; } Require(all, "Icon rendered empty: " + icon);
                }
                // Mirroring is expected to turn Back into the unmirrored Forward shape, while
                // Print must come out identical mirrored or not.
                Require(OutlinedIcons.Svg(AppIcon.Back, true) == OutlinedIcons.Svg(AppIcon.Forward, false), "Directional icon mapping is wrong."); Require(OutlinedIcons.Svg(AppIcon.Print, true) == OutlinedIcons.Svg(AppIcon.Print, false), "Non-directional icon was mirrored.");
                foreach (var theme in new[] { "Light", "Dark" }) {
                    // Theme setting changes before the form is built; the check after rendering
                    // confirms AntdUI.Config.IsDark agrees with it.
                    telvitia.Properties.Setings.Default.ThemeMode = theme;
                    using (var form = new AntdComponentsForm()) {
                        Render(form, new System.Drawing.Size(960, 640), System.IO.Path.Combine(evidenceDirectory, "components-" + theme + ".png"));
                        Require(AntdUI.Config.IsDark == (theme == "Dark"), "Theme not synchronized.");
                        Require(form.Controls.Find("antdArabicInput", true).Single() is System.Windows.Forms.TextBox, "Arabic editor lost the accepted native bidi fallback."); Require(form.Controls.Find("antdArabicSelect", true).Single() is System.Windows.Forms.ComboBox, "Arabic selector lost the accepted native bidi fallback."); Require(form.Controls.Find("antdQuantity", true).Single() is AntdUI.InputNumber, "Quantity editor is not the real AntdUI InputNumber."); Require(form.Controls.Find("antdInvoiceTable", true).Single() is AntdUI.Table, "Invoice grid is not the real AntdUI Table.");
                        // Each of the four editors, or its frame, must be at least 44 px tall
                        // after rendering at 960x640.
                        foreach (var name in new[] { "antdArabicInputFrame", "antdArabicSelectFrame", "antdQuantity", "antdArabicDate" }) Require(form.Controls.Find(name, true).Single().Height >= 44, "Component guide compressed its input: " + name);
                        // Standalone probe from the same input factory, disposed at the end of the
                        // block and not added to the form.
                        using (var sized = DesktopComponents.Input("sizingProbe", "اسم الدواء", "باراسيتامول 500 mg")) {
                            Require(sized.Height >= 44 && sized.Width >= 140, "Shared input factory returned an unusable initial size.");
                            // Raising Height to 60 must give a Radius of exactly 9 and leave the
                            // text untouched.
                            sized.Height = 60; Require(sized.Radius == 9 && sized.Text == "باراسيتامول 500 mg", "Input resize lost its proportional radius or text.");
                        }
                        // Rendering must not alter the editor's stored text.
                        Require(form.Controls.Find("antdArabicInput", true).Single().Text == "باراسيتامول 500 mg", "Rendering changed stored text.");
                        ComponentMixedTextSelfTests.Verify(form, evidenceDirectory, theme);
                        // Walks the gallery recursively and requires exactly one AntdUI.Button per
                        // AppIcon value, each with an accessible name.
                        var buttons = Descendants(form.Controls.Find("outlinedGallery", true).Single()).OfType<AntdUI.Button>().ToArray(); Require(buttons.Length == System.Enum.GetValues(typeof(AppIcon)).Length && buttons.All(button => !string.IsNullOrEmpty(button.AccessibleName)), "Icon gallery/accessibility incomplete.");
                    }
                    using (var settings = new SettingsForm(true, true)) {
                        var cards = (ThemedCardFlowPanel)settings.Controls.Find("antdSettingsCards", true).Single();
                        // Requires exactly 13 cards, including the sales shortcut, accessibility
                        // and invoice header cards. At each of the four widths, each card must be
                        // wider than 180 px and no wider than the panel, and every pair must not
                        // overlap: 13 cards give 78 pairs per width.
                        Require(cards.Controls.Find("antdCard_sales-shortcuts", false).Length == 1, "Sales shortcut settings card is missing."); Require(cards.Controls.Count == 13 && cards.Controls.Find("antdCard_accessibility", false).Length == 1 && cards.Controls.Find("antdCard_invoice-headers", false).Length == 1, "Settings must expose thirteen cards including accessibility and invoice headers, without QA tools."); foreach (var width in new[] { 360, 760, 960, 1366 }) { Render(settings, new System.Drawing.Size(width, 640), System.IO.Path.Combine(evidenceDirectory, "settings-" + theme + "-" + width + ".png")); foreach (System.Windows.Forms.Control card in cards.Controls) Require(card.Width > 180 && card.Width <= cards.ClientSize.Width, "Card overflow at " + width); var visible = cards.Controls.Cast<System.Windows.Forms.Control>().ToArray(); for (int i = 0; i < visible.Length; i++) for (int j = i + 1; j < visible.Length; j++) Require(!visible[i].Bounds.IntersectsWith(visible[j].Bounds), "Cards overlap at " + width); }
                    }
                }
                // Reached only when no Require threw for either theme.
                System.Console.WriteLine("PASS: legacy bundled artwork removed; native mixed-text input/select within AntdUI shells plus AntdUI InputNumber/Table rendered; owned editing/undo verified; all registered outlined SVGs at 16/20/24, both themes, thirteen production settings cards including accessibility and invoice headers at four widths. Keyboard and physical DPI remain separate interactive gates.");
            } catch (System.Exception error) { System.Console.Error.WriteLine("Antd component check: " + error.Message); throw; } finally { telvitia.Properties.Setings.Default.ThemeMode = savedTheme; telvitia.Properties.Setings.Default.UiFontFamily = savedFont; AppFonts.Initialize(savedFont); }
        }

        /// <summary>
        /// Opens the date picker's internal popup through reflection and checks its culture,
        /// formats and labels, then checks that thread cultures and keyboard layout were left as
        /// they were.
        /// </summary>
        private static void VerifyCalendarLocalization() {
            var previousCulture = System.Globalization.CultureInfo.CurrentCulture.Name;
            var previousUiCulture = System.Globalization.CultureInfo.CurrentUICulture.Name;
            // Keyboard layout handle and both culture names are recorded so the final Require can
            // detect any change made while the popup existed.
            var previousKeyboard = System.Windows.Forms.InputLanguage.CurrentInputLanguage.Handle;
            var selected = new System.DateTime(2026, 10, 7);
            using (var form = new System.Windows.Forms.Form()) using (var picker = DesktopComponents.DatePicker("calendarLanguageProbe", "تاريخ الاختبار", selected)) {
                // Creating the form and picker handles first gives the popup a live owner control.
                form.Controls.Add(picker); form.CreateControl(); picker.CreateControl();
                // Passing true makes GetType throw TypeLoadException instead of returning null if
                // the internal popup type is not found.
                var type = typeof(AntdUI.DatePicker).Assembly.GetType("AntdUI.LayeredFormDatePicker", true);
                // Popup is built with the picker, a callback that ignores the picked date, and
                // null for the two remaining arguments.
                using (var popup = (System.Windows.Forms.Form)System.Activator.CreateInstance(type, picker, new System.Action<System.DateTime>(value => { }), null, null)) {
                    // Reads any instance field by name, public or not. An unknown name makes
                    // GetField return null, and GetValue then throws NullReferenceException.
                    object field(string name) => type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(popup);
                    var culture = (System.Globalization.CultureInfo)field("Culture");
                    // Culture must be en-US when English is active and ar-EG otherwise.
                    Require(culture.Name == (UiLanguageCatalog.IsEnglishActive ? "en-US" : "ar-EG"), "Calendar lost the active UI language.");
                    Require(culture.DateTimeFormat.Calendar is System.Globalization.GregorianCalendar, "Calendar must remain Gregorian.");
                    Require((string)field("YearFormat") == "yyyy" && (string)field("MonthFormat") == "MMMM", "Calendar heading retained a Chinese date format.");
                    foreach (var name in new[] { "MondayButton", "TuesdayButton", "WednesdayButton", "ThursdayButton", "FridayButton", "SaturdayButton", "SundayButton", "button_text", "OKButton" }) {
                        var text = (string)field(name);
                        // Each weekday, text and OK label must be non-empty and contain no
                        // character in the CJK unified ideograph range.
                        Require(!string.IsNullOrEmpty(text) && !System.Text.RegularExpressions.Regex.IsMatch(text, "[一-鿿]"), "Calendar label is not localized: " + name);
                    }
                    // Formatting day 7 of each month with MonthFormat under the popup culture must
                    // give that culture's full month name; "MMMM" does this for all 12 months.
                    for (int month = 1; month <= 12; month++) {
                        var sample = new System.DateTime(2026, month, 7);
                        Require(sample.ToString((string)field("MonthFormat"), culture) == culture.DateTimeFormat.GetMonthName(month), "Calendar month name changed: " + month);
                    }
                    // Picker must keep the exact date it was created with, displayed in yyyy/MM/dd
                    // form.
                    Require(picker.Value == selected && picker.Text == "2026/10/07", "Localization changed the selected date.");
                }
            }
            // Compared after both using blocks have disposed the popup and picker.
            Require(System.Globalization.CultureInfo.CurrentCulture.Name == previousCulture && System.Globalization.CultureInfo.CurrentUICulture.Name == previousUiCulture && System.Windows.Forms.InputLanguage.CurrentInputLanguage.Handle == previousKeyboard, "Calendar localization changed thread culture or keyboard layout.");
            System.Console.WriteLine("PASS: calendar months/weekdays/actions localized; Gregorian date, cultures and keyboard unchanged.");
        }

        private static void VerifyLegacyVisualAssetsRemoved() {
            // Project root is two folders above the output folder; for example, a base directory
            // of proj/bin/Debug/ resolves to proj, and repositoryRoot is the folder above that.
            string root = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
            string repositoryRoot = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, ".."));
            var retired = new[] { "billing-icon.png", "companies-icon.png", "dashboard-icon.png", "employees-icon.png", "icon48-1.png", "icon96-1.png", "icons8-nurse-100.png", "icons8-nurse-80.png", "medicine-icon.png", "purchases-icon.png", "purchases-icon.svg", "settings-icon.png", "shopping-cart.png", "X Neon Purple 💜.png" };
            // Each retired file name is checked in both the project Resources folder and the
            // repository images folder.
            foreach (var directory in new[] { System.IO.Path.Combine(root, "Resources"), System.IO.Path.Combine(repositoryRoot, "images") })
                foreach (var file in retired) Require(!System.IO.File.Exists(System.IO.Path.Combine(directory, file)), "Legacy visual asset returned: " + file);
            // Only .resx files directly in the project root are searched for the retired resource
            // names.
            foreach (string resx in System.IO.Directory.GetFiles(root, "*.resx", System.IO.SearchOption.TopDirectoryOnly)) {
                string text = System.IO.File.ReadAllText(resx);
                Require(!text.Contains("name=\"Icon1\"") && !text.Contains("pictureBox1.Image") && !text.Contains("pictureBox5.Image"), "Legacy embedded artwork returned in " + System.IO.Path.GetFileName(resx));
            }
        }

        /// <summary>
        /// Delegates to the shared viewport helper, which renders the form at the given size to the
        /// given path.
        /// </summary>
        private static void Render(System.Windows.Forms.Form form, System.Drawing.Size size, string path) { AntdComponentViewportSelfTests.Render(form, size, path); }
        /// <summary>
        /// Lazy depth-first walk that yields each child before that child's own descendants.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Windows.Forms.Control> Descendants(System.Windows.Forms.Control parent) { foreach (System.Windows.Forms.Control child in parent.Controls) { yield return child; foreach (var descendant in Descendants(child)) yield return descendant; } }
        /// <summary>
        /// Single failure point; Run's catch reports the message before rethrowing.
        /// </summary>
        private static void Require(bool condition, string message) { if (!condition) throw new System.InvalidOperationException(message); }
    }
}
