/*
 * Runs self-checks on a currency settings dialog and a language settings dialog, in both
 * right-to-left Arabic and left-to-right English modes, and throws InvalidOperationException at
 * the first broken expectation. Each pass builds the form, shows it off-screen, then for several
 * client sizes calls Prepare and inspects named controls through Require and RequireInside for
 * localized text, alignment, theme colors, containment and header/body/footer stacking. The
 * currency check then drives its preview editor by reading the sample row, changing the grid
 * selection and invoking the clear action, checking the editor after each step. The language check
 * first tests the default form and a saved unavailable language, with the UiLanguage setting
 * restored afterwards.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace telvitia;

internal static partial class ResponsiveLayoutSelfTests
{
    /// <summary>
    /// Checks layout and preview behaviour of CurrencySettingsForm once per reading direction; all
    /// size checks run before the preview interaction, so the interaction sees the form at the last
    /// prepared size.
    /// </summary>
    internal static void VerifyCurrencySettingsLayout()
    {
        // false runs the Arabic right-to-left pass first; the flag also picks the expected text
        // column and the expected alignment in every check below.
        foreach (bool leftToRight in new[] { false, true })
        {
            using var form = new CurrencySettingsForm(true, leftToRight);
            // Hidden from the taskbar, fully transparent and placed far off-screen so the window
            // gets real handles and layout while staying invisible during the run.
            form.ShowInTaskbar = false;
            form.Opacity = 0D;
            form.MaximizeBox = false;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-20000, -20000);
            form.Show();
            // Pumps pending show and layout messages before resizing, so the minimum-size resize
            // acts on a laid-out window.
            Application.DoEvents();
            // The first size tested is form.ClientSize read after this resize, so the smallest
            // case is whatever client area the minimum outer size produces; the other three widen
            // from 520 to 1024 at a fixed height of 680.
            OwnedTestWindowViewport.ResizeOuter(form, form.MinimumSize);
            foreach (Size size in new[] { form.ClientSize, new Size(520, 680), new Size(760, 680), new Size(1024, 680) })
            {
                Prepare(form, size);
                // Each row holds a control name, its expected English accessible name and its
                // expected Arabic one; leftToRight picks index 1, otherwise index 2.
                string[][] accessibleRelationship = new[]
                {
                    new[] { "panelHeader", "Currencies and countries", "العملات والدول" },
                    new[] { "panelBody", "Currency settings", "إعدادات العملات" },
                    new[] { "panelGrid", "Currency list", "قائمة العملات" },
                    new[] { "gridCurrencies", "Currency list", "قائمة العملات" },
                    new[] { "panelEditor", "Currency details", "بيانات العملة" },
                    new[] { "currencyFields", "Currency details", "بيانات العملة" },
                    new[] { "currencyFooter", "Currency actions", "إجراءات العملات" },
                    new[] { "currencyActions", "Currency actions", "إجراءات العملات" },
                    new[] { "txtCurrencySymbol", "Currency symbol", "اختصار أو علامة العملة" }
                };
                foreach (string[] relationship in accessibleRelationship)
                {
                    // Single throws when the name is found zero times or more than once in the
                    // whole control tree, so a duplicate name also fails the check.
                    var element = form.Controls.Find(relationship[0], true).Single();
                    if (element.AccessibleName != relationship[leftToRight ? 1 : 2])
                    {
                        Console.Error.WriteLine("FAIL currency accessible name: " + relationship[0]);
                        throw new InvalidOperationException(
                            "Currency accessible name is missing or not localized: " + relationship[0]);
                    }
                }
                var readActions = Require<Panel>(form, "currencyReadActions");
                var refreshButton = Require<AntdUI.Button>(form, "refreshCurrencies");
                RequireInside(readActions, refreshButton, "currency refresh action " + size);
                // The refresh button needs 28 pixels beyond its measured text; for text measuring
                // 60 pixels, Width must be at least 88, and it must also carry localized text and
                // a non-empty accessible description.
                int refreshTextWidth = TextRenderer.MeasureText(refreshButton.Text, refreshButton.Font).Width;
                if (refreshButton.Width < refreshTextWidth + 28 ||
                    refreshButton.Text != (leftToRight ? "Refresh" : "تحديث") ||
                    string.IsNullOrEmpty(refreshButton.AccessibleDescription))
                {
                    throw new InvalidOperationException("Currency refresh action is clipped or inaccessible at " + size);
                }
                var panelEditor = Require<AntdUI.Panel>(form, "panelEditor");
                var header = Require<Panel>(form, "panelHeader");
                var title = Require<Label>(header, "lblTitle");
                var subtitle = Require<Label>(header, "lblSubtitle");
                var gridPanel = Require<Panel>(form, "panelGrid");
                var footer = Require<Panel>(form, "currencyFooter");
                var body = Require<Panel>(form, "panelBody");
                var fields = Require<TableLayoutPanel>(form, "currencyFields");
                var actions = Require<FlowLayoutPanel>(form, "currencyActions");
                // One combined condition covers title text and alignment, title above subtitle,
                // subtitle inside the header padding, editor and grid minimum heights, no
                // horizontal scrollbars, a footer flush with the form bottom, a body ending
                // exactly at the footer top, and footer color; the message dumps every value so a
                // single failure shows which part broke.
                if (form.Text != (leftToRight ? "Currency settings" : "إعدادات العملات")
                    || title.Text != (leftToRight ? "Currencies and countries" : "العملات والدول")
                    || title.TextAlign != (leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight)
                    || title.Bottom > subtitle.Top || subtitle.Height < 24
                    || subtitle.Bottom > header.ClientSize.Height - header.Padding.Bottom
                    || panelEditor.Radius != 12 || panelEditor.Shadow != 0
                    || panelEditor.Height < 220
                    || gridPanel.Height < 70
                    || fields.HorizontalScroll.Visible
                    || actions.HorizontalScroll.Visible
                    || footer.Bottom != form.ClientSize.Height
                    || body.Bottom != footer.Top
                    || (object)actions.Parent != footer
                    || footer.BackColor.ToArgb() != UiTheme.Background.ToArgb())
                {
                    throw new InvalidOperationException(
                        "Currency settings bilingual layout is not usable at " + size
                        + ": form='" + form.Text + "', title='" + title.Text
                        + "', titleBounds=" + title.Bounds
                        + ", subtitleBounds=" + subtitle.Bounds
                        + ", header=" + header.ClientRectangle
                        + ", editor=" + panelEditor.Bounds
                        + ", grid=" + gridPanel.Bounds
                        + ", fieldsHScroll=" + fields.HorizontalScroll.Visible
                        + ", actionsHScroll=" + actions.HorizontalScroll.Visible
                        + ", titleAlign=" + title.TextAlign
                        + ", actionsParent=" + ((object)actions.Parent == footer)
                        + ", footerColor=" + footer.BackColor + "/" + UiTheme.Background
                        + ", footer=" + footer.Bounds
                        + ", body=" + body.Bounds
                        + ", ltr=" + leftToRight + ".");
                }
                var currencyGrid = Require<DataGridView>(form, "gridCurrencies");
                // The grid must fit its header plus one template row plus 8 pixels; with a
                // 40-pixel header and 36-pixel rows it needs a client height of at least 84.
                if (currencyGrid.ClientSize.Height < currencyGrid.ColumnHeadersHeight + currencyGrid.RowTemplate.Height + 8)
                    throw new InvalidOperationException("Currency list cannot show a full row at " + size);
                foreach (var labelName in new[] { "currencyCountryLabel", "currencyNameLabel", "currencyCodeLabel", "currencySymbolLabel" })
                {
                    var label = Require<Label>(fields, labelName);
                    // Colors are compared through ToArgb so a named color and an equal ARGB value
                    // match; labels must sit bottom-aligned toward the reading edge and be at
                    // least 100 by 20.
                    if (label.ForeColor.ToArgb() != UiTheme.Text.ToArgb() || label.BackColor.ToArgb() != UiTheme.Surface.ToArgb() ||
                        label.TextAlign != (leftToRight ? ContentAlignment.BottomLeft : ContentAlignment.BottomRight) ||
                        label.Width < 100 || label.Height < 20)
                        throw new InvalidOperationException("Currency field label is clipped or loses theme contrast: " + labelName + " at " + size + ".");
                }
                var systemChoice = Require<CheckBox>(fields, "chkSystemCurrency");
                // The system-currency checkbox must lie vertically within the field grid's client
                // area at every size.
                if (systemChoice.Bottom > fields.ClientSize.Height || systemChoice.Top < 0)
                    throw new InvalidOperationException("Currency system choice is clipped by the field grid at " + size + ".");
                foreach (var inputName in new[] { "txtCountry", "txtCurrencyName", "txtCurrencyCode", "txtCurrencySymbol" })
                {
                    var input = Require<AntdUI.Input>(fields, inputName);
                    RequireInside(fields, input, "currency input " + inputName + " " + size);
                    // Each input must be exactly 44 pixels high, not merely at least 44, and carry
                    // an accessible name.
                    if (input.Height != 44 || string.IsNullOrWhiteSpace(input.AccessibleName))
                        throw new InvalidOperationException("Currency AntdUI field is too small or unnamed: " + inputName + " at " + size + ".");
                }
                var preflightCode = Require<AntdUI.Input>(fields, "txtCurrencyCode");
                var preflightCountry = Require<AntdUI.Input>(fields, "txtCountry");
                // These directions are fixed in both passes: the code input stays left-to-right
                // and left-aligned, the country input right-to-left and right-aligned, whatever
                // the form direction.
                if (preflightCode.RightToLeft != RightToLeft.No || preflightCode.TextAlign != HorizontalAlignment.Left ||
                    preflightCountry.RightToLeft != RightToLeft.Yes || preflightCountry.TextAlign != HorizontalAlignment.Right)
                    throw new InvalidOperationException("Currency names and ISO codes lost their intended text directions at " + size + ".");
                foreach (var actionName in new[] { "btnSave", "btnSetSystem", "btnDelete", "btnClear" })
                {
                    var button = Require<AntdUI.Button>(actions, actionName);
                    RequireInside(actions, button, "currency footer action " + actionName + " " + size);
                    // Each footer action must be at least 100 by 44 with a 1-pixel border in
                    // UiTheme.Primary, an SVG icon and an accessible name; a null
                    // DefaultBorderColor fails through HasValue.
                    if (button.Width < 100 || button.Height < 44 ||
                        button.BorderWidth != 1F || !button.DefaultBorderColor.HasValue ||
                        button.DefaultBorderColor.Value.ToArgb() != UiTheme.Primary.ToArgb() ||
                        string.IsNullOrWhiteSpace(button.IconSvg) || string.IsNullOrWhiteSpace(button.AccessibleName))
                        throw new InvalidOperationException("Currency action is missing its green AntdUI outline and accessible label: " + actionName);
                }
            }

            var country = Require<AntdUI.Input>(form, "txtCountry");
            var currency = Require<AntdUI.Input>(form, "txtCurrencyName");
            var code = Require<AntdUI.Input>(form, "txtCurrencyCode");
            var system = Require<CheckBox>(form, "chkSystemCurrency");
            // The preview starts on the first sample row with the system checkbox set, while save,
            // delete and set-system stay disabled.
            if (country.Text != "اليمن" || currency.Text != "الريال اليمني" || code.Text != "YER" || !system.Checked
                || Require<AntdUI.Button>(form, "btnSave").Enabled || Require<AntdUI.Button>(form, "btnDelete").Enabled
                || Require<AntdUI.Button>(form, "btnSetSystem").Enabled)
                throw new InvalidOperationException("Currency preview must populate sample data without enabling persistent actions.");
            var grid = Require<DataGridView>(form, "gridCurrencies");
            // The column is looked up by its Arabic key in both passes; only its HeaderText is
            // expected to change with direction, along with the grid's RightToLeft.
            if (grid.Columns["الدولة"].HeaderText != (leftToRight ? "Country" : "الدولة")
                || grid.RightToLeft != (leftToRight ? RightToLeft.No : RightToLeft.Yes))
                throw new InvalidOperationException("Currency grid headers or direction are not localized.");
            // Clearing first leaves row 1 as the only selected row; the editor is then expected to
            // follow it, showing SAR with the system checkbox cleared.
            grid.ClearSelection();
            grid.Rows[1].Selected = true;
            if (country.Text != "السعودية" || code.Text != "SAR" || system.Checked
                || Require<AntdUI.Button>(form, "btnDelete").Enabled)
                throw new InvalidOperationException("Currency preview selection must update the editor without enabling deletion.");
            // OnClick is protected on Control, so reflection calls it on btnClear to raise its
            // Click handlers as a real click would.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(
                Require<AntdUI.Button>(form, "btnClear"), new object[] { EventArgs.Empty });
            // After clearing, all three checked inputs are empty, the checkbox is off and delete
            // and set-system stay disabled; save is not checked at this step.
            if (country.Text.Length != 0 || currency.Text.Length != 0 || code.Text.Length != 0 || system.Checked
                || Require<AntdUI.Button>(form, "btnDelete").Enabled
                || Require<AntdUI.Button>(form, "btnSetSystem").Enabled)
                throw new InvalidOperationException("New currency action must clear the preview editor without enabling writes.");
        }
    }

    /// <summary>
    /// Runs three stages: the default form, the form with a saved unavailable language, then
    /// preview layout checks per direction and size.
    /// </summary>
    private static void VerifyLanguageSettingsLayout()
    {
        using (var defaultForm = new LanguageSettingsForm())
        {
            // With no constructor arguments save is enabled, the English option disabled and
            // Arabic checked, unlike the preview form below where save must be disabled.
            if (!Require<AntdUI.Button>(defaultForm, "languageSaveButton").Enabled
                || Require<RadioButton>(defaultForm, "languageEnglishOption").Enabled
                || !Require<RadioButton>(defaultForm, "languageArabicOption").Checked)
                throw new InvalidOperationException("Language settings must keep Arabic available without enabling incomplete English.");
        }
        // Keeps the current setting so the finally block restores it even when construction or a
        // check throws; otherwise a failed run would leave "English" stored.
        string original = Properties.Setings.Default.UiLanguage;
        try
        {
            // Storing "English" simulates a saved language that cannot be chosen; the form must
            // still show Arabic checked and English unchecked and disabled.
            Properties.Setings.Default.UiLanguage = "English";
            using var unavailableForm = new LanguageSettingsForm();
            if (!Require<RadioButton>(unavailableForm, "languageArabicOption").Checked
                || Require<RadioButton>(unavailableForm, "languageEnglishOption").Checked
                || Require<RadioButton>(unavailableForm, "languageEnglishOption").Enabled)
                throw new InvalidOperationException("An unavailable saved language must display the active Arabic option.");
        }
        finally
        {
            Properties.Setings.Default.UiLanguage = original;
        }

        foreach (bool leftToRight in new[] { false, true })
        {
            // Unlike the currency pass, this form is shown without zero opacity or a message pump
            // before sizing.
            using var form = new LanguageSettingsForm(true, leftToRight);
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-20000, -20000);
            form.Show();
            // Three sizes are tested; 420 by 310 is the smallest and is the only one that runs the
            // scroll check at the end of the loop.
            foreach (Size size in new[] { new Size(420, 310), new Size(620, 420), new Size(900, 650) })
            {
                Prepare(form, size);
                var header = Require<Panel>(form, "languageHeader");
                var title = Require<Label>(form, "languageTitle");
                var subtitle = Require<Label>(form, "languageSubtitle");
                var body = Require<AntdUI.Panel>(form, "languageBody");
                var arabicRow = Require<AntdUI.Panel>(form, "languageArabicRow");
                var arabicCaption = Require<Label>(arabicRow, "languageArabicCaption");
                var englishRow = Require<AntdUI.Panel>(form, "languageEnglishRow");
                var englishCaption = Require<Label>(englishRow, "languageEnglishCaption");
                var englishChoice = Require<RadioButton>(englishRow, "languageEnglishOption");
                // The Arabic option is found from the body, not its row; RequireInside later
                // confirms it still lies within the Arabic row.
                var arabicChoice = Require<RadioButton>(body, "languageArabicOption");
                var status = Require<Label>(form, "languageStatus");
                var footer = Require<Panel>(form, "languageActions");
                var save = Require<AntdUI.Button>(footer, "languageSaveButton");
                var close = Require<AntdUI.Button>(footer, "languageCloseButton");
                // The header must start at the top and the body must span exactly from header
                // bottom to footer top, with the footer at the form bottom; the body's card fill
                // (Back) is Surface while its BackColor is Background, and AutoScroll must be on
                // for small sizes.
                if (header.Top != 0 || header.BackColor != UiTheme.Background
                    || title.ForeColor != UiTheme.Text
                    || !body.Back.HasValue || body.Back.Value.ToArgb() != UiTheme.Surface.ToArgb()
                    || body.BackColor.ToArgb() != UiTheme.Background.ToArgb()
                    || body.Top != header.Bottom || body.Bottom != footer.Top
                    || footer.Bottom != form.ClientSize.Height || !body.AutoScroll)
                    throw new InvalidOperationException("Language settings header, scrollable body, and fixed footer overlap at " + size + ".");
                // Subtitle and Arabic caption must share the title's alignment, which follows the
                // reading direction.
                if (form.Text != (leftToRight ? "Language center" : "مركز اللغة")
                    || title.Text != (leftToRight ? "Interface language" : "لغة الواجهة")
                    || title.TextAlign != (leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight)
                    || subtitle.TextAlign != title.TextAlign || arabicCaption.TextAlign != title.TextAlign
                    || arabicCaption.Text != (leftToRight ? "Arabic (default)" : "العربية (الافتراضية)"))
                    throw new InvalidOperationException("Language settings visible text or direction failed at " + size + ".");
                // DefaultBorderColor is compared straight against Primary here, so a null value
                // counts as a mismatch.
                if (save.BorderWidth != 1F || close.BorderWidth != 1F || save.DefaultBorderColor != UiTheme.Primary
                    || close.DefaultBorderColor != UiTheme.Primary || string.IsNullOrWhiteSpace(save.IconSvg)
                    || string.IsNullOrWhiteSpace(close.IconSvg) || string.IsNullOrWhiteSpace(save.AccessibleName)
                    || string.IsNullOrWhiteSpace(close.AccessibleName))
                    throw new InvalidOperationException("Language settings actions lost their accessible green AntdUI outline at " + size
                        + ": borders=" + save.BorderWidth + "/" + close.BorderWidth
                        + ", colors=" + save.DefaultBorderColor + "/" + close.DefaultBorderColor
                        + ", icons=" + (!string.IsNullOrWhiteSpace(save.IconSvg)) + "/"
                        + (!string.IsNullOrWhiteSpace(close.IconSvg)) + ".");
                RequireInside(footer, save, "language save " + size);
                RequireInside(footer, close, "language close " + size);
                RequireInside(arabicRow, arabicCaption, "language Arabic caption " + size);
                RequireInside(englishRow, englishCaption, "language English caption " + size);
                // The radio must sit on the reading edge of its caption: left of it in English
                // mode, right of it in Arabic; with the caption at Left 40 and the choice at Left
                // 20 the English pass succeeds.
                if (arabicRow.BackColor.ToArgb() != UiTheme.Surface.ToArgb() || (leftToRight
                        ? arabicChoice.Left >= arabicCaption.Left
                        : arabicChoice.Left <= arabicCaption.Left))
                    throw new InvalidOperationException("Arabic language option must remain beside its caption on the reading edge at " + size
                        + ": choice=" + arabicChoice.Bounds + ", caption=" + arabicCaption.Bounds
                        + ", rowColorMatch=" + (arabicRow.BackColor.ToArgb() == UiTheme.Surface.ToArgb())
                        + ", leftToRight=" + leftToRight + ".");
                // The English row must stay disabled, use muted caption text on a Surface row,
                // follow the same side rule and match the caption exactly, including the dash; the
                // message prints each character of the actual and expected captions as four-digit
                // hex so invisible differences show.
                if (englishChoice.Enabled || englishRow.BackColor.ToArgb() != UiTheme.Surface.ToArgb()
                    || englishCaption.ForeColor.ToArgb() != UiTheme.MutedText.ToArgb()
                    || (leftToRight
                        ? englishChoice.Left >= englishCaption.Left
                        : englishChoice.Left <= englishCaption.Left)
                    || englishCaption.Text != (leftToRight ? "English — in progress" : "English — قيد الإعداد"))
                    throw new InvalidOperationException("Unavailable English language must remain readable on the reading edge at " + size
                        + ": choice=" + englishChoice.Bounds + ", caption=" + englishCaption.Bounds
                        + ", colors=" + englishRow.BackColor + "/" + body.BackColor + "/" + englishCaption.ForeColor
                        + ", expected=" + UiTheme.MutedText + ", enabled=" + englishChoice.Enabled
                        + ", rowColorMatch=" + (englishRow.BackColor.ToArgb() == UiTheme.Surface.ToArgb())
                        + ", textColorMatch=" + (englishCaption.ForeColor.ToArgb() == UiTheme.MutedText.ToArgb())
                        + ", captionText='" + englishCaption.Text + "', expectedText='"
                        + (leftToRight ? "English — in progress" : "English — قيد الإعداد")
                        + "', captionCodes=" + string.Concat(englishCaption.Text.Select(character => ((int)character).ToString("X4") + " "))
                        + ", expectedCodes=" + string.Concat((leftToRight ? "English — in progress" : "English — قيد الإعداد").Select(character => ((int)character).ToString("X4") + " "))
                        + "', leftToRight=" + leftToRight + ".");
                // Both option cards use radius 12 with no shadow; save is the accept button, close
                // is the cancel button returning DialogResult.Cancel, and save stays disabled in
                // this preview mode.
                if (arabicRow.Radius != 12 || englishRow.Radius != 12 || arabicRow.Shadow != 0 || englishRow.Shadow != 0
                    || form.AcceptButton != save || form.CancelButton != close || close.DialogResult != DialogResult.Cancel
                    || save.Enabled)
                    throw new InvalidOperationException("Language shared cards/dialog contract failed at " + size);
                RequireInside(arabicRow, arabicChoice, "Arabic language option");
                RequireInside(englishRow, englishChoice, "English language option");
                RequireInside(arabicRow, arabicCaption, "Arabic language caption");
                RequireInside(englishRow, englishCaption, "English language caption");
                // Save must come before close from the reading edge: left of it in English mode
                // and right of it in Arabic.
                if (leftToRight ? save.Left >= close.Left : save.Left <= close.Left)
                    throw new InvalidOperationException("Language settings actions are not on the reading edge at " + size + ".");
                // Ordinal StartsWith compares exact characters, independent of the current
                // culture.
                if (save.Text != (leftToRight ? "Save" : "حفظ") || close.Text != (leftToRight ? "Close" : "إغلاق")
                    || !status.AccessibleName.StartsWith(leftToRight ? "Language availability:" : "حالة توفر اللغة:", StringComparison.Ordinal))
                    throw new InvalidOperationException("Language settings actions or status are not fully localized at " + size + ".");
                // At the smallest height the status label may fall outside the visible body, so it
                // is scrolled into view and messages are pumped before checking.
                if (size.Height == 310)
                {
                    body.ScrollControlIntoView(status);
                    Application.DoEvents();
                    // Both rectangles are converted to screen coordinates because the body and the
                    // status label use different client coordinate spaces.
                    if (!body.RectangleToScreen(body.ClientRectangle).Contains(status.RectangleToScreen(status.ClientRectangle)))
                        throw new InvalidOperationException("Language status did not scroll into the visible card at minimum size.");
                }
            }
        }
    }
}
