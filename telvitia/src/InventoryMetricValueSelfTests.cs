using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using telvitia.Properties;

namespace telvitia
{
    /// <summary>
    /// Verifies that inventory metric values stay raw, centered and themed across themes,
    /// languages and text directions, while their captions follow the presentation language.
    /// </summary>
    internal static class InventoryMetricValueSelfTests
    {
        internal static void Verify()
        {
            // The evidence folder sits three levels above the assembly's directory, under
            // artifacts. It carries a UTC timestamp and the first 8 hex characters of a new GUID,
            // so runs started in the same second still get separate folders.
            string artifacts = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(InventoryMetricValueSelfTests).Assembly.Location), "..", "..", "..", "artifacts", "inventory-metric-values-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            Console.WriteLine("Inventory metric raw value evidence: " + artifacts);
            Run(artifacts);
        }

        /// <summary>
        /// The caller's directory is created if it is missing. SetSummary and
        /// ApplyInventoryPresentation are non-public instance methods, reached by reflection; if
        /// either is not found, GetMethod returns null and the first Invoke throws.
        /// </summary>
        internal static void Run(string evidenceDirectory)
        {
            Directory.CreateDirectory(evidenceDirectory);
            // The theme is captured before the loops change it, so the finally block can put the
            // user's setting back.
            string originalTheme = Setings.Default.ThemeMode;
            System.Reflection.BindingFlags attributes = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            System.Reflection.MethodInfo setSummary = typeof(InventoryDataForm).GetMethod("SetSummary", attributes);
            System.Reflection.MethodInfo apply = typeof(InventoryDataForm).GetMethod("ApplyInventoryPresentation", attributes);
            // InventoryStockReportForm appears twice, with false and with true as its first
            // argument, so both variants are checked.
            Func<InventoryDataForm>[] factories = { () => new InventoryStockReportForm(false, false), () => new InventoryStockReportForm(true, false), () => new InventoryMovementForm(false), () => new InventoryMovementSummaryForm(false), () => new InventoryAlertsForm(false), () => new InventoryTurnoverForm(false), () => new InventoryOperationForm(InventoryOperationMode.Adjustment, false) };
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool isLeftToRight in new[] { false, true })
                        for (int index = 0; index < factories.Length; index++)
                            using (InventoryDataForm form = factories[index]())
                            {
                                // The theme is set before UiTheme.Apply runs on this form, so each
                                // form is styled in the mode under test.
                                Setings.Default.ThemeMode = theme;
                                UiTheme.Apply(form);
                                form.ShowInTaskbar = false;
                                form.StartPosition = FormStartPosition.Manual;
                                // Shown off-screen so the real show/resize lifecycle still runs.
                                form.Location = new Point(-20000, -20000);
                                form.Show();
                                // A fixed 960×640 viewport keeps layout and screenshot size the
                                // same on every pass.
                                OwnedTestWindowViewport.Resize(form, new Size(960, 640));
                                // The first set holds text values: padded words, Arabic text and a
                                // literal ampersand. The second holds numbers with grouping,
                                // decimals and a minus sign. Each set fills the four summary items
                                // in order.
                                string[][] raw = { new[] { " سند ", "الكل", "قيد يدوي", "A&B 500 mg" }, new[] { "1,250.125", "0.125", "-1,250.125", "9,999,999.125" } };
                                foreach (string[] values in raw)
                                {
                                    setSummary.Invoke(form, new object[] { new[] { new InventorySummaryItem("إجمالي الوارد", values[0]), new InventorySummaryItem("إجمالي الصادر", values[1]), new InventorySummaryItem("صافي الحركة", values[2]), new InventorySummaryItem("الرصيد الحالي", values[3]) } });
                                    // Single() throws if the summary panel is missing or found
                                    // more than once.
                                    FlowLayoutPanel panel = form.Controls.Find("inventoryDataSummary", true).OfType<FlowLayoutPanel>().Single();
                                    // The "as Label" cast yields null for a missing or non-label
                                    // child, which the next Require rejects.
                                    Label[] labels = panel.Controls.Cast<Control>().Select(card => card.Controls["inventoryMetricValue"] as Label).ToArray();
                                    Require(labels.Length == 4 && labels.All(label => label != null), "Metric value labels missing.");
                                    // The counter is shared by all four labels, so any TextChanged
                                    // after subscription fails the check.
                                    int changes = 0;
                                    foreach (Label label in labels)
                                        label.TextChanged += (sender, args) => changes++;
                                    // Two cycles show that repeated translation and presentation
                                    // leave the values untouched. The checks are: exact raw text
                                    // with zero TextChanged events; BusinessValueLabel with
                                    // UseMnemonic off, so "&" shows literally; middle-centre
                                    // alignment; Primary on Surface colours; the first caption in
                                    // English only for left-to-right; and each card's
                                    // AccessibleName ending in ": " plus its exact value.
                                    for (int cycle = 0; cycle < 2; cycle++) { UiLanguageCatalog.Apply(form); apply.Invoke(form, new object[] { isLeftToRight }); Require(labels.Select(label => label.Text).SequenceEqual(values) && changes == 0, "Translation altered a raw metric value: " + form.GetType().Name + "; actual=" + string.Join("|", labels.Select(label => label.Text))); Require(labels.All(label => label is BusinessValueLabel && !label.UseMnemonic && label.TextAlign == ContentAlignment.MiddleCenter), "Metric values lost their explicit raw role, literal ampersands or centering."); Require(labels.All(label => label.ForeColor == UiTheme.Primary && label.BackColor == UiTheme.Surface), "Metric value theme changed."); Label caption = panel.Controls[0].Controls["inventoryMetricTitle"] as Label; Require(caption != null && caption.Text == (isLeftToRight ? "Total received" : "إجمالي الوارد"), "Metric caption no longer follows presentation language."); for (int label = 0; label < labels.Length; label++) Require(panel.Controls[label].AccessibleName.EndsWith(": " + values[label], StringComparison.Ordinal), "Accessible metric lost its exact value."); }
                                    // Only the first factory with the first value set is captured,
                                    // giving four images per run (2 themes × 2 directions).
                                    if (index == 0 && values[0] == " سند ")
                                        using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
                                        {
                                            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
                                            bitmap.Save(Path.Combine(evidenceDirectory, "inventory-metric-values-" + theme + "-" + (isLeftToRight ? "LTR" : "RTL") + ".png"));
                                        }
                                }
                                Console.WriteLine("PASS raw metric roles/zero changes/known-key whitespace/ampersands/numbers/captions/theme/accessibility: " + form.GetType().Name + "/" + index + "/" + theme + "/" + (isLeftToRight ? "LTR" : "RTL"));
                            }
            }
            finally { Setings.Default.ThemeMode = originalTheme; using (Form reset = new Form()) UiTheme.Apply(reset); }
        }

        /// <summary>
        /// Throws InvalidOperationException, which ends the run at the first failed condition.
        /// </summary>
        private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    }
}
