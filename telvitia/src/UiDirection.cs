/*
 * Sets the WinForms reading direction and text alignment for the Arabic or English interface, and
 * for single fields by the script of their text. Apply walks a form's control tree and picks each
 * control's direction by its type, and it lets structured inputs stay left-to-right in the Arabic
 * interface. ApplyContentDirection is called with a field's current text and leaves a native edit
 * box alone while it holds an undoable edit. UiDirectionSelfTests builds throwaway forms and
 * throws on the first failed check. The file also holds the discard-changes dialog and the stored
 * language setting, which only ever saves Arabic.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Stateless direction helpers; the one-argument overloads read the active language on every
    /// call, and the two-argument overloads take it explicitly.
    /// </summary>
    internal static class UiDirection
    {
        /// <summary>
        /// Evaluated on each access, so a language switch takes effect on the next Apply without
        /// any caching here.
        /// </summary>
        internal static bool IsLeftToRight => UiLanguageCatalog.IsEnglishActive;

        /// <summary>
        /// Uses the current interface language and forwards to the two-argument form overload.
        /// </summary>
        internal static void Apply(Form form)
        {
            Apply(form, IsLeftToRight);
        }

        /// <summary>
        /// A null form is ignored.
        /// </summary>
        internal static void Apply(Form form, bool leftToRight)
        {
            if (form == null)
                return;

            form.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            // RightToLeft alone sets reading order, while RightToLeftLayout also mirrors the
            // position of child controls on the form.
            form.RightToLeftLayout = !leftToRight;
            // The cast picks the Control overload, which does the recursive walk instead of
            // calling this method again.
            Apply((Control)form, leftToRight);
        }

        /// <summary>
        /// Uses the current interface language; suits controls added after the form was already
        /// directed.
        /// </summary>
        internal static void Apply(Control control)
        {
            Apply(control, IsLeftToRight);
        }

        /// <summary>
        /// Sets one control by its type and then recurses into all its children, so calling it on a
        /// container directs the whole subtree.
        /// </summary>
        internal static void Apply(Control control, bool leftToRight)
        {
            if (control == null)
                return;

            // A native TextBox directly inside an AntdUI.Panel tagged with the frame marker takes
            // only its content direction, and the method returns before the generic RightToLeft
            // write and before the child recursion.
            if (control is TextBox nativeTextBox
                && nativeTextBox.Parent is AntdUI.Panel characterFrame
                && characterFrame.Tag == DesktopComponents.NativeTextFrameMarker)
            {
                ApplyContentDirection(nativeTextBox, leftToRight);
                return;
            }

            // Structured inputs are only checked in the right-to-left interface; in the English
            // interface every control is left-to-right anyway.
            bool structuredInput = !leftToRight && IsStructuredInput(control);
            // Base direction for every other control; the type-specific branches below may
            // overwrite it.
            control.RightToLeft = leftToRight || structuredInput ? RightToLeft.No : RightToLeft.Yes;
            if (control is Label label)
            {
                // With RightToLeft.Yes WinForms would mirror the label alignment a second time, so
                // labels keep No and get a physical side from DirectionalAlignment; for example
                // MiddleCenter becomes MiddleRight in Arabic.
                label.RightToLeft = RightToLeft.No;
                label.TextAlign = DirectionalAlignment(label.TextAlign, leftToRight);
            }
            if (control is TextBox textBox)
                textBox.TextAlign = leftToRight || structuredInput ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            // These casts may hit the same control more than once, for example a DatePicker that
            // is also an AntdUI.Input, so each branch below excludes or overrides the others.
            var picker = control as AntdUI.DatePicker;
            var numericInput = control as AntdUI.InputNumber;
            var antdInput = control as AntdUI.Input;
            var select = control as AntdUI.Select;
            if (control is AntdUI.Checkbox checkbox)
                checkbox.TextAlign = leftToRight ? System.Drawing.ContentAlignment.MiddleLeft : System.Drawing.ContentAlignment.MiddleRight;
            // Pickers and number inputs are skipped here because they get a fixed left alignment
            // below.
            if (antdInput != null && picker == null && numericInput == null)
                antdInput.TextAlign = leftToRight || structuredInput ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            if (select != null)
                select.TextAlign = leftToRight || structuredInput ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            if (picker != null)
            {
                // Dates and numbers stay left-to-right and left-aligned in both interfaces,
                // overriding the base direction set above.
                picker.RightToLeft = RightToLeft.No;
                picker.TextAlign = HorizontalAlignment.Left;
            }
            if (numericInput != null)
            {
                numericInput.RightToLeft = RightToLeft.No;
                numericInput.TextAlign = HorizontalAlignment.Left;
            }
            if (control is DateTimePicker dateTimePicker)
            {
                // The native picker mirrors its layout together with its reading order.
                dateTimePicker.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
                dateTimePicker.RightToLeftLayout = !leftToRight;
            }
            // Only the horizontal flows are swapped; TopDown and BottomUp panels keep their
            // direction.
            if (control is FlowLayoutPanel flowLayoutPanel
                && (flowLayoutPanel.FlowDirection == FlowDirection.LeftToRight
                    || flowLayoutPanel.FlowDirection == FlowDirection.RightToLeft))
            {
                flowLayoutPanel.FlowDirection = leftToRight
                    ? FlowDirection.LeftToRight
                    : FlowDirection.RightToLeft;
            }
            if (control is DataGridView dataGridView)
            {
                // Set again from the interface direction alone, so a grid follows the interface
                // even if the structured-input rule made the base direction left-to-right.
                dataGridView.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
                var ownedTextAlignment = leftToRight
                    ? DataGridViewContentAlignment.MiddleLeft
                    : DataGridViewContentAlignment.MiddleRight;
                // Header and body cells share one alignment, and both are set on the default
                // styles, so columns that have their own style keep their alignment.
                dataGridView.ColumnHeadersDefaultCellStyle.Alignment = ownedTextAlignment;
                dataGridView.DefaultCellStyle.Alignment = ownedTextAlignment;
                // Called after the cell styles change so that the refresh sees the new alignment.
                UiTheme.RefreshEmptyStateText(dataGridView);
            }
            if (control is CheckBox checkBox)
            {
                // Keeps the caption's vertical band and moves it to the reading side.
                checkBox.TextAlign = DirectionalAlignment(checkBox.TextAlign, leftToRight);
                // The marker is always anchored to the left anchor.
                checkBox.CheckAlign = System.Drawing.ContentAlignment.MiddleLeft;
            }
            if (control is RadioButton radioButton)
            {
                // Same rule as CheckBox: the caption follows the reading side and the glyph stays
                // at MiddleLeft.
                radioButton.TextAlign = DirectionalAlignment(radioButton.TextAlign, leftToRight);
                radioButton.CheckAlign = System.Drawing.ContentAlignment.MiddleLeft;
            }
            // Depth-first over every descendant, using the same direction value all the way down.
            foreach (Control child in control.Controls)
                Apply(child, leftToRight);
        }

        // A field takes the script direction of its content (Arabic
        // right-to-left, everything else left-to-right), so a mixed
        // Arabic-drug/English-code field never changes the application
        // layout. Setting identical values is suppressed so a standing
        // undoable edit is never cleared by the very event that reports it.
        internal static void ApplyContentDirection(TextBox input, bool interfaceLeftToRight)
        {
            // A null box is ignored.
            if (input == null)
                return;
            // Password fields always stay left-to-right and left-aligned, and their text is never
            // examined.
            if (input.PasswordChar != '\0' || input.UseSystemPasswordChar)
            {
                input.RightToLeft = RightToLeft.No;
                input.TextAlign = HorizontalAlignment.Left;
                return;
            }
            // Only the English interface looks at the text: "باراسيتامول 500 mg" there gives
            // RightToLeft.Yes and "Paracetamol 500 mg" gives No, while the Arabic interface always
            // gives Yes, whatever the content.
            bool arabicFirst = interfaceLeftToRight && StartsWithArabicText(input.Text);
            // Only the direction follows the content; TextAlign stays Left.
            var directionRequired = interfaceLeftToRight && !arabicFirst
                ? RightToLeft.No
                : RightToLeft.Yes;
            // In the native box the reading order alone places the text; the alignment value
            // itself stays Left in every case.
            var naturalAlignment = HorizontalAlignment.Left;
            // A direction change resets the undo buffer of an edit control,
            // so the layout may change only while no edit awaits undo.
            if (input.IsHandleCreated && input.CanUndo
                && (input.RightToLeft != directionRequired || input.TextAlign != naturalAlignment))
                return;
            // Reached when no handle exists yet, nothing can be undone, or both values already
            // match; in the last case neither of the two guarded writes runs.
            if (input.RightToLeft != directionRequired)
                input.RightToLeft = directionRequired;
            if (input.TextAlign != naturalAlignment)
                input.TextAlign = naturalAlignment;
        }

        /// <summary>
        /// Unlike the native TextBox overload, this one has no undo guard and moves the alignment
        /// along with the direction: Left for left-to-right, Right otherwise.
        /// </summary>
        internal static void ApplyContentDirection(AntdUI.Input input, bool interfaceLeftToRight)
        {
            if (input == null)
                return;
            // As in the TextBox overload, the Arabic interface gives right-to-left for every text,
            // structured fields included, so a phone value passed here is aligned right.
            bool arabicFirst = interfaceLeftToRight && StartsWithArabicText(input.Text);
            input.RightToLeft = interfaceLeftToRight && !arabicFirst
                ? RightToLeft.No
                : RightToLeft.Yes;
            // The script direction of the content controls the alignment.
            input.TextAlign = interfaceLeftToRight && !arabicFirst
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Right;
        }

        /// <summary>
        /// Only the reading order is set; a ComboBox's alignment is left as it was.
        /// </summary>
        internal static void ApplyContentDirection(ComboBox comboBox, bool interfaceLeftToRight)
        {
            if (comboBox == null)
                return;
            bool arabicFirst = interfaceLeftToRight && StartsWithArabicText(comboBox.Text);
            comboBox.RightToLeft = interfaceLeftToRight && !arabicFirst
                ? RightToLeft.No
                : RightToLeft.Yes;
        }

        /// <summary>
        /// Same rule as the AntdUI.Input overload: in the English interface Arabic-first text turns
        /// the select right-to-left and right-aligned.
        /// </summary>
        internal static void ApplyContentDirection(AntdUI.Select select, bool interfaceLeftToRight)
        {
            if (select == null)
                return;
            bool arabicFirst = interfaceLeftToRight && StartsWithArabicText(select.Text);
            select.RightToLeft = interfaceLeftToRight && !arabicFirst
                ? RightToLeft.No
                : RightToLeft.Yes;
            select.TextAlign = interfaceLeftToRight && !arabicFirst
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Right;
        }

        private static bool StartsWithArabicText(string value)
        {
            // Null, empty and whitespace-only text counts as not Arabic.
            if (string.IsNullOrWhiteSpace(value))
                return false;
            // Skip leading structural characters (digits, punctuation, symbols)
            // and decide from the first letter: an Arabic-script letter
            // (U+0600 to U+08FF) is right-to-left, any other letter is not.
            foreach (var character in value)
            {
                // The range is checked before IsLetter, so characters in the range such as
                // Arabic-Indic digits count as Arabic: "٥٠٠ mg" returns true, while "500 mg" skips
                // the digits and space and returns false at the "m".
                if (character >= '\u0600' && character <= '\u08FF')
                    return true;
                if (char.IsLetter(character))
                    return false;
            }
            // Text with no letter and no character in the range, such as "123-45", is treated as
            // not Arabic.
            return false;
        }

        /// <summary>
        /// Maps any of the nine alignments to the left or right side of the same band; center
        /// columns are also moved to a side, so TopCenter becomes TopRight in Arabic.
        /// </summary>
        private static System.Drawing.ContentAlignment DirectionalAlignment(
            System.Drawing.ContentAlignment current, bool leftToRight)
        {
            bool top = current == System.Drawing.ContentAlignment.TopLeft
                || current == System.Drawing.ContentAlignment.TopCenter
                || current == System.Drawing.ContentAlignment.TopRight;
            bool bottom = current == System.Drawing.ContentAlignment.BottomLeft
                || current == System.Drawing.ContentAlignment.BottomCenter
                || current == System.Drawing.ContentAlignment.BottomRight;
            if (top)
                return leftToRight ? System.Drawing.ContentAlignment.TopLeft : System.Drawing.ContentAlignment.TopRight;
            if (bottom)
                return leftToRight ? System.Drawing.ContentAlignment.BottomLeft : System.Drawing.ContentAlignment.BottomRight;
            // Anything that is neither Top nor Bottom, including the Middle values, ends up in the
            // middle band.
            return leftToRight ? System.Drawing.ContentAlignment.MiddleLeft : System.Drawing.ContentAlignment.MiddleRight;
        }

        /// <summary>
        /// Only reached with a right-to-left interface, because Apply evaluates it after checking
        /// leftToRight.
        /// </summary>
        private static bool IsStructuredInput(Control control)
        {
            // The structured-input rule decides whether a control must remain
            // LTR inside the Arabic UI.
            return ArabicUi.ShouldUseLeftToRightInput(control);
        }
    }

    /// <summary>
    /// Runnable checks of the direction rules on throwaway forms; Require throws
    /// InvalidOperationException with its message, so RunAll stops at the first failing rule.
    /// </summary>
    internal static class UiDirectionSelfTests
    {
        /// <summary>
        /// EM_REPLACESEL replaces the edit control's selection the way typing does.
        /// </summary>
        private const int EditMessageReplaceSelection = 0xC2;
        /// <summary>
        /// A nonzero wParam for EM_REPLACESEL asks the edit control to record the replacement so it
        /// can be undone.
        /// </summary>
        private const int CanUndoCommand = 1;

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr parameter, string text);
        // Mono's user32 has no SendMessage; there the text goes in through the box's SelectedText.
        private static readonly bool NativeReplace = NativeEntryPoint.Exists(typeof(UiDirectionSelfTests), nameof(SendMessage));

        /// <summary>
        /// Runs the checkbox pass, then the fixture in Arabic and then English on the same form,
        /// then the undo scenarios; each form is disposed by its using block.
        /// </summary>
        internal static void RunAll()
        {
            VerifyCheckboxDirection();
            using (var form = BuildFixture())
            {
                // Arabic pass: barcodeInput and phoneAntdInput are expected to stay left-to-right,
                // which rests on ArabicUi.ShouldUseLeftToRightInput treating them as structured
                // inputs.
                UiDirection.Apply(form, false);
                Require(form.RightToLeft == RightToLeft.Yes && form.RightToLeftLayout, "Arabic form direction must be RTL.");
                // The fixture caption starts at MiddleCenter, so MiddleRight here shows that
                // DirectionalAlignment moved a center value to the reading side.
                Require(((Label)form.Controls["caption"]).TextAlign == System.Drawing.ContentAlignment.MiddleRight
                    && ((Label)form.Controls["caption"]).RightToLeft == RightToLeft.No, "Arabic labels must align physically right without a second RTL mirror.");
                Require(((TextBox)form.Controls["description"]).RightToLeft == RightToLeft.Yes
                    && ((TextBox)form.Controls["description"]).TextAlign == HorizontalAlignment.Right, "Arabic text input must align right.");
                Require(((TextBox)form.Controls["barcodeInput"]).RightToLeft == RightToLeft.No
                    && ((TextBox)form.Controls["barcodeInput"]).TextAlign == HorizontalAlignment.Left, "Barcode input must remain LTR inside Arabic UI.");
                Require(((AntdUI.DatePicker)form.Controls["dateInput"]).RightToLeft == RightToLeft.No
                    && ((AntdUI.DatePicker)form.Controls["dateInput"]).TextAlign == HorizontalAlignment.Left, "Structured date input must remain LTR inside Arabic UI.");
                var arabicText = (AntdUI.Input)form.Controls["arabicAntdInput"];
                var phoneInput = (AntdUI.Input)form.Controls["phoneAntdInput"];
                var arabicSelect = (AntdUI.Select)form.Controls["arabicSelect"];
                var numberInput = (AntdUI.InputNumber)form.Controls["quantityInput"];
                Require(arabicText.RightToLeft == RightToLeft.Yes
                    && arabicText.TextAlign == HorizontalAlignment.Right, "Arabic AntdUI text must align right.");
                Require(phoneInput.RightToLeft == RightToLeft.No && phoneInput.TextAlign == HorizontalAlignment.Left,
                    "Phone input must stay LTR and align left inside Arabic UI.");
                Require(arabicSelect.RightToLeft == RightToLeft.Yes
                    && arabicSelect.TextAlign == HorizontalAlignment.Right, "Arabic AntdUI selection must align right.");
                Require(numberInput.RightToLeft == RightToLeft.No
                    && numberInput.TextAlign == HorizontalAlignment.Left, "AntdUI quantity must remain LTR and align left inside Arabic UI.");
                Require(((FlowLayoutPanel)form.Controls["actions"]).FlowDirection == FlowDirection.RightToLeft, "Arabic action order must start at the right.");
                Require(((DataGridView)form.Controls["records"]).RightToLeft == RightToLeft.Yes, "Arabic grid direction must be RTL.");

                // The English pass runs on the same controls, so it also proves that Apply
                // reverses every right-to-left setting from the Arabic pass.
                UiDirection.Apply(form, true);
                Require(form.RightToLeft == RightToLeft.No && !form.RightToLeftLayout, "English form direction must be LTR.");
                Require(((Label)form.Controls["caption"]).TextAlign == System.Drawing.ContentAlignment.MiddleLeft,
                    "English labels must align left.");
                Require(((TextBox)form.Controls["description"]).RightToLeft == RightToLeft.No
                    && ((TextBox)form.Controls["description"]).TextAlign == HorizontalAlignment.Left,
                    "English text input must align left.");
                var mixedText = (TextBox)form.Controls["description"];
                // The stored text must come back unchanged; only the reading order may change.
                mixedText.Text = "باراسيتامول 500 mg";
                UiDirection.ApplyContentDirection(mixedText, interfaceLeftToRight: true);
                Require(mixedText.RightToLeft == RightToLeft.Yes && mixedText.TextAlign == HorizontalAlignment.Left
                    && mixedText.Text == "باراسيتامول 500 mg",
                    "Arabic-first native text must use RTL without changing its stored value in English UI.");
                // Switching back to Latin-first text must return the same box to left-to-right.
                mixedText.Text = "Paracetamol 500 mg";
                UiDirection.ApplyContentDirection(mixedText, interfaceLeftToRight: true);
                Require(mixedText.RightToLeft == RightToLeft.No && mixedText.TextAlign == HorizontalAlignment.Left,
                    "Latin-first native text must restore LTR in English UI.");
                Require(((AntdUI.DatePicker)form.Controls["dateInput"]).RightToLeft == RightToLeft.No
                    && ((AntdUI.DatePicker)form.Controls["dateInput"]).TextAlign == HorizontalAlignment.Left,
                    "Structured date input must remain LTR in the English interface.");
                Require(arabicText.RightToLeft == RightToLeft.No
                    && arabicText.TextAlign == HorizontalAlignment.Left, "AntdUI text must align left in English UI.");
                Require(phoneInput.RightToLeft == RightToLeft.No
                    && phoneInput.TextAlign == HorizontalAlignment.Left, "Phone input must remain LTR and align left in English UI.");
                Require(arabicSelect.RightToLeft == RightToLeft.No
                    && arabicSelect.TextAlign == HorizontalAlignment.Left, "AntdUI selection must align left in English UI.");
                // The AntdUI overload moves the alignment as well, so the expected alignment here
                // is Right, unlike the native box, which stayed Left.
                arabicText.Text = "باراسيتامول 500 mg";
                UiDirection.ApplyContentDirection(arabicText, interfaceLeftToRight: true);
                Require(arabicText.RightToLeft == RightToLeft.Yes
                    && arabicText.TextAlign == HorizontalAlignment.Right,
                    "Arabic content must keep its natural direction inside an English AntdUI field.");
                arabicText.Text = "Paracetamol 500 mg";
                UiDirection.ApplyContentDirection(arabicText, interfaceLeftToRight: true);
                Require(arabicText.RightToLeft == RightToLeft.No
                    && arabicText.TextAlign == HorizontalAlignment.Left,
                    "English content must restore LTR direction inside an English AntdUI field.");
                Require(numberInput.RightToLeft == RightToLeft.No
                    && numberInput.TextAlign == HorizontalAlignment.Left, "AntdUI quantity must remain LTR and align left in English UI.");
                Require(((FlowLayoutPanel)form.Controls["actions"]).FlowDirection == FlowDirection.LeftToRight, "English action order must start at the left.");
                Require(((DataGridView)form.Controls["records"]).RightToLeft == RightToLeft.No, "English grid direction must be LTR.");
            }

            // Runs last and builds its own forms, so it does not depend on the fixture state.
            VerifyNativeUndoDirection();
        }

        /// <summary>
        /// Six scenarios: each of the three starting texts, one Arabic-first, one Latin-first and
        /// one empty, in both interface directions.
        /// </summary>
        private static void VerifyNativeUndoDirection()
        {
            // An undoable replacement in either interface direction must keep
            // the direction the field had before the edit.
            foreach (bool english in new[] { false, true })
                foreach (var original in new[] { "صيدلية المُهندس 500 mg", "Pharmacy 500 mg", "" })
                {
                    // A fresh form and box for each scenario, so undo state never carries over
                    // between runs.
                    using (var form = new Form())
                    using (var input = new TextBox())
                    {
                        form.Controls.Add(input);
                        input.Text = original;
                        // The first direction is applied before any handle exists, so the undo
                        // guard cannot block it.
                        UiDirection.ApplyContentDirection(input, english);
                        // Reading Handle creates the native edit control; after that
                        // IsHandleCreated is true and the undo guard applies.
                        var handle = input.Handle;
                        var initialDirection = input.RightToLeft;
                        // Mirrors a live field that re-applies its content direction on every text
                        // change, including the change made by the undoable replacement.
                        input.TextChanged += (_, _) =>
                            UiDirection.ApplyContentDirection(input, english);
                        // The replacement always crosses scripts, Arabic to "TEST-123" or anything
                        // else to Arabic text, so without the guard the direction would flip.
                        var replacement = original.StartsWith("صيدلية", StringComparison.Ordinal)
                            ? "TEST-123"
                            : "صيدلية المُهندس 500 mg";
                        // Selecting all text makes the replacement stand for the whole value.
                        input.SelectAll();
                        if (NativeReplace) SendMessage(input.Handle, EditMessageReplaceSelection,
                            new IntPtr(CanUndoCommand), replacement);
                        else input.SelectedText = replacement;
                        // An unchanged handle shows the control was never recreated, which a
                        // direction change on the native box could cause.
                        Require(input.Text == replacement && input.CanUndo && input.Handle == handle,
                            "Mixed-script replacement must preserve native undo and the edit handle.");
                        Require(input.RightToLeft == initialDirection
                            && input.SelectionStart == replacement.Length && input.SelectionLength == 0,
                            "Undoable edits must retain writing direction and the insertion position.");
                        // An explicit call while CanUndo is still true must also leave the
                        // direction alone.
                        UiDirection.ApplyContentDirection(input, english);
                        input.Undo();
                        Require(input.Text == original && input.Handle == handle,
                            "Native Undo must restore the exact mixed text, including diacritics.");
                        // A second Undo brings the replacement back, as the native edit control
                        // toggles between its last two states.
                        input.Undo();
                        Require(input.Text == replacement, "Native undo toggle must restore the replacement.");

                        // Clears the undo history so the next check only sees the deletion.
                        input.ClearUndo();
                        // Selects the final character; replacing it with an empty string deletes
                        // it like a Backspace.
                        input.Select(input.Text.Length - 1, 1);
                        if (NativeReplace) SendMessage(input.Handle, EditMessageReplaceSelection,
                            new IntPtr(CanUndoCommand), string.Empty);
                        else input.SelectedText = string.Empty;
                        Require(input.Text == replacement.Substring(0, replacement.Length - 1) && input.CanUndo,
                            "Deleting the final character must remain undoable.");
                        input.Undo();
                        Require(input.Text == replacement, "Undo must restore the deleted character.");

                        // A value load is not an edit: no undo buffer exists
                        // afterwards and the field takes its content's
                        // script direction.
                        input.Text = "Loaded English value";
                        UiDirection.ApplyContentDirection(input, english);
                        Require(!input.CanUndo
                            && input.RightToLeft == (english ? RightToLeft.No : RightToLeft.Yes),
                            "A programmatic value load must adopt the current interface direction.");
                        // Arabic text is right-to-left in both interfaces.
                        input.Text = "قيمة عربية جديدة";
                        UiDirection.ApplyContentDirection(input, english);
                        Require(!input.CanUndo
                            && input.RightToLeft == RightToLeft.Yes,
                            "A loaded Arabic value must use RTL after the previous edit history is reset.");
                    }
                }
        }

        /// <summary>
        /// Applies the direction to the form four times in alternation, so repeated switching is
        /// checked as well as a single change.
        /// </summary>
        private static void VerifyCheckboxDirection()
        {
            using (var form = new Form())
            {
                // A plain WinForms Panel sits between the form and the checkbox, so the checkbox
                // is only reached through the child recursion.
                var panel = new Panel();
                var checkbox = DesktopComponents.Checkbox("directionCheckbox", "الرصيد الافتتاحي", true);
                form.Controls.Add(panel);
                panel.Controls.Add(checkbox);

                // Counts CheckedChanged events; any event raised by a direction change makes the
                // count nonzero and fails the check.
                int changes = 0;
                checkbox.CheckedChanged += (_, _) => changes++;

                foreach (bool english in new[] { false, true, false, true })
                {
                    UiDirection.Apply(form, english);
                    Require(checkbox.RightToLeft == (english ? RightToLeft.No : RightToLeft.Yes)
                        && checkbox.TextAlign == (english
                            ? System.Drawing.ContentAlignment.MiddleLeft
                            : System.Drawing.ContentAlignment.MiddleRight),
                        "Nested AntdUI checkbox caption must follow the interface direction.");
                    // Direction changes leave the value and the caption
                    // untouched and raise no change event.
                    Require(checkbox.Checked && changes == 0
                        && checkbox.Text == "الرصيد الافتتاحي",
                        "Direction changes must preserve the checkbox value and stored caption without filter events.");
                }
            }
        }

        /// <summary>
        /// Every control is a direct child with a Name, so the checks can reach each one through
        /// form.Controls[name]; the caller owns and disposes the returned form.
        /// </summary>
        private static Form BuildFixture()
        {
            var form = new Form();
            form.Controls.Add(new Label { Name = "caption", Text = "العنوان", TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
            form.Controls.Add(new TextBox { Name = "description", AccessibleName = "الوصف" });
            form.Controls.Add(new TextBox { Name = "barcodeInput", AccessibleName = "الباركود" });
            form.Controls.Add(DesktopComponents.DatePicker("dateInput", "التاريخ", DateTime.Today));
            form.Controls.Add(DesktopComponents.Input("arabicAntdInput", "اسم الدواء", ""));
            form.Controls.Add(DesktopComponents.Input("phoneAntdInput", "رقم الهاتف", ""));
            form.Controls.Add(DesktopComponents.Select("arabicSelect", "اختيار الدواء", new[] { "باراسيتامول 500 mg" }));
            form.Controls.Add(DesktopComponents.Quantity("quantityInput", "الكمية", 1.25M));
            form.Controls.Add(new FlowLayoutPanel { Name = "actions", FlowDirection = FlowDirection.LeftToRight });
            form.Controls.Add(new DataGridView { Name = "records" });
            return form;
        }

        private static void Require(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Modal prompt with two choices: Cancel for keep editing and OK for discard. Its captions are
    /// written in Arabic and translated only for the English interface.
    /// </summary>
    internal sealed class UnsavedChangesDialog : Form
    {
        /// <summary>
        /// Must be set before any call to Present, because Present reads it to decide whether to
        /// translate.
        /// </summary>
        private readonly bool leftToRight;

        internal UnsavedChangesDialog(bool english)
        {
            leftToRight = english;
            Name = "UnsavedChangesDialog";
            // Captions are written in Arabic; Present passes them through
            // UiLanguageCatalog.Translate only for the English interface.
            Text = Present("تعديلات غير محفوظة");
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            ClientSize = new System.Drawing.Size(500, 240);
            MinimumSize = new System.Drawing.Size(430, 280);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = AppFonts.Create(10F);

            var card = DesktopComponents.Card("unsavedChangesCard");
            card.Dock = DockStyle.Fill;
            card.Padding = new Padding(20);
            var message = new Label
            {
                Name = "unsavedChangesMessage",
                Dock = DockStyle.Fill,
                Text = Present("لديك تعديلات غير محفوظة. يمكنك متابعة التحرير أو الإغلاق وتجاهل هذه التعديلات."),
                AutoEllipsis = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            // The accessible name repeats the visible message for screen readers.
            message.AccessibleName = message.Text;
            card.Controls.Add(message);

            var actions = new FlowLayoutPanel
            {
                Name = "unsavedChangesActions",
                Dock = DockStyle.Bottom,
                Height = 76,
                Padding = new Padding(16, 12, 16, 12),
                WrapContents = false
            };
            var keepEditing = DesktopComponents.Action(
                "keepEditing", Present("متابعة التحرير"), AppIcon.Back, primary: false);
            var discardChanges = DesktopComponents.Action(
                "discardChanges", Present("تجاهل التعديلات"), AppIcon.Close, primary: false);
            // Both buttons get one fixed size, so the two captions line up in the footer.
            keepEditing.Size = discardChanges.Size = new System.Drawing.Size(174, 44);
            keepEditing.TabIndex = 0;
            discardChanges.TabIndex = 1;
            // Each button also sets DialogResult and closes itself in its Click handler.
            keepEditing.DialogResult = DialogResult.Cancel;
            discardChanges.DialogResult = DialogResult.OK;
            keepEditing.Click += (_, _) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            discardChanges.Click += (_, _) =>
            {
                DialogResult = DialogResult.OK;
                Close();
            };
            actions.Controls.Add(keepEditing);
            actions.Controls.Add(discardChanges);

            // UiTheme.Apply and UiDirection.Apply run after all controls are added, so the whole
            // tree is styled and directed, and the lines after them override specific results.
            Controls.Add(card);
            Controls.Add(actions);
            UiTheme.Apply(this);
            UiDirection.Apply(this, english);
            // Overrides what Apply set for this label: in Arabic RightToLeft.Yes together with
            // MiddleLeft, which WinForms mirrors to the right edge, and the long message also gets
            // right-to-left reading order.
            message.RightToLeft = english ? RightToLeft.No : RightToLeft.Yes;
            message.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            message.BackColor = UiTheme.Surface;
            message.ForeColor = UiTheme.Text;
            // With RightToLeft.Yes a FlowLayoutPanel would mirror the flow again, so the panel
            // keeps No and the physical FlowDirection alone sets the button order.
            actions.RightToLeft = RightToLeft.No;
            actions.BackColor = UiTheme.Background;
            actions.FlowDirection = english ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            keepEditing.IconPosition = discardChanges.IconPosition = english
                ? AntdUI.TAlignMini.Left
                : AntdUI.TAlignMini.Right;
            // In the Arabic interface the back icon is requested in its right-to-left form.
            keepEditing.IconSvg = OutlinedIcons.Svg(AppIcon.Back, rtl: !english);
            DesktopComponents.StyleOutlinedFooterAction(keepEditing, destructive: false);
            DesktopComponents.StyleOutlinedFooterAction(discardChanges, destructive: false);
            // Enter and Escape both resolve to keep editing, and focus starts there, so discarding
            // needs an explicit choice of discardChanges.
            AcceptButton = keepEditing;
            CancelButton = keepEditing;
            ActiveControl = keepEditing;
        }

        /// <summary>
        /// Returns the Arabic source text unchanged in the Arabic interface.
        /// </summary>
        private string Present(string text)
        {
            return leftToRight ? UiLanguageCatalog.Translate(text) : text;
        }

        /// <summary>
        /// Returns true only if the user chose discard and the owner is still available after the
        /// dialog closes; a null or unavailable owner returns false without showing anything.
        /// </summary>
        internal static bool ConfirmDiscard(Form owner, bool english)
        {
            if (owner == null || AppNotifications.IsOwnerUnavailable(owner))
                return false;
            try
            {
                DialogResult result;
                using (var dialog = new UnsavedChangesDialog(english))
                    result = dialog.ShowDialog(owner);
                // The owner is checked again because it may have become unavailable while the
                // modal dialog was open.
                return !AppNotifications.IsOwnerUnavailable(owner)
                    && result == DialogResult.OK;
            }
            catch (Exception owned)
                when ((owned is InvalidOperationException
                       || owned is ArgumentException
                       || owned is System.ComponentModel.Win32Exception)
                      && AppNotifications.IsOwnerUnavailable(owner))
            {
                // Only those three exception types, and only when the owner has become
                // unavailable, are turned into false; any other failure propagates to the caller.
                return false;
            }
        }
    }

    /// <summary>
    /// Reads and writes the interface language in the application settings.
    /// </summary>
    internal static class UiLanguageSettings
    {
        /// <summary>
        /// These two values are the only values Load returns.
        /// </summary>
        internal const string Arabic = "Arabic";
        internal const string English = "English";

        internal static string Load()
        {
            try
            {
                // The comparison ignores case, so "english" also loads as English; any other
                // value, including null, falls back to Arabic.
                return string.Equals(Properties.Setings.Default.UiLanguage, English, StringComparison.OrdinalIgnoreCase)
                    ? English
                    : Arabic;
            }
            catch
            {
                // Any failure reading the settings also results in Arabic.
                return Arabic;
            }
        }

        // English presentation is not available; TrySave stores Arabic only.
        internal static bool IsEnglishAvailable => false;

        /// <summary>
        /// Returns false at once for anything but Arabic, in any letter case, including null.
        /// </summary>
        internal static bool TrySave(string language)
        {
            if (!string.Equals(language, Arabic, StringComparison.OrdinalIgnoreCase))
                return false;

            try
            {
                var settings = telvitia.Properties.Setings.Default;
                var previous = settings.UiLanguage;
                try
                {
                    // Always writes the canonical "Arabic" spelling, whatever casing the caller
                    // passed.
                    settings.UiLanguage = Arabic;
                    settings.Save();
                    return true;
                }
                catch (Exception failure)
                {
                    // Puts the old in-memory value back so a failed save does not leave the
                    // settings object changed; a failure while restoring is ignored.
                    try { settings.UiLanguage = previous; } catch { }
                    AppDiagnostics.Log("UiLanguageSettingsSave", failure);
                    return false;
                }
            }
            catch
            {
                // Covers failures reading the settings object itself, before any write was tried.
                return false;
            }
        }
    }
}
