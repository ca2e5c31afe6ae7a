/*
 * Drives the chart of accounts form through each pairing of Light and Dark theme with both
 * interface languages. For each pairing it checks that a mixed Arabic, digit and Latin account
 * name and parent selection survive resizing unchanged, stay inside their 44-pixel flat shells,
 * and keep right-to-left content direction and theme colours. It also checks that digit runs stay
 * ordered left to right. Verify only builds a fresh evidence folder and hands it to Run, which
 * saves one screenshot per pairing. The theme setting is global state: each pass overwrites it,
 * and the finally block puts back the value read at the start.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace telvitia;

internal static class ChartMixedTextSelfTests
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr character, IntPtr flags);
    // Mono's user32 has no SendMessage; there the character is typed in through the text box itself.
    private static readonly bool NativeTyping = NativeEntryPoint.Exists(typeof(ChartMixedTextSelfTests), nameof(SendMessage));

    internal static void Verify()
    {
        // The folder sits three levels above the assembly's directory under artifacts. The UTC
        // timestamp plus the first eight hex characters of a new GUID keep repeated runs from
        // sharing a folder.
        var evidence = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(typeof(ChartMixedTextSelfTests).Assembly.Location)!,
            "..", "..", "..", "artifacts",
            $"chart-mixed-owned-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 8)}"));
        Console.WriteLine($"Chart mixed text evidence: {evidence}");
        Run(evidence);
    }

    internal static void Run(string evidenceDirectory)
    {
        // Captured before any pass changes it, so the finally block can restore it even when a
        // Require throws.
        var originalTheme = Properties.Setings.Default.ThemeMode;
        Directory.CreateDirectory(evidenceDirectory);
        try
        {
            foreach (var theme in new[] { "Light", "Dark" })
                foreach (var english in new[] { false, true })
                {
                    // Set ahead of construction, so the form is created under the theme whose
                    // UiTheme colours the checks below compare against.
                    Properties.Setings.Default.ThemeMode = theme;
                    using var form = new ChartOfAccountsForm(true, english, null);
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-20000, -20000);
                    form.Show();
                    // Single throws if the name matches no control of that type, or more than one,
                    // so a renamed field fails here.
                    var accountName = form.Controls.Find("chartAccountName", true).OfType<TextBox>().Single();
                    var combo = form.Controls.Find("chartParentAccount", true).OfType<ComboBox>().Single();
                    // The name editor's direct parent is taken as its shell; the cast fails if the
                    // editor is not hosted straight in an AntdUI panel.
                    var nameShell = (AntdUI.Panel)accountName.Parent!;
                    var comboShell = form.Controls.Find("chartParentAccountFrame", true).OfType<AntdUI.Panel>().Single();
                    const string mixedName = "صندوق النقد 500 mg";
                    const string mixedCombo = "1000 - مخزون 500 mg";
                    accountName.Text = mixedName;
                    combo.Items.Add(mixedCombo);
                    // The mixed value is appended and selected so the combo's text equals it for
                    // every check below.
                    combo.SelectedIndex = combo.Items.Count - 1;
                    foreach (var viewport in new[]
                             {
                                 new Size(760, 560),
                                 new Size(960, 640),
                                 new Size(1366, 768),
                                 new Size(1920, 1080)
                             })
                    {
                        // Each size is checked after the form lays itself out again, and both raw
                        // values must come through every resize unchanged.
                        OwnedTestWindowViewport.Resize(form, viewport);
                        form.ApplyResponsiveLayout();
                        Require(accountName.Text == mixedName && combo.Text == mixedCombo,
                            "Native viewport changed raw account values.");
                        Require(nameShell.Height == 44 && comboShell.Height == 44 &&
                                 nameShell.Shadow == 0 && comboShell.Shadow == 0,
                            "Native account shells lost shared height or flat style.");
                        // The combo is checked two ways: its host must sit inside the shell's
                        // client area, and the combo itself must cover at least its host's whole
                        // client area.
                        Require(nameShell.ClientRectangle.Contains(accountName.Bounds) &&
                                comboShell.ClientRectangle.Contains(combo.Parent!.Bounds) &&
                                combo.Bounds.Contains(combo.Parent!.ClientRectangle),
                            "Native account editor escaped its field shell.");
                        Require(accountName.RightToLeft == RightToLeft.Yes &&
                                combo.RightToLeft == RightToLeft.Yes,
                            "Arabic-leading account values lost content direction.");
                        Require(accountName.BackColor == UiTheme.Surface &&
                                combo.BackColor == UiTheme.Surface &&
                                accountName.ForeColor == UiTheme.Text,
                            "Native account values lost the current theme.");
                    }
                    // Probes run at one fixed size, 1366 by 768, so glyph positions do not depend
                    // on the last size in the loop.
                    OwnedTestWindowViewport.Resize(form, new Size(1366, 768));
                    form.ApplyResponsiveLayout();
                    // In the mixed name the digit run starts at index 12 (five letters, space,
                    // five letters, space), so the check compares the x of index 14 against 13,
                    // the second and third digits.
                    var digitRunIndex = mixedName.IndexOf("500", StringComparison.Ordinal);
                    Console.WriteLine(
                        $"POSITION probe: handle={accountName.IsHandleCreated}; visible={accountName.Visible}; enabled={accountName.Enabled}; rect={accountName.Bounds}; p0={accountName.GetPositionFromCharIndex(digitRunIndex)}; p1={accountName.GetPositionFromCharIndex(digitRunIndex + 1)}; p2={accountName.GetPositionFromCharIndex(digitRunIndex + 2)}");
                    Require(accountName.GetPositionFromCharIndex(digitRunIndex + 2).X >
                            accountName.GetPositionFromCharIndex(digitRunIndex + 1).X,
                        "Interior digit positions are reversed inside the Arabic account name.");
                    // With the five-digit run also at index 12, offsets 1 to 3 compare 14 with 13,
                    // 15 with 14 and 16 with 15, so digits two through five must each step right.
                    var paddedName = "صندوق النقد 12345 mg";
                    accountName.Text = paddedName;
                    var runIndex = paddedName.IndexOf("12345", StringComparison.Ordinal);
                    for (var offset = 1; offset < 4; offset++)
                        Require(accountName.GetPositionFromCharIndex(runIndex + offset + 1).X >
                                accountName.GetPositionFromCharIndex(runIndex + offset).X,
                            "Interior five-digit run is not left to right.");
                    accountName.Text = mixedName;
                    accountName.Focus();
                    accountName.SelectionStart = digitRunIndex;
                    accountName.SelectionLength = 3;
                    // With 500 selected, typing '7' replaces three characters by one. The result
                    // must be the shorter text with CanUndo true, and Undo must give back the
                    // exact original.
                    if (NativeTyping) SendMessage(accountName.Handle, 0x0102, new IntPtr('7'), IntPtr.Zero);
                    else accountName.SelectedText = "7";
                    Require(accountName.Text == "صندوق النقد 7 mg" && accountName.CanUndo,
                        "Owned selected edit did not replace the intended digits or retain undo.");
                    accountName.Undo();
                    Require(accountName.Text == mixedName, "Native account undo failed to restore the exact original value.");
                    // Save and delete must both stay disabled on the form built with these
                    // arguments.
                    Require(!form.Controls.Find("chartSaveAccount", true).Single().Enabled &&
                            !form.Controls.Find("chartDeleteAccount", true).Single().Enabled,
                        "Preview unexpectedly enabled account writes.");
                    Require(form.Controls.Find("chartRefreshAccount", true).Single().Text ==
                            (english ? "Refresh" : "تحديث"),
                        "Chart refresh action lost its interface language.");
                    // The caret is collapsed to the start so the screenshot shows no highlighted
                    // selection.
                    accountName.SelectionStart = 0;
                    accountName.SelectionLength = 0;
                    using (var bitmap = new Bitmap(form.Width, form.Height))
                    {
                        form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
                        bitmap.Save(Path.Combine(evidenceDirectory, $"chart-mixed-{theme}-{(english ? "LTR" : "RTL")}.png"));
                    }
                    Console.WriteLine($"PASS chart mixed native values/edit/undo, four native sizes, {theme}/{(english ? "LTR" : "RTL")}");
                }
        }
        finally
        {
            // Restores the saved theme, then runs UiTheme.Apply once on a throwaway form that is
            // disposed on leaving the block.
            Properties.Setings.Default.ThemeMode = originalTheme;
            using var cleanup = new Form();
            UiTheme.Apply(cleanup);
        }
    }

    /// <summary>
    /// Any failed condition ends the whole run with its message; the remaining pairings are not
    /// tried.
    /// </summary>
    private static void Require(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }
}
