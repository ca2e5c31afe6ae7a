/*
 * A dialog for choosing which key triggers each sales shortcut action for the signed-in user. The
 * constructor builds a header, a scrollable two-column body of key dropdowns, a status line and a
 * footer of Save, Default and Close buttons. It binds the defaults and then, outside preview mode,
 * the profile loaded from the store. The user name and session revision captured at construction
 * guard every load and save; once the session changes, InvalidateSession resets to defaults and
 * disables editing. Saving builds a profile from the dropdowns and reports an ArgumentException
 * from that step as duplicate keys.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace telvitia
{
    sealed class SalesShortcutSettingsForm : Form
    {
        readonly SalesShortcutProfileStore store;
        readonly bool previewOnly;

        internal bool PresentationLeftToRight { get { return leftToRight; } }
        /// <summary>
        /// Default editor: the store in its default directory, editing enabled, and the current UI
        /// direction.
        /// </summary>
        internal SalesShortcutSettingsForm() : this(new SalesShortcutProfileStore(SalesShortcutProfileStore.DefaultDirectory), false, UiDirection.IsLeftToRight) { }
        // previewOnly shows the editor without loading or saving the user's profile.
        internal SalesShortcutSettingsForm(SalesShortcutProfileStore store, bool previewOnly, bool leftToRight)
        {
            this.store = store ?? throw new ArgumentNullException("store");
            this.previewOnly = previewOnly;
            this.leftToRight = leftToRight;
            // Snapshot of who opened the dialog; Current compares the name, ignoring case, and the
            // revision with the live session.
            userName = SessionContext.CurrentUser;
            revision = SessionContext.CurrentSessionRevision;
            Text = Present("اختصارات البيع");
            ClientSize = new Size(620, 540);
            MinimumSize = new Size(380, 390);
            StartPosition = FormStartPosition.CenterParent;
            RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            RightToLeftLayout = !leftToRight;
            FormBorderStyle = FormBorderStyle.Sizable;

            var header = new Panel { Name = "shortcutHeader", Dock = DockStyle.Top, Height = 80, Padding = Padding.Empty };
            var title = new Label { Name = "shortcutTitle", Text = Text, Dock = DockStyle.None, Height = 40, Font = AppFonts.Create(16F, FontStyle.Bold) };
            var subtitle = new Label { Name = "shortcutSubtitle", Text = Present("اختر مفتاحًا مختلفًا لكل إجراء."), Dock = DockStyle.None, Height = 24 };
            header.Controls.Add(subtitle);
            header.Controls.Add(title);

            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            // Each call adds a caption and a dropdown in the given row and registers the dropdown
            // in choices; rows 0 to 3 hold the actions and row 4 the hint.
            AddChoice(SalesShortcutAction.Search, Present("البحث عن صنف"), 0);
            AddChoice(SalesShortcutAction.Barcode, Present("حقل الصنف (الاسم أو الباركود)"), 1);
            AddChoice(SalesShortcutAction.Quantity, Present("الانتقال إلى الكمية"), 2);
            AddChoice(SalesShortcutAction.Preview, Present("بيع وطباعة"), 3);
            var hint = new Label { Name = "shortcutHint", AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 12, 0, 0), Text = Present("يبقى Ctrl+K متاحًا للبحث. تُطبَّق الإعدادات فورًا على شاشات البيع والمشتريات المفتوحة لهذا المستخدم.") };
            body.Controls.Add(hint, 0, 4);
            body.SetColumnSpan(hint, 2);
            // Rows 0 to 4 size to their content and the last row takes all remaining height, so
            // the rows stay packed at the top.
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var footer = new Panel { Name = "shortcutActions", Dock = DockStyle.Bottom, Height = 64 };
            save.Text = Present("حفظ");
            reset.Text = Present("الافتراضي");
            close.Text = Present("إغلاق");
            save.AccessibleName = Present("حفظ اختصارات البيع");
            reset.AccessibleName = Present("استعادة الاختصارات الافتراضية");
            close.AccessibleName = close.Text;
            footer.Controls.Add(save);
            footer.Controls.Add(reset);
            footer.Controls.Add(close);
            // Centres the three buttons with an 8-pixel gap and never starts them left of x=8.
            // With the initial widths 96, 130 and 96 the row is 338 wide, so in a 620-wide footer
            // it starts at (620-338)/2 = 141.
            Action arrange = delegate
            {
                const int gap = 8;
                int total = save.Width + reset.Width + close.Width + gap * 2;
                int x = Math.Max(gap, (footer.ClientSize.Width - total) / 2);
                // Place the action row by reading direction so it reads
                // Save -> Reset -> Close in both languages.
                foreach (var button in leftToRight ? new[] { save, reset, close } : new[] { close, reset, save })
                {
                    button.Location = new Point(x, 12);
                    x += button.Width + gap;
                }
                // The hint's width is capped at the body's inner width minus a vertical scrollbar
                // so the AutoSize label wraps instead of widening the table; Math.Max keeps it at
                // least 1.
                hint.MaximumSize = new Size(Math.Max(1, body.ClientSize.Width - body.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth), 0);
            };
            footer.Resize += delegate { arrange(); };
            body.Resize += delegate { arrange(); };
            body.Layout += delegate { UpdateScrollExtent(); };
            // Docking is resolved from the last-added control backwards, so the header takes the
            // top and the footer the bottom first, the status line sits above the footer, and the
            // body fills what is left.
            Controls.Add(body);
            Controls.Add(status);
            Controls.Add(footer);
            Controls.Add(header);

            save.Click += delegate { SaveProfile(); };
            reset.Click += delegate { Bind(SalesShortcutProfile.Defaults); SetStatus(Present("استعدت القيم الافتراضية. اختر حفظ لتطبيقها."), false); };
            close.Click += delegate { Close(); };
            UiTheme.Apply(this);
            UiTheme.RemoveStatusStrip(this);
            UiTheme.ApplyDialogHeader(header, title, subtitle, null);
            ScreenChrome.Relayout(header);
            UiDirection.Apply(this, leftToRight);
            // Button texts are assigned again after the theme and direction helpers run, so the
            // final captions are the Present values whatever those helpers set.
            save.Text = Present("حفظ"); reset.Text = Present("الافتراضي"); close.Text = Present("إغلاق");
            footer.BackColor = UiTheme.Background;
            foreach (var button in new[] { save, reset, close }) { DesktopComponents.StyleOutlinedFooterAction(button, false); }
            save.IconSvg = OutlinedIcons.Svg(AppIcon.Save, true);
            close.IconSvg = OutlinedIcons.Svg(AppIcon.Close, true);
            status.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            // Defaults are bound first so every dropdown has a selection even when loading is
            // skipped or fails.
            Bind(SalesShortcutProfile.Defaults);
            if (!previewOnly && Current())
            {
                // A failed load keeps the defaults, logs the error and tells the user that saving
                // will replace the file.
                try { Bind(store.Load(userName)); }
                catch (Exception ex) { AppDiagnostics.Log("SalesShortcutSettingsLoad", ex); SetStatus(Present("تعذر قراءة الإعدادات. راجع الاختصارات ثم احفظ لاستبدال الملف."), true); }
            }
            // Saving is enabled only for a live, non-preview session; a session already stale here
            // gets the invalidated state at once.
            save.Enabled = !previewOnly && Current();
            if (previewOnly) SetStatus(Present("معاينة فقط؛ لا تُحفظ إعدادات."), false);
            else if (!Current()) InvalidateSession();
            // InvalidateSession runs on session-change notifications and does nothing while the
            // session is still current or the form is a preview.
            UiSessionSubscription.Attach(this, InvalidateSession);
            CancelButton = close;
            close.DialogResult = DialogResult.Cancel;
            // Enter must save without requiring focus on the footer action.
            AcceptButton = save;
            arrange();
        }
        // Keep the body scrollable above the fixed lower action row. Track
        // every child's lower edge, including its margin.
        void UpdateScrollExtent()
        {
            // The flag blocks re-entry, since setting AutoScrollMinSize can start another Layout
            // that calls back here; disposed or disposing controls are skipped.
            if (measuringScrollExtent || body.IsDisposed || body.Disposing || IsDisposed || Disposing) return;
            measuringScrollExtent = true;
            try
            {
                int contentBottom = 0;
                foreach (Control child in body.Controls) contentBottom = Math.Max(contentBottom, child.Bottom + child.Margin.Bottom);
                // Child Bottom is measured in the scrolled view and AutoScrollPosition.Y is zero
                // or negative, so subtracting it gives the content height. For example, a child
                // ending at 300 while scrolled 100 down reports 200 with Y at -100, which gives
                // 300, plus padding 16 = 316.
                int min = Math.Max(0, contentBottom - body.AutoScrollPosition.Y + body.Padding.Bottom);
                if (body.AutoScrollMinSize.Height != min) body.AutoScrollMinSize = new Size(0, min);
            }
            finally { measuringScrollExtent = false; }
        }
        /// <summary>
        /// Arabic is the source text; it is translated only for left-to-right presentation.
        /// </summary>
        string Present(string arabic)
        {
            return leftToRight ? UiLanguageCatalog.Translate(arabic) : arabic;
        }
        readonly long revision;
        bool measuringScrollExtent;
        readonly string userName;
        readonly bool leftToRight;
        /// <summary>
        /// True while still signed in, in the same session revision, under the same user name
        /// ignoring case.
        /// </summary>
        bool Current()
        {
            return SessionContext.IsAuthenticated && revision == SessionContext.CurrentSessionRevision && string.Equals(userName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase);
        }
        void InvalidateSession()
        {
            // A preview or a live session is left as it is. Otherwise the form shows the defaults,
            // disables Save, Default and the body, and reports the change; Close stays usable.
            if (previewOnly || Current()) return;
            Bind(SalesShortcutProfile.Defaults);
            save.Enabled = reset.Enabled = false;
            body.Enabled = false;
            SetStatus(Present("تغيرت الجلسة. أغلق النافذة وافتحها من الحساب الحالي."), true);
        }
        /// <summary>
        /// Bind and SaveProfile both walk this map, so each action shown must be registered through
        /// AddChoice.
        /// </summary>
        readonly Dictionary<SalesShortcutAction, ComboBox> choices = new Dictionary<SalesShortcutAction, ComboBox>();
        readonly Label status = new Label { Name = "shortcutStatus", Dock = DockStyle.Bottom, Height = 68, Padding = new Padding(16, 8, 16, 8) };
        readonly AntdUI.Button save = new AccessibleAntdButton { Name = "shortcutSave", Size = new Size(96, 40) }, reset = new AccessibleAntdButton { Name = "shortcutReset", Size = new Size(130, 40) }, close = new AccessibleAntdButton { Name = "shortcutClose", Size = new Size(96, 40) }; readonly TableLayoutPanel body = new TableLayoutPanel { Name = "shortcutBody", Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16), ColumnCount = 2, RowCount = 6 };
        void AddChoice(SalesShortcutAction action, string caption, int row)
        {
            var label = new Label { Text = caption, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 8, 12), TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight };
            var combo = new ComboBox { Name = "shortcut" + action + "Key", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top, Margin = new Padding(0, 8, 0, 12), AccessibleName = caption, RightToLeft = RightToLeft.No };
            foreach (Keys key in SalesShortcutProfile.AvailableKeys) combo.Items.Add(key);
            choices.Add(action, combo);
            body.Controls.Add(label, 0, row);
            body.Controls.Add(combo, 1, row);
        }
        void Bind(SalesShortcutProfile profile)
        {
            foreach (var pair in choices) pair.Value.SelectedItem = profile[pair.Key];
        }
        void SetStatus(string text, bool failure)
        {
            status.Text = text;
            status.ForeColor = failure ? UiTheme.Danger : UiTheme.MutedText;
            status.AccessibleDescription = text;
        }
        void SaveProfile()
        {
            // Checked first so a preview or stale session never reaches the store and shows the
            // invalidated state instead.
            if (previewOnly || !Current()) { InvalidateSession(); return; }
            SalesShortcutProfile profile;
            try
            {
                var actions = new Dictionary<SalesShortcutAction, Keys>();
                // An ArgumentException from collecting the keys or building the profile is
                // reported as duplicate keys, and nothing is saved.
                foreach (var pair in choices) actions.Add(pair.Key, (Keys)pair.Value.SelectedItem);
                profile = new SalesShortcutProfile(actions);
            }
            catch (ArgumentException)
            {
                SetStatus(Present("اختر مفتاحًا مختلفًا لكل إجراء؛ الاختصارات المتكررة غير مقبولة."), true);
                return;
            }
            try
            {
                // The store is handed the Current check as a delegate. The check runs again
                // afterwards because the session can change while the save runs.
                store.Save(userName, profile, Current);
                if (!Current()) { InvalidateSession(); return; }
                SetStatus(Present("تم حفظ الاختصارات وتطبيقها على شاشات البيع والمشتريات."), false);
            }
            catch (Exception ex)
            {
                // A failure after the session has changed is handled as invalidation, not logged;
                // otherwise the error is logged and the previous shortcuts are reported as kept.
                if (!Current()) { InvalidateSession(); return; }
                AppDiagnostics.Log("SalesShortcutSettingsSave", ex);
                SetStatus(Present("تعذر حفظ الاختصارات. بقيت الاختصارات السابقة؛ حاول مجددًا."), true);
            }
        }
    }
}
