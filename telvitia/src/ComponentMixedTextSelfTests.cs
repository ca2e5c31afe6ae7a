/*
 * Checks an already built components form in both directions. At three sizes, the Arabic input and
 * select must keep their value and first selection, sit in flat shells at least 44 pixels tall and
 * wider than 140, and use theme colours. Then, for each direction, it checks digit order, a
 * replace-and-undo edit and a vowelled second item, and saves a screenshot named by the theme
 * label the caller passes. The form is left in the direction UiDirection.Apply sets for false.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace telvitia;

internal static class ComponentMixedTextSelfTests
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr character, IntPtr flags);
    // Mono's user32 has no SendMessage; there the character is typed in through the text box itself.
    private static readonly bool NativeTyping = NativeEntryPoint.Exists(typeof(ComponentMixedTextSelfTests), nameof(SendMessage));

    internal static void Verify(AntdComponentsForm form, string evidenceDirectory, string theme)
    {
        var editor = form.Controls.Find("antdArabicInput", true).OfType<TextBox>().Single();
        var combo = form.Controls.Find("antdArabicSelect", true).OfType<ComboBox>().Single();
        foreach (var english in new[] { false, true })
        {
            UiDirection.Apply(form, english);
            foreach (var viewport in new[]
                     {
                         new Size(760, 600),
                         new Size(960, 640),
                         new Size(1366, 768)
                     })
            {
                OwnedTestWindowViewport.Resize(form, viewport);
                Require(editor.Text == "باراسيتامول 500 mg" && combo.Text == "باراسيتامول 500 mg" &&
                        combo.SelectedIndex == 0,
                    "Guide raw value or selection changed.");
                foreach (var name in new[] { "antdArabicInputFrame", "antdArabicSelectFrame" })
                {
                    var shell = form.Controls.Find(name, true).OfType<AntdUI.Panel>().Single();
                    Require(shell.Height >= 44 && shell.Shadow == 0 && shell.Width > 140,
                        "Guide fallback lost its usable shared shell.");
                }
                Require(editor.BackColor == UiTheme.Surface && combo.ForeColor == UiTheme.Text,
                    "Guide fallback lost theme.");
            }
            // The value has eleven letters and a space before 500, so the run starts at index 12
            // and the check compares the x of its second and third digits, 14 against 13.
            var digitRunIndex = editor.Text.IndexOf("500", StringComparison.Ordinal);
            Require(editor.GetPositionFromCharIndex(digitRunIndex + 2).X >
                    editor.GetPositionFromCharIndex(digitRunIndex + 1).X,
                "Guide digits reversed.");
            editor.Focus();
            editor.SelectionStart = digitRunIndex;
            editor.SelectionLength = 3;
            // Replacing the three selected digits with '7' must yield the shorter text and leave
            // CanUndo true; Undo must then restore the exact value.
            if (NativeTyping) SendMessage(editor.Handle, 0x0102, new IntPtr('7'), IntPtr.Zero);
            else editor.SelectedText = "7";
            Require(editor.Text == "باراسيتامول 7 mg" && editor.CanUndo, "Guide selected edit or undo unavailable.");
            editor.Undo();
            Require(editor.Text == "باراسيتامول 500 mg", "Guide undo did not preserve exact text.");
            // The second item must read back exactly, marks included, once selected.
            combo.SelectedIndex = 1;
            Require(combo.Text == "مُستَلزمات طِبّية", "Guide vowelled selection changed.");
            // Selection goes back to the first item because the next direction's loop requires
            // SelectedIndex 0.
            combo.SelectedIndex = 0;
            editor.SelectionStart = 0;
            editor.SelectionLength = 0;
            // Screenshots are taken at one fixed size, 960 by 640, whatever size the loop ended
            // on.
            OwnedTestWindowViewport.Resize(form, new Size(960, 640));
            using (var bitmap = new Bitmap(form.Width, form.Height))
            {
                form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
                bitmap.Save(Path.Combine(evidenceDirectory, $"components-mixed-{theme}-{(english ? "LTR" : "RTL")}.png"));
            }
            Console.WriteLine($"PASS component native mixed editor/selection/edit/undo/theme; three native sizes; {theme}/{(english ? "LTR" : "RTL")}");
        }
        UiDirection.Apply(form, false);
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
