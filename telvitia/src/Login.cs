// The sign-in window, the application's main form (Program.RunApplication). Written from its
// callers and self-checks: the user list comes from LoginDirectoryService, sign-in goes through
// ApplicationServices.Authentication (or the Solrorio account service on a SolrorioLite catalog),
// a signed-in user gets Home, and this window returns after logout. F1 opens the connection
// settings.
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Keeps the sign-in state in its own fields so it can be redrawn in either language at any
    /// time. Texts are stored as Arabic keys and translated on demand, the user list is kept apart
    /// from the combo items, and every visual change ends in LayoutLogin, which sizes the card from
    /// the current texts.
    /// </summary>
    public class Login : Form
    {
        // One store per process; it also persists in the registry, so a restart keeps the cooldown.
        private static readonly LoginThrottleStore Throttle = new LoginThrottleStore();
        /// <summary>
        /// When true, the window never opens the database, the connection settings or
        /// authentication; it only reports that it is a preview.
        /// </summary>
        private readonly bool previewMode;
        private readonly bool ignoreRememberedLogin;
        /// <summary>
        /// Null means ReadLoginDirectory is used, reading the live connection string each time a
        /// load starts.
        /// </summary>
        private readonly Func<CancellationToken, Task<IReadOnlyList<LoginUserOption>>> userSource;
        /// <summary>
        /// Read by P and by the role labels, so it must change before any text is refreshed.
        /// </summary>
        private bool leftToRight;
        /// <summary>
        /// The last list that arrived, kept apart from the combo so a language switch can rebuild
        /// the items without a new load.
        /// </summary>
        private IReadOnlyList<LoginUserOption> users = new LoginUserOption[0];
        /// <summary>
        /// Belongs to the newest user load only; starting another load cancels it, so an older
        /// result can never overwrite a newer one.
        /// </summary>
        private CancellationTokenSource usersCancellation;
        /// <summary>
        /// signingIn blocks a second attempt from a repeated click or Enter while one is running;
        /// layingOut stops LayoutLogin from re-entering while it moves controls.
        /// </summary>
        private bool signingIn, layingOut;
        /// <summary>
        /// The status is stored as its Arabic key and arguments, not as shown text, so
        /// RefreshStatusText can render it again after a language switch.
        /// </summary>
        private string statusKey = string.Empty;
        private object[] statusArgs = new object[0];
        private bool statusIsError;

        private Panel loginHero;
        private Label heroTitle;
        private AntdUI.Panel loginCard;
        private PictureBox pictureBox1;
        private Label label1, loginSubtitle, label2, label3, rememberHint, loginStatus;
        private ComboBox username;
        private TextBox password;
        private AntdUI.Panel loginUsernameFrame, loginPasswordFrame;
        private AntdUI.Checkbox chkRememberMe;
        private AccessibleAntdButton button1, button3, databaseSettingsButton;

        /// <summary>
        /// The window opens full screen or not according to the saved screen-mode setting.
        /// </summary>
        public Login() : this(ScreenModeSettings.IsFullScreenEnabled()) { }

        /// <summary>
        /// A live window: the active UI language, the real login directory and any remembered
        /// login.
        /// </summary>
        internal Login(bool openFullScreen)
            : this(openFullScreen, false, UiLanguageCatalog.IsEnglishActive, null, false) { }

        /// <summary>
        /// previewMode shows sample users and never opens the database; ignoreRememberedLogin skips
        /// the remembered user and password. A null userSource reads the live login directory.
        /// </summary>
        internal Login(bool openFullScreen, bool previewMode, bool english,
            Func<CancellationToken, Task<IReadOnlyList<LoginUserOption>>> userSource, bool ignoreRememberedLogin)
        {
            this.previewMode = previewMode;
            this.ignoreRememberedLogin = ignoreRememberedLogin;
            this.userSource = userSource;
            leftToRight = english;
            // Every control is created here, so this must run before ApplyTheme and
            // ApplyPresentation, which use those controls.
            BuildInterface();
            UiTheme.Apply(this);
            // Sign-in messages have their own line in the card, so no status strip.
            UiTheme.UseDedicatedStatus(this);
            ApplyTheme();
            // Sample users appear only when no user source is given; a preview with a source loads
            // from it in OnLoad instead.
            if (previewMode && userSource == null)
            {
                // Two sample accounts, a manager and a regular user; no passwords.
                users = new[] { new LoginUserOption("مدير Admin", "Manager"), new LoginUserOption("كاشير Cashier", "Cashier") };
                // This status is only a stored key at this point; ApplyPresentation below renders
                // it in the chosen language.
                SetStatus("معاينة فقط؛ لم تُفتح قاعدة البيانات ولم تُنفذ مصادقة.", false);
            }
            ScreenModeSettings.Apply(this, openFullScreen, new Size(980, 640));
            // Fills the combo from users, which is why the sample list must be set first.
            ApplyPresentation(english);
            KeyPreview = true;
            KeyDown += Login_KeyDown;
            Resize += (sender, args) => LayoutLogin();
            // Enter anywhere on the form starts a sign-in through button1.
            AcceptButton = button1;
            // Cancelling here makes a pending user load end silently instead of filling disposed
            // controls; the picture bitmap belongs to this form and is freed with it.
            Disposed += (sender, args) => { CancelUserLoad(); pictureBox1.Image?.Dispose(); };
        }

        /// <summary>
        /// Arabic text is the catalog key; English mode looks up its translation and Arabic mode
        /// shows the key itself.
        /// </summary>
        private string P(string arabic)
        {
            return leftToRight ? UiLanguageCatalog.Translate(arabic) : arabic;
        }

        private void BuildInterface()
        {
            Name = "Login";
            Font = AppFonts.Create(9.5f);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(360, 420);
            ClientSize = new Size(980, 640);
            loginHero = new Panel { Name = "loginHero", Padding = new Padding(32) };
            heroTitle = new Label { Name = "heroTitle", Dock = DockStyle.Fill, Font = AppFonts.Create(22f, FontStyle.Bold), BackColor = Color.Transparent };
            loginHero.Controls.Add(heroTitle);
            loginCard = new AntdUI.Panel { Name = "loginCard", Radius = 12, Shadow = 0, BorderWidth = 1f };
            pictureBox1 = new PictureBox { Name = "pictureBox1", SizeMode = PictureBoxSizeMode.CenterImage, TabStop = false, BackColor = Color.Transparent };
            label1 = NewLabel("label1", AppFonts.Create(16f, FontStyle.Bold));
            loginSubtitle = NewLabel("loginSubtitle", AppFonts.Create(9.5f));
            label2 = NewLabel("label2", AppFonts.Create(9.5f, FontStyle.Bold));
            label3 = NewLabel("label3", AppFonts.Create(9.5f, FontStyle.Bold));
            rememberHint = NewLabel("rememberHint", AppFonts.Create(8.5f));
            loginStatus = NewLabel("loginStatus", AppFonts.Create(9f));
            username = new ComboBox { Name = "username", Font = AppFonts.Create(10.5f), MaxLength = 200 };
            // The combo sits inside a frame drawn as one field; the frame, not the combo, takes
            // part in the tab order below.
            loginUsernameFrame = DesktopComponents.NativeSelectFrame(username, "loginUsernameFrame", P("اسم المستخدم"), true, true);
            // The name is typed into a frame drawn as one field while the combo fills only its middle
            // strip; a click on the rest of the frame gives it the caret, as the password frame does.
            loginUsernameFrame.Click += (sender, args) => username.Focus();
            // '*' rather than the system mask, and no reveal action anywhere on the form.
            password = new TextBox { Name = "password", Font = AppFonts.Create(10.5f), PasswordChar = '*', UseSystemPasswordChar = false, MaxLength = 128 };
            loginPasswordFrame = DesktopComponents.NativeTextFrame(password, "loginPasswordFrame");
            chkRememberMe = DesktopComponents.Checkbox("chkRememberMe", "تذكرني", false);
            button1 = new AccessibleAntdButton { Name = "button1", Type = AntdUI.TTypeMini.Primary, Font = AppFonts.Create(11f, FontStyle.Bold), BorderWidth = 0f, IconSvg = OutlinedIcons.Svg(AppIcon.Confirm), IconSize = new Size(18, 18) };
            button3 = new AccessibleAntdButton { Name = "button3", Font = AppFonts.Create(10f, FontStyle.Bold), BorderWidth = 1f, IconSvg = OutlinedIcons.Svg(AppIcon.Close), IconSize = new Size(18, 18) };
            // Connection settings are reached by F1 (or the Home gear), never from the card.
            databaseSettingsButton = new AccessibleAntdButton { Name = "databaseSettingsButton", Visible = false, TabStop = false, BorderWidth = 1f, IconSvg = OutlinedIcons.Svg(AppIcon.Database), IconSize = new Size(18, 18) };
            // SignInAsync is async void and handles its own errors, so the click handler does not
            // wait for it.
            button1.Click += (sender, args) => SignInAsync();
            button3.Click += (sender, args) => Close();
            databaseSettingsButton.Click += (sender, args) => OpenConnectionSettings();
            // The text direction is applied again on every change, so typed names follow their own
            // script.
            username.TextChanged += (sender, args) => UiDirection.ApplyContentDirection(username, leftToRight);
            // The order added does not place anything; LayoutLogin sets every bound.
            loginCard.Controls.AddRange(new Control[] { pictureBox1, label1, loginSubtitle, databaseSettingsButton, label2, loginUsernameFrame,
                label3, loginPasswordFrame, chkRememberMe, rememberHint, button1, button3, loginStatus });
            int tab = 0;
            // Only the frames, the checkbox and the two actions get an explicit order: user,
            // password, remember, sign in, close.
            foreach (Control control in new Control[] { loginUsernameFrame, loginPasswordFrame, chkRememberMe, button1, button3 }) control.TabIndex = tab++;
            Controls.Add(loginCard);
            Controls.Add(loginHero);
        }

        private static Label NewLabel(string name, Font font)
        {
            // UseMnemonic is off so an '&' in a name or translation shows literally; AutoSize is
            // off because LayoutLogin sets each height from Measure.
            return new Label { Name = name, Font = font, AutoSize = false, BackColor = Color.Transparent, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft };
        }

        private void ApplyTheme()
        {
            BackColor = UiTheme.Background;
            loginHero.BackColor = UiTheme.Primary;
            // White on a dark primary, the page colour on a light (dark-theme) primary.
            heroTitle.ForeColor = UiTheme.Primary.GetBrightness() > 0.5f ? UiTheme.Background : Color.White;
            loginCard.Back = UiTheme.Surface;
            loginCard.BackColor = UiTheme.Background;
            loginCard.BorderColor = UiTheme.Border;
            label1.ForeColor = UiTheme.Text;
            foreach (Label label in new[] { loginSubtitle, label2, label3, rememberHint }) label.ForeColor = UiTheme.MutedText;
            loginStatus.ForeColor = statusIsError ? UiTheme.Danger : UiTheme.MutedText;
            DesktopComponents.StyleNativeTextFrame(loginPasswordFrame, password);
            button1.BackColor = UiTheme.Primary;
            button1.ForeColor = Color.White;
            DesktopComponents.StyleOutlinedFooterAction(button3, false);
            DesktopComponents.StyleOutlinedFooterAction(databaseSettingsButton, false);
            // The previous bitmap is freed before a new one is made, so calling this again does
            // not leak images; the icon is tinted with the current primary colour.
            pictureBox1.Image?.Dispose();
            pictureBox1.Image = AntdUI.SvgExtend.SvgToBmp(OutlinedIcons.Svg(AppIcon.User), 48, 48, UiTheme.Primary);
        }

        /// <summary>
        /// Switches every text, the window direction and the user list to the given language. The
        /// typed or chosen user survives the switch.
        /// </summary>
        internal void ApplyPresentation(bool english)
        {
            // Read before leftToRight changes: CurrentUserName matches the combo text against item
            // texts whose role labels are still in the old language.
            string chosenUser = CurrentUserName();
            leftToRight = english;
            Text = "TelviTia - " + P("تسجيل الدخول");
            heroTitle.Text = P("نظام إدارة الصيدلية");
            label1.Text = P("تسجيل الدخول");
            loginSubtitle.Text = P("دخول آمن وسريع لإدارة المبيعات والمخزون والموظفين.");
            label2.Text = P("اسم المستخدم");
            label3.Text = P("كلمة المرور");
            rememberHint.Text = P("يحفظ اسم المستخدم وكلمة المرور (مشفرة) على هذا الجهاز.");
            chkRememberMe.Text = P("تذكرني");
            chkRememberMe.AccessibleName = chkRememberMe.Text;
            button1.Text = P("دخول");
            button1.AccessibleName = P("دخول إلى النظام");
            button3.Text = P("إغلاق");
            button3.AccessibleName = P("إغلاق التطبيق");
            databaseSettingsButton.Text = P("إعداد قاعدة البيانات (F1)");
            databaseSettingsButton.AccessibleName = P("فتح إعدادات قاعدة البيانات");
            databaseSettingsButton.AccessibleDescription = P("يفتح إعدادات اختيار الخادم وقاعدة البيانات.");
            username.AccessibleName = P("اسم المستخدم");
            username.AccessibleDescription = P("أدخل اسم مستخدم النظام.");
            // The dropdown button inside the frame announces the same name as the combo it opens.
            foreach (AntdUI.Button dropdown in loginUsernameFrame.Controls.OfType<AntdUI.Button>()) dropdown.AccessibleName = username.AccessibleName;
            password.AccessibleName = P("كلمة المرور");
            password.AccessibleDescription = P("أدخل كلمة المرور ثم اضغط دخول.");
            loginStatus.AccessibleName = P("حالة الدخول");
            loginStatus.AccessibleDescription = P("رسائل حالة تسجيل الدخول. اسم قاعدة البيانات يظهر في الشاشة الرئيسية فقط.");
            // Renders the stored status key in the new language.
            RefreshStatusText();
            // Rebuilds the items with role labels in the new language and puts the same user back.
            FillUsers(chosenUser);
            UiDirection.Apply(this, english);
            heroTitle.TextAlign = english ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            foreach (AntdUI.Button action in new[] { button1, button3, databaseSettingsButton })
                action.IconPosition = english ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
            DesktopComponents.StyleNativeSelectFrame(loginUsernameFrame, username, english);
            // Runs last because label heights depend on the newly set texts and direction.
            LayoutLogin();
        }

        /// <summary>
        /// Items read "name — role"; only the manager role is named, every other role shows as a
        /// regular user.
        /// </summary>
        private void FillUsers(string chosenUser)
        {
            // BeginUpdate with EndUpdate in finally keeps the combo from redrawing once per added
            // item, even if adding fails.
            username.BeginUpdate();
            try
            {
                username.Items.Clear();
                foreach (LoginUserOption option in users)
                    username.Items.Add(new LoginChoice(option.UserName,
                        P(PermissionService.IsManagerRole(option.Role) ? "مدير" : "مستخدم")));
            }
            finally { username.EndUpdate(); }
            // Clearing the items drops the selection, so the user is restored afterwards.
            SelectUser(chosenUser);
        }

        private void SelectUser(string user)
        {
            // Names match without regard to case, so a remembered "admin" selects the listed
            // "Admin".
            LoginChoice match = username.Items.OfType<LoginChoice>()
                .FirstOrDefault(choice => string.Equals(choice.UserName, user, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                username.SelectedItem = match;
                // The text is set to the item's display as well, so CurrentUserName can match it
                // back to the user name.
                username.Text = match.ToString();
            }
            else
            {
                username.SelectedIndex = -1;
                // With no listed match the name is kept as typed text instead of being lost; null
                // becomes empty.
                username.Text = user ?? string.Empty;
            }
        }

        /// <summary>
        /// The account name behind the combo text: a listed choice gives its user name, anything
        /// typed is taken as it stands.
        /// </summary>
        private string CurrentUserName()
        {
            // Guards calls made before BuildInterface has created the combo.
            if (username == null) return string.Empty;
            string text = username.Text ?? string.Empty;
            LoginChoice match = username.Items.OfType<LoginChoice>()
                .FirstOrDefault(choice => string.Equals(choice.ToString(), text, StringComparison.Ordinal));
            return match != null ? match.UserName : text.Trim();
        }

        private void SetStatus(string arabicKey, bool error, params object[] args)
        {
            // A null or empty key makes the status line empty, which also hides its row in
            // LayoutLogin.
            statusKey = arabicKey ?? string.Empty;
            statusArgs = args ?? new object[0];
            statusIsError = error;
            RefreshStatusText();
            // A message can change the status height, so the card is laid out again.
            LayoutLogin();
        }

        private void RefreshStatusText()
        {
            // Without arguments the key is translated through P; with arguments
            // UiLanguageCatalog.Format translates and fills them for the given language.
            loginStatus.Text = statusKey.Length == 0 ? string.Empty
                : statusArgs.Length == 0 ? P(statusKey) : UiLanguageCatalog.Format(leftToRight, statusKey, statusArgs);
            loginStatus.ForeColor = statusIsError ? UiTheme.Danger : UiTheme.MutedText;
        }

        /// <summary>
        /// DPI below 96 is treated as 96, so sizes never shrink; for example Scale(500) is 750 at
        /// 144 DPI and Scale(44) is 55 at 120 DPI. The result is at least 1.
        /// </summary>
        private int Scale(int logical)
        {
            return Math.Max(1, (int)Math.Round(logical * Math.Max(96, ControlDpi.Of(this)) / 96d));
        }

        /// <summary>
        /// Stacks the card's controls at full card width, so none overlap. Decoration gives way
        /// first when the height is short (picture, hint, close action, subtitle); under 500 pixels
        /// the picture, hint and close action are always hidden. The hero panel shows beside the
        /// card only on wide, tall windows.
        /// </summary>
        private void LayoutLogin()
        {
            // Skips calls before the card exists, re-entry, and a minimised or empty client area.
            if (loginCard == null || layingOut || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            layingOut = true;
            SuspendLayout();
            try
            {
                Size client = ClientSize;
                bool compact = client.Height < Scale(500);
                bool showHero = !compact && client.Width >= Scale(760);
                int margin = Scale(compact ? 12 : 24);
                // At 96 DPI in a 980 by 640 window with the hero: min(460, 980 - 48 - 300) = 460;
                // in a 400 pixel wide window with no hero: min(460, 400 - 48) = 352.
                int cardWidth = Math.Max(1, Math.Min(Scale(460), client.Width - margin * 2 - (showHero ? Scale(300) : 0)));
                int pad = Scale(compact ? 14 : 24);
                int inner = Math.Max(1, cardWidth - pad * 2);
                // Rows are stacked in this order. A drop rank of 0 means the row is never dropped
                // for height; ranks 1 to 4 drop in this order: picture, hint, close action,
                // subtitle.
                var rows = new List<LoginRow>
                {
                    new LoginRow(pictureBox1, Scale(56), Scale(8), !compact, 1),
                    new LoginRow(label1, Measure(label1, inner), Scale(2), true, 0),
                    new LoginRow(loginSubtitle, Measure(loginSubtitle, inner), Scale(14), true, 4),
                    new LoginRow(label2, Measure(label2, inner), Scale(4), true, 0),
                    new LoginRow(loginUsernameFrame, Scale(44), Scale(10), true, 0),
                    new LoginRow(label3, Measure(label3, inner), Scale(4), true, 0),
                    new LoginRow(loginPasswordFrame, Scale(44), Scale(8), true, 0),
                    new LoginRow(chkRememberMe, Scale(32), Scale(2), true, 0),
                    new LoginRow(rememberHint, Measure(rememberHint, inner), Scale(12), !compact, 2),
                    new LoginRow(button1, Scale(44), Scale(8), true, 0),
                    new LoginRow(button3, Scale(44), Scale(8), !compact, 3),
                    new LoginRow(loginStatus, Measure(loginStatus, inner), 0, loginStatus.Text.Length > 0, 0)
                };
                int available = client.Height - margin * 2;
                // Recomputed on every call, so each dropped row immediately shortens the total.
                Func<int> total = () => pad * 2 + rows.Where(row => row.Shown).Sum(row => row.Height + row.Gap);
                // Rows are dropped only while the card is still too tall. Example: 30 pixels over
                // drops the picture (56 + 8) and stops. If everything optional is gone and it
                // still does not fit, the card keeps its full height.
                foreach (LoginRow optional in rows.Where(row => row.DropRank > 0).OrderBy(row => row.DropRank))
                    if (total() > available) optional.Shown = false;
                int cardHeight = total();
                // Without the hero the card is centred; with it the card takes the leading side,
                // left in English and right in Arabic.
                int cardX = !showHero ? Math.Max(0, (client.Width - cardWidth) / 2)
                    : leftToRight ? margin : client.Width - margin - cardWidth;
                // The top never goes above the margin, so a card taller than the window runs past
                // the bottom edge rather than the top.
                loginCard.SetBounds(cardX, Math.Max(margin, (client.Height - cardHeight) / 2), cardWidth, cardHeight);
                loginCard.Radius = 12;
                loginCard.Shadow = 0;
                int gap = Scale(16);
                loginHero.Visible = showHero;
                // The hero fills the width left on the other side of the card, after the gap.
                if (showHero)
                    loginHero.SetBounds(leftToRight ? loginCard.Right + gap : margin, margin,
                        Math.Max(1, client.Width - cardWidth - margin * 2 - gap), Math.Max(1, client.Height - margin * 2));
                int y = pad;
                // The settings button is not a row, so it is hidden on every pass and only F1
                // reaches the settings.
                databaseSettingsButton.Visible = false;
                foreach (LoginRow row in rows)
                {
                    // Hidden rows keep their old bounds but take no space in the stack.
                    row.Control.Visible = row.Shown;
                    if (!row.Shown) continue;
                    row.Control.SetBounds(pad, y, inner, row.Height);
                    y += row.Height + row.Gap;
                }
                // Button corners follow their laid-out height.
                button1.Radius = DesktopDesignTokens.ActionRadius(button1.Height);
                button3.Radius = DesktopDesignTokens.ActionRadius(button3.Height);
            }
            finally
            {
                // Layout resumes in finally, so an exception cannot leave the form suspended or
                // the guard set.
                ResumeLayout(true);
                layingOut = false;
            }
        }

        private static int Measure(Label label, int width)
        {
            // Empty text measures 0, so an empty status row takes no height.
            if (string.IsNullOrEmpty(label.Text)) return 0;
            // Wraps at the card's inner width; NoPrefix matches the labels' UseMnemonic setting,
            // and 4 pixels are added as padding.
            return TextRenderer.MeasureText(label.Text, label.Font, new Size(width, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 4;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The remembered user is placed first; the user load that follows keeps it because
            // FillUsers restores the current name.
            if (!ignoreRememberedLogin && !previewMode) LoadRememberedLogin();
            // A preview with sample users skips the load; a preview with its own source still
            // loads from that source.
            if (!previewMode || userSource != null) LoadUsersAsync();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // When a user is already known, the caret goes straight to the password.
            if (CurrentUserName().Length == 0) username.Focus(); else password.Focus();
        }

        private void LoadRememberedLogin()
        {
            try
            {
                RememberMeService.RememberedCredentials remembered = RememberMeService.LoadRememberedCredentials();
                if (string.IsNullOrWhiteSpace(remembered.UserName)) return;
                SelectUser(remembered.UserName);
                // The remembered password fills the field; the checkbox is ticked so a successful
                // sign-in saves it again instead of clearing it.
                password.Text = remembered.Password ?? string.Empty;
                chkRememberMe.Checked = true;
            }
            catch (Exception exception)
            {
                // A remembered login that cannot be read only means typing it again.
                AppDiagnostics.Log("RememberMe", exception);
            }
        }

        private void CancelUserLoad()
        {
            // The running load holds its own reference to this source and checks it after its
            // await, so cancelling here is enough to make it drop its result.
            usersCancellation?.Cancel();
            usersCancellation?.Dispose();
            usersCancellation = null;
        }

        /// <summary>
        /// Fills the user list without blocking the window; a failure leaves typing available.
        /// </summary>
        private async void LoadUsersAsync()
        {
            // Any earlier load is cancelled before this one becomes the current one.
            CancelUserLoad();
            var cancellation = new CancellationTokenSource();
            usersCancellation = cancellation;
            IReadOnlyList<LoginUserOption> loaded;
            try
            {
                // A synchronous throw, such as an unreadable connection string in
                // ReadLoginDirectory, is caught here as well.
                loaded = await (userSource ?? ReadLoginDirectory)(cancellation.Token);
            }
            catch (Exception exception)
            {
                // A failure after cancellation or disposal is expected and stays silent; only a
                // failure of the current load is logged and shown.
                if (cancellation.IsCancellationRequested || IsDisposed) return;
                AppDiagnostics.Log("LoginDirectory", exception);
                SetStatus("تعذر تحميل قائمة المستخدمين؛ أدخل اسم المستخدم يدويًا.", true);
                return;
            }
            // A result that arrives after a newer load or after disposal is discarded.
            if (cancellation.IsCancellationRequested || IsDisposed) return;
            users = loaded ?? new LoginUserOption[0];
            // The name typed while the list was loading is kept.
            FillUsers(CurrentUserName());
            if (users.Count == 0) SetStatus("لا توجد حسابات مستخدمين للعرض؛ أدخل اسم المستخدم يدويًا.", false);
            else SetStatus("تم تحميل {0} مستخدمًا. اضغط F1 لإعدادات الاتصال.", false, users.Count);
        }

        /// <summary>
        /// The connection string is read when the load starts, so a load after a settings change
        /// uses the new connection.
        /// </summary>
        private static Task<IReadOnlyList<LoginUserOption>> ReadLoginDirectory(CancellationToken token)
        {
            return new LoginDirectoryService(new SqlLoginDirectoryRepository(Database.ConnectionString)).LoadAsync(token);
        }

        private void Login_KeyDown(object sender, KeyEventArgs e)
        {
            // With KeyPreview on, F1 reaches this handler from whichever control has focus; the
            // key is consumed so that control does not see it.
            if (e.KeyCode != Keys.F1) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            OpenConnectionSettings();
        }

        private void OpenConnectionSettings()
        {
            if (previewMode)
            {
                SetStatus("معاينة فقط؛ لم تُفتح إعدادات قاعدة البيانات.", false);
                return;
            }
            // True only when the settings ran in this process; the connection may have changed.
            if (DatabaseSettingsLauncher.Open(this)) LoadUsersAsync();
        }

        private void Notify(string text, string caption, MessageBoxIcon icon)
        {
            // Only the caption is translated here; callers pass the message text already
            // translated.
            AppNotifications.Show(this, text, P(caption), MessageBoxButtons.OK, icon);
        }

        private async void SignInAsync()
        {
            // Guards against a second attempt while the first one is still running.
            if (signingIn) return;
            if (previewMode)
            {
                SetStatus("معاينة فقط؛ لم تُفتح قاعدة البيانات ولم تُنفذ مصادقة.", false);
                return;
            }
            string user = CurrentUserName();
            string secret = password.Text ?? string.Empty;
            // Refused here, before any connection is opened.
            if (user.Length == 0 || secret.Length == 0)
            {
                Notify(P("الرجاء إدخال اسم المستخدم وكلمة المرور."), "خطأ في تسجيل الدخول", MessageBoxIcon.Warning);
                return;
            }
            string connection;
            // Reading the connection string can throw; then sign-in stops before any
            // authentication starts.
            try { connection = Database.ConnectionString; }
            catch (Exception exception)
            {
                AppDiagnostics.Log("Login", exception);
                Notify(P("تعذر قراءة إعداد اتصال قاعدة البيانات ونسخته الاحتياطية. لا يمكن الدخول إلى قاعدة افتراضية مختلفة. افتح إعدادات الاتصال عبر F1 ليصلحها مسؤول Windows المحلي."),
                    "خطأ في تسجيل الدخول", MessageBoxIcon.Warning);
                return;
            }
            // The throttle is keyed by user and connection together; seconds is the time left,
            // shown in the status.
            if (Throttle.TryGetCooldown(user, connection, out int seconds))
            {
                SetStatus("تم إيقاف محاولات تسجيل الدخول مؤقتًا. حاول بعد {0} ثانية.", true, seconds);
                return;
            }
            // Read before authentication, so a session change during the attempt is refused.
            long revision = SessionContext.CurrentSessionRevision;
            // The button stays disabled and the wait cursor shows until EndSignInAttempt.
            signingIn = true;
            button1.Enabled = false;
            UseWaitCursor = true;
            try
            {
                // The catalog kind decides which account store checks the password.
                DatabaseCatalogKind kind = await ApplicationServices.DetectCatalogKindAsync();
                bool signedIn = kind == DatabaseCatalogKind.SolrorioLite
                    ? await SignInSolrorioAsync(user, secret, connection, revision)
                    : await SignInPharmacyAsync(user, secret, connection, revision);
                // A refused attempt has already told the user why; finally re-enables the form.
                if (!signedIn) return;
                // A successful sign-in clears this user's failure count for this connection.
                Throttle.Reset(user, connection);
                SaveRememberedLogin(user, secret);
                // The attempt is over; Home runs with this window idle behind it.
                EndSignInAttempt();
                OpenHome();
            }
            catch (UnauthorizedAccessException)
            {
                Notify(P("تغير اتصال قاعدة البيانات أو جلسة المستخدم أثناء المحاولة. أعد المحاولة."), "خطأ في تسجيل الدخول", MessageBoxIcon.Warning);
            }
            catch (Exception exception) when (IsConnectionFailure(exception))
            {
                AppDiagnostics.Log("Login", exception);
                SetStatus("تحقق من إعدادات الخادم وقاعدة البيانات عبر F1 ثم أعد المحاولة.", true);
                Notify(ConnectionSettingsService.BuildConnectionHelp(exception, leftToRight), "خطأ في تسجيل الدخول", MessageBoxIcon.Warning);
            }
            catch (Exception exception)
            {
                // The support code returned by the log is shown so the failure can be matched to
                // its log entry.
                string code = AppDiagnostics.Log("Login", exception);
                Notify(UiLanguageCatalog.Format(leftToRight, "تعذر إكمال تسجيل الدخول. أعد المحاولة؛ إذا تكرر الأمر أرسل رمز الدعم: {0}", code),
                    "خطأ في تسجيل الدخول", MessageBoxIcon.Error);
            }
            finally
            {
                EndSignInAttempt();
            }
        }

        private void EndSignInAttempt()
        {
            signingIn = false;
            UseWaitCursor = false;
            // Called from finally even after the form may have closed, so the button is left alone
            // once disposed.
            if (!IsDisposed) button1.Enabled = true;
        }

        private static bool IsConnectionFailure(Exception exception)
        {
            // The whole inner-exception chain is walked, so an exception wrapping a SqlException
            // still counts as a connection failure.
            for (Exception current = exception; current != null; current = current.InnerException)
                if (current is SqlException || current is TimeoutException) return true;
            return false;
        }

        private async Task<bool> SignInPharmacyAsync(string user, string secret, string connection, long revision)
        {
            var request = new AuthenticationRequest { UserName = user, Password = secret };
            // Authentication runs on a worker thread; the await resumes on the UI thread, where
            // the notifications and session start run.
            AuthenticationResult result = await Task.Run(() => ApplicationServices.Authentication.Authenticate(request));
            switch (result.Status)
            {
                case AuthenticationStatus.Success:
                    SessionContext.StartAuthenticated(result.UserName, result.Role, result.EmployeeId, connection, revision,
                        false, false, true, result.SecurityStamp);
                    return true;
                // A missing manager is not counted as a failed attempt.
                case AuthenticationStatus.ManagerSetupRequired:
                    OfferManagerSetup();
                    return false;
                // Invalid input is not throttled either, only reported.
                case AuthenticationStatus.InvalidInput:
                    Notify(P("الرجاء إدخال اسم المستخدم وكلمة المرور."), "خطأ في تسجيل الدخول", MessageBoxIcon.Warning);
                    return false;
                // An unsupported role counts as a failure but keeps the typed password.
                case AuthenticationStatus.UnsupportedRole:
                    Throttle.RegisterFailure(user, connection);
                    Notify(P("دور المستخدم غير مدعوم في هذا الإصدار. تواصل مع مسؤول النظام."), "خطأ في تسجيل الدخول", MessageBoxIcon.Warning);
                    return false;
                // Every other status is treated as wrong credentials.
                default:
                    RefuseCredentials(user, connection);
                    return false;
            }
        }

        /// <summary>
        /// A SolrorioLite catalog has its own accounts; the session starts in catalog mode with the
        /// account's user id and branch, and catalog browsing only if the account may search items.
        /// </summary>
        private async Task<bool> SignInSolrorioAsync(string user, string secret, string connection, long revision)
        {
            var request = new SolrorioLoginRequest { UserName = user, Password = secret };
            // Both the password check and the catalog permission read run off the UI thread; the
            // permission is read only after a successful login.
            var outcome = await Task.Run(() =>
            {
                SolrorioLoginResult login = ApplicationServices.CreateSolrorioAuthenticationSession(connection).Authenticate(request);
                bool catalog = login.Status == SolrorioLoginStatus.Success
                    && ApplicationServices.CreateSolrorioPermissionReader(connection).HasCatalogSearchAccess(login.Account.UserId);
                return Tuple.Create(login, catalog);
            });
            SolrorioLoginResult result = outcome.Item1;
            // Invalid input is reported without counting toward the throttle.
            if (result.Status == SolrorioLoginStatus.InvalidInput)
            {
                Notify(P("الرجاء إدخال اسم المستخدم وكلمة المرور."), "خطأ في تسجيل الدخول", MessageBoxIcon.Warning);
                return false;
            }
            if (result.Status != SolrorioLoginStatus.Success)
            {
                RefuseCredentials(user, connection);
                return false;
            }
            SolrorioAccount account = result.Account;
            // The role is the fixed text "SolrorioUser", and the employee id is formatted with the
            // invariant culture so its digits do not depend on the machine's culture.
            SessionContext.StartAuthenticated(account.UserName, "SolrorioUser",
                account.EmployeeId.ToString(CultureInfo.InvariantCulture), connection, revision,
                true, outcome.Item2, true, null, account.UserId, account.Branch);
            return true;
        }

        private void RefuseCredentials(string user, string connection)
        {
            // The failure is counted before the password is cleared and focus returns to it for
            // another try.
            Throttle.RegisterFailure(user, connection);
            password.Clear();
            Notify(P("اسم المستخدم أو كلمة المرور غير صحيحة."), "خطأ في تسجيل الدخول", MessageBoxIcon.Warning);
            password.Focus();
        }

        /// <summary>
        /// Without a manager nobody can sign in. A local Windows administrator creates the first
        /// manager here; anyone else is told who must do it.
        /// </summary>
        private void OfferManagerSetup()
        {
            // Users without local administrator rights only get the instruction; the setup form
            // opens only for an administrator.
            if (!LocalAdministratorAccess.IsCurrentUserAdministrator())
            {
                Notify(P("لا يوجد مدير مسجل للنظام بعد. يجب على مسؤول Windows محلي فتح إعدادات قاعدة البيانات عبر F1 وإنشاء المدير الأول قبل تسجيل الدخول."),
                    "تهيئة مطلوبة", MessageBoxIcon.Information);
                return;
            }
            using (var setup = new BootstrapManagerForm())
            {
                // A cancelled setup leaves the window as it was.
                if (setup.ShowDialog(this) != DialogResult.OK) return;
            }
            Notify(P("تم إنشاء المدير الأول بنجاح. سجّل الدخول بالحساب الجديد."), "تهيئة مطلوبة", MessageBoxIcon.Information);
            password.Clear();
            // Reloads the list so the new manager can be chosen.
            LoadUsersAsync();
        }

        private void SaveRememberedLogin(string user, string secret)
        {
            try
            {
                // Unchecked clears any stored credentials, so unticking forgets a login saved
                // earlier.
                if (chkRememberMe.Checked) RememberMeService.SaveRememberedCredentials(user, secret);
                else RememberMeService.Clear();
            }
            catch (Exception exception)
            {
                // A failure to save only warns; the session that has already started is not
                // undone.
                string code = AppDiagnostics.Log("RememberMe", exception);
                Notify(UiLanguageCatalog.Format(leftToRight, "تم تسجيل الدخول، لكن تعذر حفظ خيار تذكرني. رمز الدعم: {0}", code),
                    "تسجيل الدخول", MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Home runs modally while this window hides; logout (or closing Home) ends the session and
        /// brings the sign-in window back with a fresh user list.
        /// </summary>
        private void OpenHome()
        {
            // The password is cleared before Home opens unless it is meant to be remembered.
            if (!chkRememberMe.Checked) password.Clear();
            Hide();
            try
            {
                // ShowDialog blocks here until Home closes, whether by logout or by closing it.
                using (var home = new Home()) home.ShowDialog(this);
            }
            finally
            {
                // Runs in finally, so the session ends even if Home throws.
                SessionContext.Clear();
                if (!IsDisposed)
                {
                    if (!chkRememberMe.Checked) password.Clear();
                    Show();
                    Activate();
                    // A fresh list shows accounts that were added or changed while Home was open.
                    LoadUsersAsync();
                }
            }
        }

        /// <summary>One user in the list; its text is what the combo shows.</summary>
        private sealed class LoginChoice
        {
            internal LoginChoice(string userName, string roleLabel)
            {
                UserName = userName;
                Display = userName + " — " + roleLabel;
            }

            internal string UserName { get; }
            private string Display { get; }
            public override string ToString() { return Display; }
        }

        /// <summary>
        /// Shown is the only mutable part, so LayoutLogin can drop a row for height; a DropRank of
        /// 0 is never dropped.
        /// </summary>
        private sealed class LoginRow
        {
            internal LoginRow(Control control, int height, int gap, bool shown, int dropRank)
            {
                Control = control; Height = height; Gap = gap; Shown = shown; DropRank = dropRank;
            }

            internal Control Control { get; }
            internal int Height { get; }
            internal int Gap { get; }
            internal bool Shown { get; set; }
            internal int DropRank { get; }
        }
    }
}
