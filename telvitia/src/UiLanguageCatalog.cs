/*
 * Switches a WinForms screen from Arabic to English text and left-to-right layout. Translate looks
 * up the trimmed text in the ArabicToEnglish dictionary, then checks two known Arabic prefixes,
 * and otherwise returns the input unchanged. Apply walks a form's control tree recursively,
 * clearing right-to-left settings, left-aligning text and checkboxes, and translating captions,
 * accessible names and grid headers. IsEnglishActive decides whether GetDisplayText and Format
 * translate at all.
 */
using System;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class UiLanguageCatalog
    {
        internal static bool IsEnglishActive
        {
            get
            {
                // English counts as active only when it is available and the saved setting equals
                // "English" in any letter case; the setting is loaded again on every read.
                return UiLanguageSettings.IsEnglishAvailable
                    && string.Equals(UiLanguageSettings.Load(), "English", StringComparison.OrdinalIgnoreCase);
            }
        }

        internal static string GetDisplayText(string arabicText)
        {
            return IsEnglishActive ? Translate(arabicText) : arabicText;
        }

        internal static string Format(bool english, string template, params object[] values)
        {
            // The template is translated before the values are inserted, so dictionary keys must
            // match the raw template with its placeholders, not the filled-in text.
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, english ? Translate(template) : template, values);
        }

        internal static string Translate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            string translated;
            string trimmed = text.Trim();
            // A dictionary hit returns the translation without the original's surrounding
            // whitespace, while a miss at the end returns the untrimmed original.
            if (ArabicToEnglish.TryGetValue(trimmed, out translated)) return translated;
            // The part after the prefix is kept as is, so the prefix followed by "main.db" becomes
            // "Active database: main.db".
            if (trimmed.StartsWith("قاعدة التشغيل: ", StringComparison.Ordinal)) return "Active database: " + trimmed.Substring("قاعدة التشغيل: ".Length);
            if (trimmed.StartsWith("رصيد العميل المتاح: ", StringComparison.Ordinal)) return "Available customer credit: " + trimmed.Substring("رصيد العميل المتاح: ".Length);

            return text;
        }

        internal static void Apply(Form form)
        {
            if (form == null) return;
            form.RightToLeft = RightToLeft.No;
            // RightToLeftLayout exists only on Form, so the form is handled here before its
            // children go through the Control overload.
            form.RightToLeftLayout = false;
            TranslateControl(form);
            foreach (Control control in form.Controls) Apply(control);
            UiTheme.ApplyStatusStripPresentation(form, true);
        }
        internal static void Apply(Control control)
        {
            if (control == null) return;
            control.RightToLeft = RightToLeft.No;
            TranslateControl(control);

            if (control is Label label) label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            if (control is TextBox textBox) textBox.TextAlign = HorizontalAlignment.Left;
            if (control is CheckBox checkBox)
            {
                checkBox.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                checkBox.CheckAlign = System.Drawing.ContentAlignment.MiddleLeft;
            }
            if (control is RadioButton radioButton)
            {
                radioButton.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                radioButton.CheckAlign = System.Drawing.ContentAlignment.MiddleLeft;
            }
            if (control is ComboBox comboBox) comboBox.RightToLeft = RightToLeft.No;
            if (control is FlowLayoutPanel flow && flow.FlowDirection == FlowDirection.RightToLeft) flow.FlowDirection = FlowDirection.LeftToRight;
            if (control is DataGridView grid)
            {
                grid.RightToLeft = RightToLeft.No;
                // Column headers are not child controls, so TranslateControl never reaches them
                // and they are translated here.
                foreach (DataGridViewColumn column in grid.Columns) column.HeaderText = Translate(column.HeaderText);
            }
            foreach (Control child in control.Controls) Apply(child);
        }

        private static void TranslateControl(Control control)
        {
            if (control == null) return;

            // These controls hold user input or data values, so their Text is left alone, but
            // their accessible name is still translated.
            bool isInputOrBusinessValue = control is BusinessValueLabel || control is HomeSessionHeader
                || control is TextBoxBase || control is ComboBox || control is AntdUI.Input
                || control is AntdUI.Select || control is AntdUI.DatePicker || control is DateTimePicker
                || control is NumericUpDown;

            if (!string.IsNullOrWhiteSpace(control.AccessibleName))
            {
                string accessibleName = Translate(control.AccessibleName);
                if (!string.Equals(accessibleName, control.AccessibleName, StringComparison.Ordinal))
                {
                    control.AccessibleName = accessibleName;
                }
            }

            if (isInputOrBusinessValue || string.IsNullOrWhiteSpace(control.Text)) return;
            string translated = Translate(control.Text);
            // Text is written only when the translation differs, so untranslated controls stay
            // unchanged.
            if (!string.Equals(translated, control.Text, StringComparison.Ordinal)) control.Text = translated;
        }
    }
}
