/*
 * Runs the journal form through both themes, both languages and both context modes, eight passes
 * in all, each on a new form placed off screen. Each pass adds mixed Arabic and digit items to the
 * branch and cost-centre selectors and checks shells, read-only values, selection and theme at
 * four sizes. It then reads the cost-centre key through reflection, rewrites the read-only values,
 * reapplies the language and checks digit order. A screenshot is saved per pass, and the saved
 * theme is restored in the finally block even when a check throws.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace telvitia;

/// <summary>
/// Self-test for the journal context fields: number, status, branch and cost centre. It runs both
/// themes, both languages and both the Manual and OpeningEntry modes, at four sizes.
/// </summary>
internal static class JournalContextValueSelfTests
{
    internal static void Verify()
    {
        // The evidence folder sits three levels above the assembly folder under artifacts; the
        // GUID suffix keeps runs started in the same second apart.
        var evidence = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(typeof(JournalContextValueSelfTests).Assembly.Location)!,
            "..", "..", "..", "artifacts",
            $"journal-context-owned-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 8)}"));
        Console.WriteLine($"Journal context value evidence: {evidence}");
        Run(evidence);
    }

    /// <summary>
    /// Throws InvalidOperationException on the first failed check, which ends all remaining passes.
    /// </summary>
    internal static void Run(string evidenceDirectory)
    {
        Directory.CreateDirectory(evidenceDirectory);
        // The theme is read after the directory is created, so a failure there leaves the setting
        // untouched and needs no restore.
        var originalTheme = Properties.Setings.Default.ThemeMode;
        try
        {
            foreach (var theme in new[] { "Light", "Dark" })
                foreach (var english in new[] { false, true })
                    foreach (var contextMode in new[] { "Manual", "OpeningEntry" })
                    {
                        // The theme is set before construction because the form takes its colours
                        // when it is built.
                        Properties.Setings.Default.ThemeMode = theme;
                        using var form = new JournalEntriesForm("القيود اليومية", contextMode, true);
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-20000, -20000);
                        // Show gives the form and its controls real handles, which the later caret
                        // position checks need.
                        form.Show();
                        // Direction is applied after Show so it acts on controls that already
                        // exist.
                        UiDirection.Apply(form, english);
                        var number = Find<TextBox>(form, "journalEntryNumber");
                        var status = Find<TextBox>(form, "journalEntryStatus");
                        var branch = Find<ComboBox>(form, "journalBranch");
                        var costCenter = Find<ComboBox>(form, "journalCostCenter");
                        // The number and status start with whatever the form put in them; they are
                        // captured here so each resize can be compared against them.
                        var numberText = number.Text;
                        var statusText = status.Text;
                        branch.Items.Add("الفرع 500 mg");
                        // The new item is the last one, so Count - 1 selects exactly the value
                        // just added.
                        branch.SelectedIndex = branch.Items.Count - 1;
                        costCenter.Items.Add("7 - المركز 500 mg");
                        costCenter.SelectedIndex = costCenter.Items.Count - 1;

                        foreach (var viewport in new[]
                                 {
                                     new Size(760, 600),
                                     new Size(960, 640),
                                     new Size(1366, 768),
                                     new Size(1920, 1080)
                                 })
                        {
                            OwnedTestWindowViewport.Resize(form, viewport);
                            // Layout runs again after each resize so the shell bounds checked
                            // below match this viewport.
                            form.ApplyResponsiveLayout();
                            foreach (var name in new[] { "journalEntryNumber", "journalEntryStatus", "journalBranch", "journalCostCenter" })
                            {
                                // Each context control sits in a shell named after it with the
                                // suffix "Frame", and that shell must stay inside its caption
                                // cell.
                                var shell = Find<AntdUI.Panel>(form, name + "Frame");
                                // Each of the four shells must be exactly 44 pixels high and flat
                                // at each of the four sizes.
                                Require(shell.Height == 44 && shell.Shadow == 0,
                                    "Journal context field lost shared height/flat style.");
                                Require(((Control)shell).Parent!.ClientRectangle.Contains(((Control)shell).Bounds),
                                    "Journal context field escaped its caption cell.");
                            }
                            Require(number.ReadOnly && status.ReadOnly &&
                                    number.Text == numberText && status.Text == statusText,
                                "Readonly journal values changed.");
                            Require(branch.Text == "الفرع 500 mg" &&
                                    costCenter.Text == "7 - المركز 500 mg",
                                "Journal selector raw text or selected value changed.");
                            Require(number.BackColor == UiTheme.Surface && status.ForeColor == UiTheme.Text &&
                                    branch.BackColor == UiTheme.Surface && costCenter.ForeColor == UiTheme.Text,
                                "Journal context fields lost theme.");
                            // Drop-down list style means a selector can only show one of its
                            // items, so it never holds typed text.
                            Require(branch.DropDownStyle == ComboBoxStyle.DropDownList &&
                                    costCenter.DropDownStyle == ComboBoxStyle.DropDownList,
                                "Journal selector unexpectedly allows unbound text.");
                        }
                        // The private SelectedCostCenterId must read 7 from the leading key of "7
                        // - المركز 500 mg". This shows that the mixed label does not change the
                        // key.
                        var selectedCostCenter = (int?)typeof(JournalEntriesForm)
                            .GetMethod("SelectedCostCenterId",
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                            .Invoke(form, null);
                        // A null key, from no selection, also fails this check because a null int?
                        // never equals 7.
                        Require(selectedCostCenter == 7, "Native selector changed the cost-center key.");
                        // The digit checks below are measured at 1366x768 rather than at the last
                        // viewport of the loop.
                        OwnedTestWindowViewport.Resize(form, new Size(1366, 768));
                        form.ApplyResponsiveLayout();
                        // Readonly fields are written directly, then the captions are translated
                        // again, to show that translation changes captions only and leaves the
                        // values untouched.
                        number.Text = "سند 500 mg";
                        status.Text = "معتمد 500 mg";
                        // The language catalog is applied only in English passes; direction is
                        // reapplied afterwards in both languages.
                        if (english) UiLanguageCatalog.Apply(form);
                        UiDirection.Apply(form, english);
                        Require(number.Text == "سند 500 mg" && status.Text == "معتمد 500 mg" &&
                                branch.Text == "الفرع 500 mg" && costCenter.Text == "7 - المركز 500 mg",
                            "Caption translation changed a journal business value.");
                        foreach (var value in new[] { number, status })
                        {
                            // For "سند 500 mg" the run starts at index 4, so characters 5 and 6,
                            // the two inner zeros, are compared; the first digit touches the
                            // Arabic run and is skipped.
                            var digitRunIndex = value.Text.IndexOf("500", StringComparison.Ordinal);
                            Require(value.GetPositionFromCharIndex(digitRunIndex + 2).X >
                                    value.GetPositionFromCharIndex(digitRunIndex + 1).X,
                                "Readonly journal digits are reversed.");
                        }
                        using (var bitmap = new Bitmap(form.Width, form.Height))
                        {
                            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
                            // The file name joins theme, direction and mode, so the eight passes
                            // write eight different files.
                            bitmap.Save(Path.Combine(evidenceDirectory, $"journal-context-{theme}-{(english ? "LTR" : "RTL")}-{contextMode}.png"));
                        }
                        Console.WriteLine($"PASS journal context native values/readonly/selection/key/theme/caption boundary, four native sizes; {theme}/{(english ? "LTR" : "RTL")}/{contextMode}");
                    }
        }
        finally
        {
            Properties.Setings.Default.ThemeMode = originalTheme;
            // Theming a throwaway form after the setting is restored puts the shared theme back to
            // the saved mode.
            using var cleanup = new Form();
            UiTheme.Apply(cleanup);
        }
    }

    /// <summary>
    /// Single throws when the name matches no control of type T, or more than one.
    /// </summary>
    private static T Find<T>(Control form, string name) where T : Control
    {
        return form.Controls.Find(name, true).OfType<T>().Single();
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
