/*
 * Builds the journal entries form for each theme and both interface directions, and puts mixed
 * Arabic, digit and Latin text in the header and line descriptions. Across four sizes it checks
 * that both fields keep their value, their 44-pixel flat shell, their theme colours and
 * right-to-left content. It then checks digit order and a replace-and-undo edit in each field.
 * Reflection reaches the form's private repeat checkbox and AddLine method, so that two draft rows
 * can test how line and header descriptions are carried. Theme is global state and is restored in
 * the finally block; one screenshot per pass goes to the evidence folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace telvitia;

internal static class JournalMixedTextSelfTests
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr character, IntPtr flags);
    // Mono's user32 has no SendMessage; there the character is typed in through the text box itself.
    private static readonly bool NativeTyping = NativeEntryPoint.Exists(typeof(JournalMixedTextSelfTests), nameof(SendMessage));

    internal static void Verify()
    {
        // Same layout as the chart evidence: three levels above the assembly directory under
        // artifacts, named by UTC time and eight GUID hex characters.
        var evidence = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(typeof(JournalMixedTextSelfTests).Assembly.Location)!,
            "..", "..", "..", "artifacts",
            $"journal-mixed-owned-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 8)}"));
        Console.WriteLine($"Journal mixed text evidence: {evidence}");
        Run(evidence);
    }

    internal static void Run(string evidenceDirectory)
    {
        // Read before the loop so the finally block can put it back after any failure.
        var originalTheme = Properties.Setings.Default.ThemeMode;
        Directory.CreateDirectory(evidenceDirectory);
        try
        {
            foreach (var theme in new[] { "Light", "Dark" })
                foreach (var english in new[] { false, true })
                {
                    using var form = Create(theme, english);
                    var header = Find<TextBox>(form, "journalHeaderDescription");
                    var line = Find<TextBox>(form, "journalLineDescription");
                    const string headerText = "سند 500 mg";
                    const string lineText = "صرف 500 mg";
                    header.Text = headerText;
                    line.Text = lineText;
                    foreach (var viewport in new[]
                             {
                                 new Size(760, 600),
                                 new Size(960, 640),
                                 new Size(1366, 768),
                                 new Size(1920, 1080)
                             })
                    {
                        OwnedTestWindowViewport.Resize(form, viewport);
                        form.ApplyResponsiveLayout();
                        foreach (var edit in new[] { header, line })
                        {
                            // The cast requires each description editor to sit directly in an
                            // AntdUI panel.
                            var shell = (AntdUI.Panel)edit.Parent!;
                            Require(shell.Height == 44 && shell.Shadow == 0 &&
                                    shell.ClientRectangle.Contains(edit.Bounds),
                                "Journal description field shell clipped its native editor.");
                            Require(edit.BackColor == UiTheme.Surface && edit.ForeColor == UiTheme.Text &&
                                    edit.RightToLeft == RightToLeft.Yes,
                                "Journal description lost theme or Arabic content direction.");
                        }
                        Require(header.Text == headerText && line.Text == lineText,
                            "Resizing changed description values.");
                    }
                    OwnedTestWindowViewport.Resize(form, new Size(1366, 768));
                    form.ApplyResponsiveLayout();
                    foreach (var edit in new[] { header, line })
                    {
                        var text = edit.Text;
                        // Both values have three letters and a space before 500, so digitRunIndex
                        // is 4 and the check compares the x of index 6 against 5.
                        var digitRunIndex = text.IndexOf("500", StringComparison.Ordinal);
                        Require(edit.GetPositionFromCharIndex(digitRunIndex + 2).X >
                                edit.GetPositionFromCharIndex(digitRunIndex + 1).X,
                            "Interior journal digits are reversed.");
                        edit.Focus();
                        edit.SelectionStart = digitRunIndex;
                        edit.SelectionLength = 3;
                        if (NativeTyping) SendMessage(edit.Handle, 0x0102, new IntPtr('7'), IntPtr.Zero);
                        else edit.SelectedText = "7";
                        // The expected text comes from Replace, since each value holds 500 only
                        // once; CanUndo must then be true and Undo must give back the original.
                        Require(edit.Text == text.Replace("500", "7") && edit.CanUndo,
                            "Journal selected edit or undo record changed.");
                        edit.Undo();
                        Require(edit.Text == text, "Journal undo did not restore the raw description.");
                        edit.SelectionStart = 0;
                        edit.SelectionLength = 0;
                    }
                    // The row count is taken first so the new rows are checked by index relative
                    // to it, whatever the grid already held.
                    var lines = Find<DataGridView>(form, "journalLinesGrid");
                    var rows = lines.Rows.Count;
                    var debit = Find<AntdUI.Input>(form, "journalDebit");
                    var credit = (Control)Find<AntdUI.Input>(form, "journalCredit");
                    // The checkbox is read from a private field and unchecked before adding; the
                    // checks below then expect the line box to be empty after a row is added.
                    var repeat = (CheckBox)typeof(JournalEntriesForm).GetField("repeatDescription",
                        BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
                    repeat.Checked = false;
                    debit.Text = "100";
                    credit.Text = "0";
                    // First row: debit 100, credit 0. Its البيان cell must hold the line text, and
                    // the line box must be cleared.
                    InvokeAddLine(form);
                    Require(lines.Rows.Count == rows + 1 &&
                            Convert.ToString(lines.Rows[rows].Cells["البيان"].Value) == lineText &&
                            line.Text == string.Empty,
                        "Journal draft row did not retain the exact line description or clear it after addition.");
                    // The second row relies on that cleared line box: with the line description
                    // empty, the row's البيان cell must take the header text instead.
                    debit.Text = "0";
                    credit.Text = "100";
                    InvokeAddLine(form);
                    Require(lines.Rows.Count == rows + 2 &&
                            Convert.ToString(lines.Rows[rows + 1].Cells["البيان"].Value) == headerText,
                        "Empty line description did not inherit the exact header value.");
                    // The line text is put back only so the screenshot shows both fields filled.
                    line.Text = lineText;
                    using (var bitmap = new Bitmap(form.Width, form.Height))
                    {
                        form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
                        bitmap.Save(Path.Combine(
                            evidenceDirectory,
                            $"journal-mixed-{theme}-{(english ? "LTR" : "RTL")}.png"));
                    }
                    Console.WriteLine($"PASS journal raw descriptions, native edit/undo, four native sizes and draft line/header propagation; {theme}/{(english ? "LTR" : "RTL")}");
                }
        }
        finally
        {
            // Restores the saved theme and applies the theme once more on a throwaway form that is
            // disposed at the end of the block.
            Properties.Setings.Default.ThemeMode = originalTheme;
            using var cleanup = new Form();
            UiTheme.Apply(cleanup);
        }
    }

    /// <summary>
    /// Sets the theme before constructing the form, places it off screen at a manual position,
    /// shows it, then applies the requested direction.
    /// </summary>
    private static JournalEntriesForm Create(string theme, bool english)
    {
        Properties.Setings.Default.ThemeMode = theme;
        var form = new JournalEntriesForm("القيود اليومية", "Manual", true)
        {
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-20000, -20000)
        };
        form.Show();
        UiDirection.Apply(form, english);
        return form;
    }

    private static T Find<T>(Control form, string name) where T : Control
    {
        return form.Controls.Find(name, true).OfType<T>().Single();
    }

    /// <summary>
    /// Calls the private AddLine method by reflection; Invoke wraps any exception it throws in a
    /// TargetInvocationException.
    /// </summary>
    private static void InvokeAddLine(JournalEntriesForm form)
    {
        typeof(JournalEntriesForm).GetMethod("AddLine", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(form, null);
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
