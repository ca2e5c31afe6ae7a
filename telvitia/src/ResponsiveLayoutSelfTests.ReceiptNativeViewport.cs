/*
 * Headless layout self-tests for the receipt voucher form. Each case builds a fresh form for one
 * combination of theme, direction, payment view and outer frame size, then shows it away from the
 * visible desktop. It resizes the real frame, switches the payment method through reflection and
 * fails on the first clipped, overlapping, unreachable or unfocusable element by throwing
 * InvalidOperationException. The shared Setings.Default.ThemeMode is overwritten per case and
 * restored in a finally block. Both methods print a PASS line per case and a summary once every
 * combination has passed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using telvitia.Properties;

namespace telvitia;

internal static partial class ResponsiveLayoutSelfTests
{
    /// <summary>
    /// Runs 64 cases: 2 themes × 2 directions × 2 font sizes × 2 voucher kinds × 4 frame sizes.
    /// Every case shows the cheque sidebar and checks caption height, the themed scrollbar, focus,
    /// Tab order, and that the focused bank field stays visible after shrinking to 960×600.
    /// </summary>
    public static void VerifyReceiptSidebarNativeOnly()
    {
        // Saved so the finally block can put back the user's theme even when a case throws midway.
        var originalTheme = Setings.Default.ThemeMode;
        // Non-public instance lookup, needed because SetPaymentMethod is private to
        // ReceiptVoucherForm.
        var flags = BindingFlags.Instance | BindingFlags.NonPublic;
        try
        {
            foreach (var theme in new[] { "Light", "Dark" })
            foreach (var english in new[] { false, true })
            foreach (var enlarged in new[] { false, true })
            foreach (var kind in new[] { "ReceiptExternal", "PaymentExternal" })
            foreach (var requested in new[]
                     {
                         new Size(960, 600),
                         new Size(1024, 768),
                         new Size(1366, 768),
                         new Size(1920, 1080)
                     })
            {
                // The form reads ThemeMode while it is built, so the theme must be set before the
                // constructor below runs.
                Setings.Default.ThemeMode = theme;
                // Fonts are created per case and disposed with `using`; they are only assigned to
                // labels when `enlarged` is true.
                using var captionFont = AppFonts.Create(15.75F);
                using var chequeTitleFont = AppFonts.Create(27F);
                using var form = new ReceiptVoucherForm(kind, true);
                // These strings stay "none" unless the form starts closing or disposing, so a
                // lifetime failure message shows which of the two happened.
                var closeReason = "none";
                var closingStack = "none";
                var disposalStack = "none";
                form.FormClosing += (_, args) =>
                {
                    closeReason = args.CloseReason.ToString();
                    closingStack = Environment.StackTrace.Replace(Environment.NewLine, " | ");
                };
                // Only the first Disposed call records a stack, so a later dispose cannot
                // overwrite the earliest trace.
                form.Disposed += (_, _) =>
                {
                    if (disposalStack == "none")
                        disposalStack = Environment.StackTrace.Replace(Environment.NewLine, " | ");
                };
                // Wraps every frame resize so an ObjectDisposedException becomes an error that
                // names the exact case and both captured stacks.
                Action<Size> resize = requested =>
                {
                    try
                    {
                        OwnedTestWindowViewport.ResizeOuter(form, requested);
                    }
                    catch (ObjectDisposedException exception)
                    {
                        throw new InvalidOperationException(
                            $"Receipt sidebar lifetime failure: theme={theme}; english={english}; enlarged={enlarged}; kind={kind}; requested={requested}; disposed={form.IsDisposed}; disposing={form.Disposing}; closeReason={closeReason}; closingStack={closingStack}; disposalStack={disposalStack}",
                            exception);
                    }
                };
                UiDirection.Apply(form, english);
                form.ApplyReceiptCurrencyPresentation(english);
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                // Manual start position is required for this Location to be used; the window is
                // shown far from the usual screen area so tests do not cover the user's desktop.
                form.Location = new Point(-20000, -20000);
                form.Show();
                // Pumps the message queue so handles are created and the first layout runs before
                // the frame is resized.
                Application.DoEvents();
                resize(requested);
                // Single() makes the test fail if the wrapper holds anything other than exactly
                // one FlowLayoutPanel, which is passed to SetPaymentMethod as the payment-mode
                // strip.
                var mode = Require<TableLayoutPanel>(form, "receiptVoucherForm")
                    .Controls.OfType<FlowLayoutPanel>().Single();
                typeof(ReceiptVoucherForm)
                    .GetMethod("SetPaymentMethod", flags)!
                    .Invoke(form, ["Cheque", mode]);
                Application.DoEvents();
                var chequePanel = Require<Panel>(form, "receiptVoucherChequePanel");
                var bank = Require<TextBox>(form, "receiptVoucherChequeBank");
                // Mixed Arabic and Latin text; the theme loop below checks that this exact value
                // survives both live switches.
                bank.Text = "بنك اليمن - Yemen 01";
                // Theme-only changes reapply their flat palettes while preserving user data.
                foreach (var switchedTheme in new[] { theme == "Light" ? "Dark" : "Light", theme })
                {
                    Setings.Default.ThemeMode = switchedTheme;
                    UiTheme.Apply(form);
                    if (bank.Text != "بنك اليمن - Yemen 01" ||
                        Require<Panel>(form, "receiptVoucherHeader").BackColor != UiTheme.Background ||
                        Require<Panel>(form, "receiptVoucherToolbar").BackColor != UiTheme.Background)
                        throw new InvalidOperationException("Receipt live theme switch changes bank data or loses flat surfaces.");
                }
                // Direction and currency presentation are reapplied after the theme switches,
                // followed by a resize, so the checks that follow see the layout those calls
                // produce.
                UiDirection.Apply(form, english);
                form.ApplyReceiptCurrencyPresentation(english);
                resize(requested);
                // Full theme reapply restores the flat footer after both live switches.
                if (Require<Panel>(form, "receiptVoucherHeader").BackColor != UiTheme.Background ||
                    Require<Panel>(form, "receiptVoucherToolbar").BackColor != UiTheme.Background ||
                    Require<Panel>(form, "receiptVoucherSideGap").BackColor != UiTheme.Background)
                    throw new InvalidOperationException("Receipt theme reapply loses its flat header/footer/gap.");
                // Enlarged cases swap in larger fonts after layout, so the caption check below
                // proves the labels still have room for the bigger text.
                if (enlarged)
                    foreach (var caption in chequePanel.Controls.OfType<Label>())
                        caption.Font = caption.Name == "receiptVoucherChequeTitle" ? chequeTitleFont : captionFont;
                foreach (var caption in chequePanel.Controls.OfType<Label>())
                {
                    // Measures wrapped height with the width fixed to the label's client width and
                    // an unbounded height. NoPrefix keeps '&' literal. For example, a needed
                    // height of 46 against a label height of 40 throws.
                    var needed = TextRenderer.MeasureText(
                        caption.Text, caption.Font,
                        new Size(caption.ClientSize.Width, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                    if (caption.Height < needed)
                        throw new InvalidOperationException(
                            $"Cheque sidebar caption clips: {caption.Text}; needed={needed}; actual={caption.Height}; frame={requested}");
                }
                Require<Panel>(form, "receiptVoucherSide");
                // Find may yield null, which this check treats as failure. A TabStop scrollbar
                // would add an extra focus stop when tabbing through the sidebar.
                var viewport = Find<ThemedDocumentViewport>(form, "receiptVoucherSideViewport");
                if (viewport is null ||
                    viewport.YScroll.BackColor != UiTheme.Background ||
                    viewport.ContentViewport.BackColor != UiTheme.Background ||
                    viewport.YScroll.TabStop)
                    throw new InvalidOperationException("Cheque sidebar does not use the shared themed scrollbar.");
                var host = Require<Panel>(form, "receiptVoucherSideContent");
                // The content host must match the viewport's client width exactly; a narrower host
                // means width is still held back for a second scrollbar.
                var requiredHostWidth = host.Width;
                if (requiredHostWidth != viewport.ContentViewport.ClientSize.Width)
                    throw new InvalidOperationException(
                        $"Sidebar content leaves duplicate scrollbar reserve: host={host.Width}; viewport={viewport.ContentViewport.ClientSize.Width}");
                // Visibility is judged against the viewport's client area in screen coordinates,
                // because the field and the viewport have different parents.
                var clip = viewport.ContentViewport;
                foreach (var name in new[]
                {
                    "receiptVoucherChequeNumber", "receiptVoucherChequeDate",
                    "receiptVoucherChequeStatus", "receiptVoucherChequeBank"
                })
                {
                    // Focus() returning false, or a missing control, fails the case for that field
                    // name.
                    var input = Find<Control>(form, name);
                    if (input is null || !input.Focus())
                        throw new InvalidOperationException("Cheque sidebar input cannot receive focus: " + name);
                    Application.DoEvents();
                    // AntdUI-wrapped fields are measured by their wrapping panel, so the caption
                    // and size checks use the visible frame rather than the inner editor.
                    var container = input.Parent is AntdUI.Panel ? input.Parent : input;
                    var caption = Require<Label>(form, name + "Caption");
                    // Each caption is looked up by the field name plus "Caption" and must end at
                    // or above the top of its field.
                    if (caption.Bottom > container.Top)
                        throw new InvalidOperationException("Cheque caption is below or overlaps its field: " + name);
                    // A field container shorter than 44 px, or one not fully inside the viewport
                    // after focusing, fails.
                    if (container.Height < 44 ||
                        !clip.RectangleToScreen(clip.ClientRectangle).Contains(container.RectangleToScreen(container.ClientRectangle)))
                        throw new InvalidOperationException("Cheque sidebar focused field remains outside viewport: " + name);
                }
                // Tab must walk the cheque fields in order from the cheque number.
                Require<AntdUI.Input>(form, "receiptVoucherChequeNumber").Focus();
                foreach (var name in new[]
                {
                    "receiptVoucherChequeDate", "receiptVoucherChequeStatus", "receiptVoucherChequeBank"
                })
                {
                    // Arguments mean forward, tab stops only, nested controls included, and no
                    // wrap-around. ContainsFocus accepts focus landing on a child of a wrapped
                    // field.
                    if (!form.SelectNextControl(form.ActiveControl, true, true, true, false) ||
                        !Find<Control>(form, name)!.ContainsFocus)
                        throw new InvalidOperationException("Cheque sidebar Tab order changed at " + name + "; active="
                            + form.ActiveControl?.Name);
                    Application.DoEvents();
                }
                // Resize the real native frame after focus.
                resize(new Size(960, 600));
                var focused = Require<TextBox>(form, "receiptVoucherChequeBank");
                var focusedContainer = focused.Parent is AntdUI.Panel ? focused.Parent : focused;
                // Shrinking the frame can drop focus; only in that case are activation and focus
                // asserted again before the visibility check.
                if (!focused.Focused)
                {
                    // Reassert activation and focus on the receipt before checking visibility.
                    form.Activate();
                    Application.DoEvents();
                    focused.Focus();
                }
                // The failure message includes scroll offset, maximum and host bounds so a
                // scrolling fault can be told apart from a layout fault.
                if (!focused.Focused || !clip.RectangleToScreen(clip.ClientRectangle)
                        .Contains(focusedContainer.RectangleToScreen(focusedContainer.ClientRectangle)))
                    throw new InvalidOperationException(
                        "Cheque sidebar resize hides focused bank field: theme=" + theme
                        + "; kind=" + kind + "; enlarged=" + enlarged
                        + "; focused=" + focused.Focused.ToString()
                        + "; clip=" + clip.RectangleToScreen(clip.ClientRectangle).ToString()
                        + "; field=" + focusedContainer.RectangleToScreen(focusedContainer.ClientRectangle).ToString()
                        + "; offset=" + viewport.YScroll.Value.ToString()
                        + "; maximum=" + viewport.YScroll.Maximum.ToString()
                        + "; host=" + Require<Panel>(form, "receiptVoucherSideContent").Bounds.ToString());
                Console.WriteLine($"PASS cheque sidebar native frame: " +
                    $"{theme}/{english}/{kind}/{enlarged}/{requested}; readable captions and four focused fields.");
            }
        }
        finally
        {
            // Runs whether the loop passes or throws.
            Setings.Default.ThemeMode = originalTheme;
        }
        Console.WriteLine("PASS receipt sidebar 64 native frame cases; owned fixtures, no SQL/native input/DPI/printer acceptance.");
    }

    /// <summary>
    /// Runs 32 cases: 2 themes × 2 directions × cash or cheque × 4 frame sizes, all on
    /// ReceiptExternal. Each case checks the footer, captions, payment buttons, and access to the
    /// history grid, before and after shrinking to 960×600.
    /// </summary>
    public static void VerifyReceiptNativeViewportOnly()
    {
        var originalTheme = Setings.Default.ThemeMode;
        var flags = BindingFlags.Instance | BindingFlags.NonPublic;
        try
        {
            foreach (var theme in new[] { "Light", "Dark" })
            foreach (var english in new[] { false, true })
            foreach (var cheque in new[] { false, true })
            foreach (var requested in new[]
                     {
                         new Size(960, 600),
                         new Size(1024, 768),
                         new Size(1366, 768),
                         new Size(1920, 1080)
                     })
            {
                Setings.Default.ThemeMode = theme;
                using var form = new ReceiptVoucherForm("ReceiptExternal", true);
                UiDirection.Apply(form, english);
                form.ApplyReceiptCurrencyPresentation(english);
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                Application.DoEvents();
                OwnedTestWindowViewport.ResizeOuter(form, requested);
                var wrapper = Require<TableLayoutPanel>(form, "receiptVoucherForm");
                var mode = wrapper.Controls.OfType<FlowLayoutPanel>().Single();
                // Passing "Cash" or "Cheque" switches the body between the two payment layouts
                // before any geometry is measured.
                typeof(ReceiptVoucherForm).GetMethod("SetPaymentMethod", flags)!
                    .Invoke(form, [cheque ? "Cheque" : "Cash", mode]);
                // Forces layout right after the payment switch, so the bounds read below reflect
                // the new layout.
                form.PerformLayout();
                Application.DoEvents();

                var content = Require<ThemedDocumentViewport>(form, "receiptVoucherContentViewport");
                var footerProbe = Require<Panel>(form, "receiptVoucherToolbar");
                var statusProbe = Require<Label>(form, "receiptVoucherStatus");
                // Content must end above the status label, and the status label must end above the
                // toolbar's top edge in screen coordinates, so neither covers the footer.
                if (content.Bottom > statusProbe.Top ||
                    statusProbe.RectangleToScreen(statusProbe.ClientRectangle).Bottom >
                    footerProbe.RectangleToScreen(footerProbe.ClientRectangle).Top)
                    throw new InvalidOperationException("Receipt content/status overlap the persistent footer at " + requested);
                // Only labels directly inside the wrapper's Panel children are checked; the
                // measurement is the same as in the sidebar test.
                foreach (var card in wrapper.Controls.OfType<Panel>())
                    foreach (var caption in card.Controls.OfType<Label>())
                    {
                        var needed = TextRenderer.MeasureText(
                            caption.Text, caption.Font,
                            new Size(caption.ClientSize.Width, int.MaxValue),
                            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                        if (caption.Height < needed)
                            throw new InvalidOperationException("Receipt caption clips at native frame " + requested + ": " + caption.Text);
                    }
                // Button bounds are in the strip's coordinates, so they are compared with its
                // client rectangle; each button also needs at least 44 px of height.
                foreach (var action in mode.Controls.OfType<AntdUI.Button>())
                    if (!mode.ClientRectangle.Contains(action.Bounds) || action.Height < 44)
                        throw new InvalidOperationException("Receipt payment action clips at native frame " + requested + ": " + action.Text);
                // The strip must fit fully inside the viewport once scrolled to; partial
                // visibility fails.
                content.ScrollControlIntoView(mode);
                Application.DoEvents();
                var clip = content.ContentViewport.RectangleToScreen(content.ContentViewport.ClientRectangle);
                if (!clip.Contains(mode.RectangleToScreen(mode.ClientRectangle)))
                    throw new InvalidOperationException("Receipt payment choices remain unreachable at " + requested);

                // The grid receives focus before it is scrolled to, which the resize check below
                // relies on.
                var history = Require<DataGridView>(form, "receiptVoucherHistory");
                history.Focus();
                content.ScrollControlIntoView(history);
                Application.DoEvents();
                // The grid may be taller than the viewport, so only 80 px of visible overlap is
                // required rather than full containment.
                var visible = Rectangle.Intersect(clip, history.RectangleToScreen(history.ClientRectangle));
                if (visible.Height < 80)
                    throw new InvalidOperationException("Receipt history remains unreachable at " + requested);
                if (content.YScroll.BackColor != UiTheme.Background ||
                    content.ContentViewport.BackColor != UiTheme.Background ||
                    content.YScroll.TabStop)
                    throw new InvalidOperationException("Receipt scrollbar does not follow its theme or creates a focus trap.");
                // Shrinks to 960×600 while the history grid holds focus, then checks the grid is
                // still focused or active and still shows at least 80 px.
                OwnedTestWindowViewport.ResizeOuter(form, new Size(960, 600));
                Application.DoEvents();
                form.PerformLayout();
                var resizedClip = content.ContentViewport.RectangleToScreen(content.ContentViewport.ClientRectangle);
                var focusedHistory = Rectangle.Intersect(resizedClip, history.RectangleToScreen(history.ClientRectangle));
                if ((!history.Focused && form.ActiveControl != history) || focusedHistory.Height < 80)
                    throw new InvalidOperationException("Receipt resize hides its focused history at " + requested);

                // Restores the requested frame. For example, a 1366×768 case must read back
                // exactly 1366×768 while MinimumSize stays 960×600.
                OwnedTestWindowViewport.ResizeOuter(form, requested);
                if (form.MinimumSize != new Size(960, 600) || form.Size != requested)
                    throw new InvalidOperationException("Receipt test changed the declared minimum or native frame.");
                Console.WriteLine($"PASS receipt native frame: {theme}/{english}/{cheque}/{requested}; " +
                    "captions, payment choices, history and persistent footer.");
            }
        }
        finally
        {
            Setings.Default.ThemeMode = originalTheme;
        }
        // Printed once, after all 32 cases have passed.
        Console.WriteLine("PASS receipt 32 native frame cases; owned preview fixtures only, no SQL/native keyboard/DPI/printer acceptance.");
    }
}
