/*
 * Lays out a one-row header that shows the signed-in user and, when a database name is known, the
 * current database with up to two square action buttons beside it. SetDetails stores the
 * visibility flags, texts, colours and reading direction, then calls LayoutRow. LayoutRow also
 * runs on every SizeChanged and places each child by hand from those stored flags. The user cell
 * takes the leading 55% of the row and the database cell the rest, with the buttons packed at the
 * trailing edge. Button clicks are passed on as parameterless events raised with this header as
 * the sender.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace telvitia
{
    // Home identity row: the signed-in user and the current database, laid
    // out for both RTL and LTR. The full sentence is exposed as the
    // accessible description, and long values are ellipsized instead of
    // painting over the neighbouring cell or the action buttons.
    internal sealed class HomeSessionHeader : System.Windows.Forms.Panel
    {
        /// <summary>
        /// Subtracted once from the row width in LayoutRow, which leaves exactly this many pixels
        /// between the user cell and the database cell.
        /// </summary>
        private const int CellGap = 10;
        private const int SettingsGap = 6;
        /// <summary>
        /// Upper bound on the side of each square action button; LayoutRow shrinks it to the row
        /// height or to the database cell width when either is smaller.
        /// </summary>
        private const int SettingsSize = 24;
        private readonly BusinessValueLabel user;
        private readonly BusinessValueLabel database;
        /// <summary>
        /// The three flags are written only by SetDetails and read by LayoutRow, so a resize lays
        /// the row out again from the last SetDetails call.
        /// </summary>
        private bool hasDatabase;
        private bool showDatabaseSettings;
        private bool showCatalog;
        private readonly AntdUI.Button databaseSettings;
        private readonly AntdUI.Button catalogButton;
        internal event EventHandler DatabaseSettingsRequested;
        internal event EventHandler CatalogRequested;
        internal bool ShowsDatabase { get { return hasDatabase; } }
        internal bool ShowsDatabaseSettings { get { return showDatabaseSettings; } }
        internal bool ShowsCatalog { get { return showCatalog; } }

        /// <summary>
        /// Both action buttons start hidden and the layout flags start false, so until SetDetails
        /// runs only the user cell gets bounds.
        /// </summary>
        internal HomeSessionHeader()
        {
            user = CreateCell("homeSessionUser");
            database = CreateCell("homeSessionDatabase");
            databaseSettings = new AccessibleAntdButton
            {
                Name = "homeDatabaseSettingsButton",
                TabStop = true,
                Cursor = Cursors.Hand,
                Text = string.Empty
            };
            catalogButton = new AccessibleAntdButton
            {
                Name = "homeSolrorioCatalogButton",
                TabStop = true,
                Cursor = Cursors.Hand,
                Text = string.Empty
            };
            Name = "homeSessionHeader";
            AccessibleRole = AccessibleRole.Grouping;
            TabStop = false;
            databaseSettings.Type = AntdUI.TTypeMini.Default;
            databaseSettings.AccessibleRole = AccessibleRole.PushButton;
            databaseSettings.BorderWidth = 0F;
            databaseSettings.Radius = 6;
            databaseSettings.IconSize = new Size(16, 16);
            databaseSettings.Visible = false;
            // The event is copied to a local before the null check, so a handler removed on
            // another thread between the check and the call cannot cause a null invocation.
            databaseSettings.Click += (sender, args) =>
            {
                var requested = DatabaseSettingsRequested;
                if (requested != null) requested(this, EventArgs.Empty);
            };
            catalogButton.Type = AntdUI.TTypeMini.Default;
            catalogButton.AccessibleRole = AccessibleRole.PushButton;
            catalogButton.BorderWidth = 0F;
            catalogButton.Radius = 6;
            catalogButton.IconSize = new Size(16, 16);
            catalogButton.Visible = false;
            catalogButton.Click += (sender, args) =>
            {
                var requested = CatalogRequested;
                if (requested != null) requested(this, EventArgs.Empty);
            };
            // Only SizeChanged triggers layout here, so a change to the flags or texts has no
            // visible effect until SetDetails calls LayoutRow itself.
            Controls.AddRange(new Control[] { user, database, databaseSettings, catalogButton });
            SizeChanged += (sender, args) => LayoutRow();
        }

        // The shell header sits directly on the deep brand frame, not on a
        // tinted rail. Inheriting that luminance keeps text and the outlined
        // settings control legible without adding chips or another skin.
        internal void SetDetails(
            string userName,
            string databaseName,
            bool english,
            bool onDark = true,
            bool allowDatabaseSettings = false,
            bool showCatalog = false)
        {
            // Direction is set first because the label loop below copies this.RightToLeft into
            // each cell, and LayoutRow picks its branch from it.
            RightToLeft = english ? RightToLeft.No : RightToLeft.Yes;
            // The database cell is shown only when a database name is known;
            // otherwise the header names the signed-in user alone.
            user.Text = (english ? "User: " : "المستخدم: ") + (userName ?? string.Empty);
            bool databaseKnown = !string.IsNullOrWhiteSpace(databaseName);
            hasDatabase = databaseKnown;
            database.Visible = databaseKnown;
            database.Text = (english ? "Database: " : "قاعدة البيانات: ")
                + (databaseKnown ? databaseName : (english ? "Unavailable" : "غير متاحة"));
            // The header's Text joins the two visible facts, and it becomes the accessible
            // description; with no database only the user sentence is used.
            Text = hasDatabase ? user.Text + "   |   " + database.Text : user.Text;
            AccessibleName = hasDatabase
                ? (english ? "User and current database" : "المستخدم وقاعدة التشغيل")
                : (english ? "Signed-in user" : "المستخدم المسجل");
            AccessibleDescription = Text;
            BackColor = onDark ? UiTheme.PrimaryDark : UiTheme.SurfaceVariant;
            Color text = onDark ? Color.White : UiTheme.Text;
            foreach (BusinessValueLabel label in new[] { user, database })
            {
                // A new font is created only when the current one is not 9-point Regular, so
                // repeated calls do not allocate a font every time.
                if (label.Font.Size != 9F || label.Font.Style != FontStyle.Regular)
                    label.Font = AppFonts.Create(9F);
                label.RightToLeft = RightToLeft;
                label.TextAlign = english ? ContentAlignment.MiddleLeft
                    : ContentAlignment.MiddleRight;
                label.ForeColor = text;
                label.BackColor = BackColor;
                label.AccessibleName = label.Text;
                label.AccessibleDescription = label.Text;
            }
            // Both action buttons need a known database as well as their caller flag; with no
            // database name they stay hidden whatever the arguments say.
            showDatabaseSettings = hasDatabase && allowDatabaseSettings;
            databaseSettings.Visible = showDatabaseSettings;
            databaseSettings.AccessibleName = english
                ? "Connection settings" : "إعدادات الاتصال";
            databaseSettings.AccessibleDescription = english
                ? "Opens the server and database connection settings. Windows administrator approval may be required."
                : "يفتح إعدادات الخادم وقاعدة البيانات. قد يطلب Windows موافقة مسؤول.";
            databaseSettings.IconSvg = OutlinedIcons.Svg(AppIcon.Settings, !english);
            databaseSettings.BackColor = BackColor;
            databaseSettings.DefaultBack = BackColor;
            databaseSettings.ForeColor = text;
            databaseSettings.BackHover = onDark ? UiTheme.Primary : UiTheme.Selection;
            databaseSettings.ForeHover = text;
            // The field is qualified with this because the showCatalog parameter has the same
            // name; without it the assignment would change only the parameter.
            this.showCatalog = hasDatabase && showCatalog;
            catalogButton.Visible = this.showCatalog;
            catalogButton.AccessibleName = english ? "Item catalog" : "كتالوج الأصناف";
            catalogButton.AccessibleDescription = english
                ? "Opens the read-only SolrorioLite item catalog." : "يفتح كتالوج أصناف SolrorioLite للقراءة فقط.";
            catalogButton.IconSvg = OutlinedIcons.Svg(AppIcon.Medicine, !english);
            catalogButton.BackColor = BackColor;
            catalogButton.DefaultBack = BackColor;
            catalogButton.ForeColor = text;
            catalogButton.BackHover = onDark ? UiTheme.Primary : UiTheme.Selection;
            catalogButton.ForeHover = text;
            // Visibility and direction have just changed, and the row must be laid out again now
            // because no resize may follow.
            LayoutRow();
        }

        /// <summary>
        /// AutoSize is off so that LayoutRow's bounds stick, and AutoEllipsis trims text that is
        /// wider than the cell instead of letting it overflow.
        /// </summary>
        private static BusinessValueLabel CreateCell(string name)
        {
            return new BusinessValueLabel
            {
                Name = name,
                AutoSize = false,
                AutoEllipsis = true,
                // Bounded cells keep a long server/database name accessible
                // while preventing either fact from overlapping the other.
                Font = AppFonts.Create(9F),
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                TabStop = false
            };
        }

        // Cell order follows the writing direction; the action buttons sit
        // at the far end of the database cell.
        private void LayoutRow()
        {
            // With a 410×40 client area and a database shown, width is 400, the user cell gets 220
            // and the database area gets 180.
            const int top = 0, compactGap = CellGap;
            int width = Math.Max(top, ClientSize.Width - compactGap);
            int identityWidth = hasDatabase ? width * 55 / 100 : width;
            int environmentWidth = Math.Max(0, width - identityWidth);
            // The row height equals the client height, capped at 30; below 18 the second line
            // keeps it at the client height, so the row never grows taller than the panel.
            int rowHeight = Math.Min(ClientSize.Height, 30);
            if (rowHeight < 18) rowHeight = Math.Min(ClientSize.Height, 18);
            int y = Math.Max(0, (ClientSize.Height - rowHeight) / 2);
            // Each button is at most 24 pixels square, and it is never taller than the row or
            // wider than the database area; at 40 high it is 24, centred at actionY 8.
            int size = Math.Min(SettingsSize, Math.Min(rowHeight, environmentWidth));
            int actionY = Math.Max(0, (ClientSize.Height - size) / 2);
            int actionCount = (showDatabaseSettings ? 1 : 0) + (showCatalog ? 1 : 0);
            // Each visible button uses its size plus one gap, so two buttons of 24 take 60 pixels
            // from the database cell's width.
            int actionsWidth = actionCount == 0 ? 0 : actionCount * size + actionCount * SettingsGap;
            // In RTL the user cell is flush right and the buttons start at x 0; for 410 wide the
            // user cell spans 190–410, the buttons sit at 0 and 30, and the database cell is at 60
            // with width 120.
            if (RightToLeft == RightToLeft.Yes)
            {
                user.Bounds = new Rectangle(ClientSize.Width - identityWidth, y, identityWidth, rowHeight);
                // With no database, every trailing control gets an empty rectangle, so a hidden
                // button keeps no stale bounds from an earlier layout.
                if (!hasDatabase)
                {
                    database.Bounds = Rectangle.Empty;
                    databaseSettings.Bounds = Rectangle.Empty;
                    catalogButton.Bounds = Rectangle.Empty;
                    return;
                }
                int x = 0;
                if (showDatabaseSettings) { databaseSettings.Bounds = new Rectangle(x, actionY, size, size); x += size + SettingsGap; }
                else databaseSettings.Bounds = Rectangle.Empty;
                if (showCatalog) { catalogButton.Bounds = new Rectangle(x, actionY, size, size); x += size + SettingsGap; }
                else catalogButton.Bounds = Rectangle.Empty;
                int titleWidth = Math.Max(0, environmentWidth - actionsWidth);
                database.Bounds = new Rectangle(x, y, titleWidth, rowHeight);
            }
            else
            {
                user.Bounds = new Rectangle(0, y, identityWidth, rowHeight);
                if (!hasDatabase)
                {
                    database.Bounds = Rectangle.Empty;
                    databaseSettings.Bounds = Rectangle.Empty;
                    catalogButton.Bounds = Rectangle.Empty;
                    return;
                }
                // In LTR the buttons are packed leftwards from the right edge; at 410 wide the
                // settings button lands at 386 and the catalog button at 356.
                int x = ClientSize.Width;
                if (showDatabaseSettings)
                {
                    x -= size;
                    databaseSettings.Bounds = new Rectangle(x, actionY, size, size);
                    x -= SettingsGap;
                }
                else databaseSettings.Bounds = Rectangle.Empty;
                if (showCatalog)
                {
                    x -= size;
                    catalogButton.Bounds = new Rectangle(x, actionY, size, size);
                    x -= SettingsGap;
                }
                else catalogButton.Bounds = Rectangle.Empty;
                // The database cell starts 180 from the right edge, at 230, and loses the 60-pixel
                // button strip, so it spans 230–350 and stops just short of the catalog button.
                int environmentStart = ClientSize.Width - environmentWidth;
                int titleWidth = Math.Max(0, environmentWidth - actionsWidth);
                database.Bounds = new Rectangle(environmentStart, y, titleWidth, rowHeight);
            }
        }
    }
}
