using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    internal sealed class ActiveIngredientManagementForm : Form
    {
        private readonly IActiveIngredientService service;
        /// <summary>
        /// When true, Load fills sample tables instead of calling the service, every write handler
        /// returns at once, and both selection handlers ignore events.
        /// </summary>
        private readonly bool previewMode;
        /// <summary>
        /// Current presentation direction, which Present consults on every call. It starts from
        /// UiDirection.IsLeftToRight and is replaced by each ApplyPresentation call.
        /// </summary>
        private bool leftToRight;
        /// <summary>
        /// Set before every load and after every successful write, and cleared only when ReloadData
        /// finishes without an exception. While it is set, the five editing actions stay disabled
        /// and write handlers call InitializeData instead of writing.
        /// </summary>
        private bool dataRequiresReload;
        /// <summary>
        /// True only inside ReloadData's try block. Rebinding the ingredient grid raises
        /// SelectionChanged mid-load, and this flag makes the selection handlers skip those events;
        /// ReloadData loads the details itself afterwards.
        /// </summary>
        private bool loadingData;

        private IActiveIngredientService Service => service;

        /// <summary>
        /// All three grids share NewGrid's read-only, single full-row selection setup, so
        /// CurrentRow identifies exactly one record.
        /// </summary>
        private readonly DataGridView ingredients = NewGrid();
        private readonly DataGridView evidence = NewGrid();
        private readonly DataGridView mappings = NewGrid();
        private readonly TextBox arabicName = new TextBox { Name = "activeIngredientArabicName", MaxLength = 200 };
        private readonly TextBox latinName = new TextBox { Name = "activeIngredientLatinName", MaxLength = 200 };
        private readonly TextBox sourceTitle = new TextBox { Name = "activeIngredientSourceTitle", MaxLength = 300 };
        private readonly TextBox publisher = new TextBox { Name = "activeIngredientPublisher", MaxLength = 200 };
        private readonly TextBox sourceUrl = new TextBox { Name = "activeIngredientSourceUrl", MaxLength = 1000 };
        /// <summary>
        /// Created with today's date, but the constructor clears both Value and Text so the
        /// optional date starts blank.
        /// </summary>
        private readonly AntdUI.DatePicker retrievedOn = DesktopComponents.DatePicker(
            "activeIngredientRetrievedOn",
            "تاريخ الاطلاع الاختياري",
            DateTime.Today);
        /// <summary>
        /// DropDownList lets the user pick only from the bound medicine names; SaveMapping sends
        /// the selected item converted to a string.
        /// </summary>
        private readonly ComboBox medicine = new ComboBox { Name = "activeIngredientMedicine", DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Strength is sent to the service as raw text; this form does no numeric parsing.
        /// </summary>
        private readonly TextBox strength = new TextBox { Name = "activeIngredientStrength" };
        private readonly TextBox strengthUnit = new TextBox { Name = "activeIngredientStrengthUnit", MaxLength = 30 };
        private readonly CheckBox primary = new CheckBox { Name = "activeIngredientPrimary", Text = "المادة الأساسية للصنف" };
        private readonly AntdUI.Button addIngredient = DesktopComponents.Action("activeIngredientAdd", "إضافة المادة ومصدرها", AppIcon.Add, false);
        private readonly AntdUI.Button toggleActive = DesktopComponents.Action("activeIngredientToggle", "تفعيل/تعطيل المادة", AppIcon.Confirm, false);
        private readonly AntdUI.Button addEvidence = DesktopComponents.Action("activeIngredientEvidenceAdd", "إضافة مصدر آخر", AppIcon.Add, false);
        private readonly AntdUI.Button deactivateEvidence = DesktopComponents.Action("activeIngredientEvidenceDeactivate", "تعطيل المصدر المحدد", AppIcon.Delete, false);
        private readonly AntdUI.Button saveMapping = DesktopComponents.Action("activeIngredientMappingSave", "حفظ الربط", AppIcon.Save, false);
        private readonly AntdUI.Button refresh = DesktopComponents.Action("activeIngredientRefresh", "تحديث", AppIcon.Refresh, false);
        private readonly AntdUI.Button close = DesktopComponents.Action("activeIngredientClose", "إغلاق", AppIcon.Close, false);
        /// <summary>
        /// The constructor mirrors every Text change into AccessibleName.
        /// </summary>
        private readonly Label status = new Label
        {
            Name = "activeIngredientStatus",
            Dock = DockStyle.Bottom,
            Height = 32,
            Padding = new Padding(14, 4, 14, 4)
        };
        /// <summary>
        /// LayoutFooter switches this height between 112 and 64 depending on the client width.
        /// </summary>
        private readonly FlowLayoutPanel footer = new FlowLayoutPanel
        {
            Name = "activeIngredientFooter",
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = true,
            Height = 112,
            Padding = new Padding(12, 6, 12, 6)
        };

        /// <summary>
        /// Uses the application-wide active ingredient service; the second constructor allows
        /// another service to be passed in.
        /// </summary>
        internal ActiveIngredientManagementForm(bool previewMode = false)
            : this(previewMode, ApplicationServices.ActiveIngredients)
        {
        }

        /// <summary>
        /// BuildLayout must run before ApplyPresentationTheme and ApplyPresentation, because both
        /// look controls up by name and cast them, and would throw if the controls did not exist
        /// yet.
        /// </summary>
        internal ActiveIngredientManagementForm(bool previewMode, IActiveIngredientService service)
        {
            this.service = service ?? throw new ArgumentNullException(nameof(service));
            this.previewMode = previewMode;
            // Keeps the accessible name of the status line equal to its visible text.
            status.TextChanged += (sender, args) => status.AccessibleName = status.Text;
            leftToRight = UiDirection.IsLeftToRight;
            Text = "إدارة المواد الفعالة ومصادرها";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(760, 640);
            Size = new Size(1240, 860);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            BuildLayout();
            UiTheme.Apply(this);
            ApplyPresentationTheme();
            // Each grid gets its own empty-state message.
            UiTheme.ApplyDataGridQuality(ingredients, "لا توجد مواد فعالة مسجلة.");
            UiTheme.ApplyDataGridQuality(evidence, "اختر مادة فعالة لعرض مصادرها.");
            UiTheme.ApplyDataGridQuality(mappings, "اختر مادة فعالة لعرض أصنافها المرتبطة.");
            // All seven footer buttons get the outlined style; only deactivateEvidence is passed
            // true for the second argument.
            foreach (AntdUI.Button action in new[] { addIngredient, toggleActive, addEvidence, deactivateEvidence, saveMapping, refresh, close })
            {
                DesktopComponents.StyleOutlinedFooterAction(action, action == deactivateEvidence);
            }

            // Latin names, URLs and strength values are typed left-to-right even inside the
            // right-to-left form. ApplyPresentation repeats this after UiDirection.Apply.
            latinName.RightToLeft = sourceUrl.RightToLeft = strength.RightToLeft = RightToLeft.No;
            latinName.TextAlign = sourceUrl.TextAlign = strength.TextAlign = HorizontalAlignment.Left;
            // Bounds the picker's selectable range.
            retrievedOn.MinDate = new DateTime(1753, 1, 1);
            retrievedOn.MaxDate = new DateTime(9999, 12, 30);
            retrievedOn.AllowClear = true;
            retrievedOn.PlaceholderText = "اختياري";
            // Clears the placeholder date so nothing is sent unless the user picks one;
            // TryBuildEvidenceInput treats blank text as no date.
            retrievedOn.Value = null;
            retrievedOn.Text = string.Empty;
            // Turning AutoSize off lets the 44-pixel minimum height take effect, so the text boxes
            // line up with the picker and combo box.
            foreach (var box in new[] { arabicName, latinName, sourceTitle, publisher, sourceUrl, strength, strengthUnit })
            {
                box.AutoSize = false;
                box.MinimumSize = new Size(0, 44);
            }
            // Button widths and footer height are recomputed on every resize.
            Resize += (sender, args) => LayoutFooter();
            LayoutFooter();
            // Translates captions before Load, and captures each button's Arabic caption into its
            // Tag on this first call.
            ApplyPresentation(leftToRight);
            // Data is fetched only when the form loads, so a form that is constructed but never
            // shown never calls the service.
            Load += (sender, args) => { if (previewMode) { PopulatePreviewData(); } else { InitializeData(); } };
        }

        /// <summary>
        /// Builds the header, the three section cards and the footer, and wires the buttons.
        /// Controls are added in the order fill, status, footer, header. Windows Forms docks the
        /// last-added control first, so the header takes the top, the footer the very bottom, the
        /// status line sits above the footer, and the sections fill what remains.
        /// </summary>
        private void BuildLayout()
        {
            var header = new Panel
            {
                Name = "activeIngredientHeader",
                Dock = DockStyle.Top,
                Height = 96,
                Padding = new Padding(18, 10, 18, 8)
            };
            // The subtitle fills the header and is added before the title, so the top-docked title
            // claims its 40 pixels first.
            header.Controls.Add(new Label
            {
                Name = "activeIngredientSubtitle",
                Text = "كل مادة فعالة يجب أن تبدأ بمرجع موثق. المحتوى الطبي لا يُستنتج آلياً، ويمكن تعطيل المصدر دون حذف أثره.",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = UiTheme.MutedText
            });
            header.Controls.Add(new Label
            {
                Name = "activeIngredientTitle",
                Text = Text,
                Dock = DockStyle.Top,
                Height = 40,
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(16F, FontStyle.Bold),
                ForeColor = UiTheme.Text
            });

            // The minimum scroll height of 650 makes the sections scroll instead of squashing the
            // grids when the window is short. The rows split the height 32/36/32 percent.
            var sections = new TableLayoutPanel
            {
                Name = "activeIngredientSections",
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new Padding(12, 0, 12, 0),
                AutoScroll = true,
                AutoScrollMinSize = new Size(0, 650)
            };
            sections.RowStyles.Add(new RowStyle(SizeType.Percent, 32F));
            sections.RowStyles.Add(new RowStyle(SizeType.Percent, 36F));
            sections.RowStyles.Add(new RowStyle(SizeType.Percent, 32F));
            sections.Controls.Add(BuildIngredientSection(), 0, 0);
            sections.Controls.Add(BuildEvidenceSection(), 0, 1);
            sections.Controls.Add(BuildMappingSection(), 0, 2);

            // Refresh reruns the full load, and every other action goes through its own guarded
            // handler.
            refresh.Click += (sender, args) => InitializeData();
            close.Click += (sender, args) => Close();
            addIngredient.Click += (sender, args) => AddIngredient();
            toggleActive.Click += (sender, args) => ToggleSelectedIngredient();
            addEvidence.Click += (sender, args) => AddEvidence();
            deactivateEvidence.Click += (sender, args) => DeactivateSelectedEvidence();
            saveMapping.Click += (sender, args) => SaveMapping();
            foreach (var action in new[] { addIngredient, toggleActive, addEvidence, deactivateEvidence, saveMapping, refresh, close })
            {
                footer.Controls.Add(action);
            }
            // Only add, refresh and close start enabled; UpdateIngredientActions enables the rest
            // once data and a selection exist.
            toggleActive.Enabled = addEvidence.Enabled = deactivateEvidence.Enabled = saveMapping.Enabled = false;

            Controls.Add(sections);
            Controls.Add(status);
            Controls.Add(footer);
            Controls.Add(header);
        }

        /// <summary>
        /// Colors the header, footer, status line and cards, and can run again after each direction
        /// change. It assumes that the header and sections panels exist under these names and that
        /// every section is the AntdUI.Panel built by CreateSectionCard.
        /// </summary>
        private void ApplyPresentationTheme()
        {
            var header = (Panel)Controls["activeIngredientHeader"];
            header.BackColor = UiTheme.Background;
            foreach (var label in header.Controls.OfType<Label>())
            {
                label.BackColor = UiTheme.Background;
                // The title keeps the main text color and the subtitle gets the muted color.
                label.ForeColor = label.Name == "activeIngredientTitle" ? UiTheme.Text : UiTheme.MutedText;
            }
            footer.BackColor = UiTheme.Background;
            // The footer itself never mirrors; its button order is set through FlowDirection
            // instead, so the flow follows the chosen direction exactly once.
            footer.RightToLeft = RightToLeft.No;
            footer.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            status.BackColor = UiTheme.Background;
            status.ForeColor = UiTheme.MutedText;
            status.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;

            // Re-theming each card resets its background, so card labels are recolored to match
            // the surface afterwards.
            foreach (AntdUI.Panel card in ((TableLayoutPanel)Controls["activeIngredientSections"]).Controls)
            {
                AntdThemeAdapter.Apply(card);
                card.BackColor = UiTheme.Surface;
                foreach (var label in card.Controls.OfType<Label>())
                {
                    label.BackColor = UiTheme.Surface;
                    label.ForeColor = UiTheme.Text;
                }
            }
        }

        /// <summary>
        /// Arabic is the source text for every caption; translation happens only in left-to-right
        /// mode, so Arabic mode shows the text unchanged.
        /// </summary>
        private string Present(string arabicText) => leftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;

        internal bool PresentationLeftToRight => leftToRight;

        /// <summary>
        /// Re-captions the whole form from the Arabic source text kept in Tag values, so switching
        /// back and forth repeatedly never translates already-translated text. Buttons and grid
        /// columns that have no Tag yet get their current text stored the first time. That is why
        /// the first call happens in the constructor while the captions are still Arabic.
        /// </summary>
        internal void ApplyPresentation(bool useLeftToRight)
        {
            leftToRight = useLeftToRight;
            Text = Present("إدارة المواد الفعالة ومصادرها");
            ((Label)Controls.Find("activeIngredientTitle", true)[0]).Text = Text;
            ((Label)Controls.Find("activeIngredientSubtitle", true)[0]).Text = Present("كل مادة فعالة يجب أن تبدأ بمرجع موثق. المحتوى الطبي لا يُستنتج آلياً، ويمكن تعطيل المصدر دون حذف أثره.");
            // Section titles take their Arabic source from the Tag set in CreateSectionCard.
            foreach (string name in new[] { "ingredientDefinitionGroup", "ingredientEvidenceGroup", "ingredientMappingGroup" })
            {
                var title = (Label)Controls.Find(name + "Title", true)[0];
                title.Text = Present(Convert.ToString(title.Tag));
            }
            // Walks sections, then cards, then their TableLayoutPanel editors, then those editors'
            // labels. Only labels carrying a string Tag, which AddField and the URL label provide,
            // are re-captioned.
            foreach (Control control in Controls
                .Find("activeIngredientSections", true)[0].Controls.Cast<Control>()
                .SelectMany(card => card.Controls.Cast<Control>())
                .OfType<TableLayoutPanel>().SelectMany(editor => editor.Controls.Cast<Control>())
                .OfType<Label>())
            {
                if (control.Tag is string arabic) { control.Text = Present(arabic); }
            }
            primary.Text = Present("المادة الأساسية للصنف");
            retrievedOn.PlaceholderText = Present("اختياري");
            arabicName.AccessibleName = Present("الاسم العربي للمادة الفعالة");
            latinName.AccessibleName = Present("الاسم اللاتيني للمادة الفعالة");
            sourceTitle.AccessibleName = Present("عنوان المرجع العلمي");
            publisher.AccessibleName = Present("الجهة الناشرة");
            sourceUrl.AccessibleName = Present("رابط المرجع العلمي");
            retrievedOn.AccessibleName = Present("تاريخ الاطلاع الاختياري");
            medicine.AccessibleName = Present("الصنف المرتبط بالمادة الفعالة");
            strength.AccessibleName = Present("تركيز المادة الفعالة");
            strengthUnit.AccessibleName = Present("وحدة تركيز المادة الفعالة");
            foreach (AntdUI.Button action in new[] { addIngredient, toggleActive, addEvidence, deactivateEvidence, saveMapping, refresh, close })
            {
                // The Arabic caption is stored in Tag only once; later calls read it back from
                // there.
                if (!(action.Tag is string)) { action.Tag = action.Text; }
                // In left-to-right mode four buttons get short fixed English captions and the rest
                // are translated. The accessible name is always the translated full caption.
                action.Text = leftToRight ? CompactEnglishActionText(action) : (string)action.Tag;
                action.AccessibleName = Present((string)action.Tag);
                action.IconPosition = leftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
            }
            // Label columns widen in left-to-right mode, for example 15/35 instead of 12/38 in the
            // definition editor. The arrays must not be longer than the column counts created in
            // the Build methods. The mapping editor keeps its widths.
            SetColumnWidths((TableLayoutPanel)Controls.Find("activeIngredientDefinitionEditor", true)[0],
                leftToRight ? new[] { 15F, 35F, 15F, 35F } : new[] { 12F, 38F, 12F, 38F });
            SetColumnWidths((TableLayoutPanel)Controls.Find("activeIngredientEvidenceEditor", true)[0],
                leftToRight ? new[] { 13F, 20F, 13F, 20F, 14F, 20F } : new[] { 10F, 24F, 10F, 24F, 10F, 22F });
            foreach (DataGridView grid in new[] { ingredients, evidence, mappings })
            {
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    if (!(column.Tag is string)) { column.Tag = column.HeaderText; }
                    column.HeaderText = Present((string)column.Tag);
                }
            }
            // Preview rows hold literal sample strings, so they are re-translated cell by cell.
            // The cell indexes match the columns built in PopulatePreviewData. The medicine list
            // has exactly one item only after PopulatePreviewData.
            if (previewMode)
            {
                status.Text = Present("معاينة تخطيطية فقط؛ لا اتصال بقاعدة البيانات ولا حفظ.");
                if (ingredients.Rows.Count > 0) { ingredients.Rows[0].Cells[0].Value = Present("مادة تجريبية"); ingredients.Rows[0].Cells[2].Value = Present("نشطة"); }
                if (evidence.Rows.Count > 0) { evidence.Rows[0].Cells[0].Value = Present("مرجع توضيحي"); evidence.Rows[0].Cells[1].Value = Present("جهة تجريبية"); }
                if (mappings.Rows.Count > 0) { mappings.Rows[0].Cells[0].Value = Present("صنف تجريبي"); }
                if (medicine.Items.Count == 1) { medicine.Items[0] = Present("صنف تجريبي"); medicine.SelectedIndex = 0; }
            }
            status.AccessibleName = null;
            // UiDirection.Apply runs first; the left-to-right inputs and the non-mirrored footer
            // are then forced back, and the theme and footer sizes are reapplied.
            UiDirection.Apply(this, leftToRight);
            latinName.RightToLeft = sourceUrl.RightToLeft = strength.RightToLeft = RightToLeft.No;
            latinName.TextAlign = sourceUrl.TextAlign = strength.TextAlign = HorizontalAlignment.Left;
            footer.RightToLeft = RightToLeft.No;
            ApplyPresentationTheme();
            LayoutFooter();
        }

        /// <summary>
        /// Returns short English captions for the four longest buttons. Save, refresh and close
        /// fall through to the translated Tag.
        /// </summary>
        private string CompactEnglishActionText(AntdUI.Button action)
        {
            if (action == addIngredient) { return "Add ingredient"; }
            if (action == toggleActive) { return "Toggle ingredient"; }
            if (action == addEvidence) { return "Add source"; }
            if (action == deactivateEvidence) { return "Disable source"; }
            return Present((string)action.Tag);
        }

        /// <summary>
        /// The seven widths add up to 938 pixels before margins. Below a client width of 1120 the
        /// footer grows to 112, so a second row of 44-pixel buttons fits when the flow wraps. The
        /// width array order must match the button array order.
        /// </summary>
        private void LayoutFooter()
        {
            footer.Height = ClientSize.Width < 1120 ? 112 : 64;
            int[] widths = { 174, 150, 142, 156, 116, 100, 100 };
            int index = 0;
            foreach (AntdUI.Button action in new[] { addIngredient, toggleActive, addEvidence, deactivateEvidence, saveMapping, refresh, close })
            {
                action.Size = new Size(widths[index++], 44);
                // Style is reapplied after the size change.
                DesktopComponents.StyleOutlinedFooterAction(action, action == deactivateEvidence);
            }
        }

        /// <summary>
        /// Builds the ingredient card. Its SelectionChanged handler drives the loading of sources
        /// and links for the chosen ingredient.
        /// </summary>
        private Control BuildIngredientSection()
        {
            ingredients.Name = "activeIngredientsGrid";
            ingredients.Dock = DockStyle.Fill;
            ingredients.SelectionChanged += (sender, args) => IngredientSelectionChanged();
            var editor = new TableLayoutPanel
            {
                Name = "activeIngredientDefinitionEditor",
                Tag = "UiSurface",
                Dock = DockStyle.Bottom,
                Height = 58,
                ColumnCount = 4
            };
            // Four columns hold two label-field pairs; ApplyPresentation later overwrites these
            // same four widths by index.
            SetColumns(editor, 12F, 38F, 12F, 38F);
            AddField(editor, "الاسم العربي", arabicName, 0, 0);
            AddField(editor, "الاسم اللاتيني", latinName, 2, 0);
            return CreateSectionCard("ingredientDefinitionGroup", "1. تعريف المادة", ingredients, editor);
        }

        private Control BuildEvidenceSection()
        {
            evidence.Name = "activeIngredientEvidenceGrid";
            evidence.Dock = DockStyle.Fill;
            evidence.SelectionChanged += (sender, args) => EvidenceSelectionChanged();
            // Builds the source card. Its first row has three label-field pairs in six columns,
            // and the second row has the URL label and a URL box spanning the other five columns.
            var editor = new TableLayoutPanel
            {
                Name = "activeIngredientEvidenceEditor",
                Tag = "UiSurface",
                Dock = DockStyle.Bottom,
                Height = 100,
                ColumnCount = 6,
                RowCount = 2
            };
            SetColumns(editor, 10F, 24F, 10F, 24F, 10F, 22F);
            AddField(editor, "عنوان المصدر", sourceTitle, 0, 0);
            AddField(editor, "الجهة الناشرة", publisher, 2, 0);
            AddField(editor, "تاريخ الاطلاع", retrievedOn, 4, 0);
            // Added directly rather than through AddField, so it sets its own Arabic Tag for the
            // label walk in ApplyPresentation to find.
            editor.Controls.Add(new Label { Name = "activeIngredientSourceUrlLabel", Tag = "الرابط", Text = "الرابط", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight }, 0, 1);
            sourceUrl.Dock = DockStyle.Fill;
            editor.Controls.Add(sourceUrl, 1, 1);
            editor.SetColumnSpan(sourceUrl, 5);
            return CreateSectionCard("ingredientEvidenceGroup", "2. المرجع العلمي أو التنظيمي", evidence, editor);
        }

        /// <summary>
        /// The link grid has no selection handler: links are only listed and replaced through
        /// SaveMapping. Seven columns fit three label-field pairs plus the primary checkbox.
        /// </summary>
        private Control BuildMappingSection()
        {
            mappings.Name = "activeIngredientMappingsGrid";
            mappings.Dock = DockStyle.Fill;
            var editor = new TableLayoutPanel
            {
                Name = "activeIngredientMappingEditor",
                Tag = "UiSurface",
                Dock = DockStyle.Bottom,
                Height = 58,
                ColumnCount = 7
            };
            SetColumns(editor, 9F, 25F, 9F, 13F, 9F, 13F, 22F);
            AddField(editor, "الصنف", medicine, 0, 0);
            AddField(editor, "التركيز", strength, 2, 0);
            AddField(editor, "الوحدة", strengthUnit, 4, 0);
            primary.Dock = DockStyle.Fill;
            editor.Controls.Add(primary, 6, 0);
            return CreateSectionCard("ingredientMappingGroup", "3. ربط المادة بالصنف", mappings, editor);
        }

        /// <summary>
        /// Adds grid, editor and title in that order. Because the last-added control docks first,
        /// the title takes the top, the editor the bottom, and the grid fills the middle. The
        /// title's Tag keeps the Arabic text for later translation.
        /// </summary>
        private static AntdUI.Panel CreateSectionCard(string name, string title, DataGridView grid, TableLayoutPanel editor)
        {
            var card = DesktopComponents.Card(name);
            card.Dock = DockStyle.Fill;
            card.Padding = new Padding(12);
            card.Margin = new Padding(6);
            var label = new Label
            {
                Name = name + "Title",
                Tag = title,
                Text = title,
                Dock = DockStyle.Top,
                Height = 32,
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(10.5F, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                BackColor = UiTheme.Surface
            };
            card.Controls.Add(grid);
            card.Controls.Add(editor);
            card.Controls.Add(label);
            return card;
        }

        private static DataGridView NewGrid() => new DataGridView
        {
            Tag = UiTheme.PreserveLocalizedGridDirection,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
            RowHeadersVisible = false,
            AutoGenerateColumns = true
        };

        /// <summary>
        /// Appends one percent column style per value; it is used once per editor, so the style
        /// count equals ColumnCount.
        /// </summary>
        private static void SetColumns(TableLayoutPanel panel, params float[] percentages)
        {
            foreach (var width in percentages) { panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width)); }
        }

        /// <summary>
        /// Overwrites existing column styles by index and adds none; an array longer than the
        /// existing styles would go out of range.
        /// </summary>
        private static void SetColumnWidths(TableLayoutPanel panel, float[] percentages)
        {
            for (var column = 0; column < percentages.Length; column++) { panel.ColumnStyles[column].Width = percentages[column]; }
        }

        /// <summary>
        /// Places a label at labelColumn and its control at labelColumn + 1, so each pair uses two
        /// adjacent columns. The label is named after the control with a Label suffix and keeps its
        /// Arabic text in Tag.
        /// </summary>
        private static void AddField(TableLayoutPanel panel, string label, Control control, int labelColumn, int row)
        {
            panel.Controls.Add(new Label
            {
                Name = control.Name + "Label",
                Tag = label,
                Text = label,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight
            }, labelColumn, row);
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(4, 7, 4, 7);
            panel.Controls.Add(control, labelColumn + 1, row);
        }

        /// <summary>
        /// Entry point for Load, the refresh button, and any write attempted while data is stale. A
        /// failed load leaves dataRequiresReload set, so editing stays disabled until a later
        /// refresh succeeds.
        /// </summary>
        private void InitializeData()
        {
            if (previewMode) { PopulatePreviewData(); return; }
            try
            {
                ReloadData();
            }
            catch (Exception exception)
            {
                MarkDataUnavailable();
                UiTheme.ShowOperationFailure(this, Present("تحميل إدارة المواد الفعالة"), exception, false);
            }
        }

        /// <summary>
        /// Reloads the ingredients, and the medicine list unless told not to, then reselects an
        /// ingredient and loads its details. Without an explicit id it keeps the currently selected
        /// ingredient, so a plain refresh stays on the same row. If permission is denied it closes
        /// the form and loads nothing.
        /// </summary>
        private void ReloadData(Guid? selectedId = null, bool reloadMedicines = true)
        {
            if (!PermissionService.EnsureAllowed(AppOperation.ManageActiveIngredients, this))
            {
                Close();
                return;
            }
            if (!selectedId.HasValue && TrySelectedIngredientId(out var selected))
            {
                selectedId = selected;
            }
            // Both flags are raised before rebinding. Any exception below propagates to the caller
            // with dataRequiresReload still true, while finally always clears loadingData.
            dataRequiresReload = loadingData = true;
            try
            {
                LoadIngredients();
                if (reloadMedicines) { LoadMedicines(); }
                // Rebinding loses the selection, so the row whose ActiveIngredientId matches is
                // found and given the current cell plus selection. If no row matches, the current
                // row stays wherever the rebinding left it.
                if (selectedId.HasValue)
                {
                    foreach (DataGridViewRow row in ingredients.Rows)
                    {
                        if ((row.DataBoundItem as ActiveIngredientSummary)?.ActiveIngredientId == selectedId.Value)
                        {
                            ingredients.CurrentCell = row.Cells.Cast<DataGridViewCell>().First(cell => cell.Visible);
                            row.Selected = true;
                            break;
                        }
                    }
                }
                // Selection events were suppressed during loading, so the details of the
                // now-current ingredient are loaded explicitly here.
                ReloadSelectedIngredient();
                dataRequiresReload = false;
            }
            finally { loadingData = false; }
            // Runs only when the load succeeded, because an exception skips everything after
            // finally.
            UpdateIngredientActions();
            status.Text = Present("أدخل المرجع مع المادة الجديدة، أو اختر مادة لإضافة مصدر وربطها بصنف.");
        }

        /// <summary>
        /// Records the stale state even for a disposed form, but touches controls only while the
        /// form is alive.
        /// </summary>
        private void MarkDataUnavailable()
        {
            dataRequiresReload = true;
            if (IsDisposed || Disposing) { return; }
            SetActionsEnabled(false);
            UiTheme.SetStatus(status, Present("تعذر تحديث البيانات. اضغط «تحديث» للمراجعة."), false);
        }

        /// <summary>
        /// Enables actions from the current state: add always, toggle and add source only when an
        /// ingredient is selected, and save link only when an ingredient is selected and at least
        /// one medicine is listed. The deactivate state comes from EvidenceSelectionChanged.
        /// Accessible descriptions are reset to the names, replacing the failure text set by
        /// SetActionsEnabled.
        /// </summary>
        private void UpdateIngredientActions()
        {
            if (dataRequiresReload)
            {
                SetActionsEnabled(false);
                return;
            }
            var hasIngredient = TrySelectedIngredientId(out _);
            addIngredient.Enabled = true;
            toggleActive.Enabled = addEvidence.Enabled = hasIngredient;
            saveMapping.Enabled = hasIngredient && medicine.Items.Count > 0;
            EvidenceSelectionChanged();
            foreach (var action in new[] { addIngredient, toggleActive, addEvidence, deactivateEvidence, saveMapping })
            {
                action.AccessibleDescription = action.AccessibleName;
            }
        }

        /// <summary>
        /// Binds one-row DataTables whose Arabic column names become the headers; the final
        /// ApplyPresentation stores those names in Tag and translates them. With dataRequiresReload
        /// still false, SetActionsEnabled(false) disables all five editing actions while refresh
        /// and close stay usable.
        /// </summary>
        private void PopulatePreviewData()
        {
            var source = new DataTable();
            source.Columns.Add("الاسم العربي");
            source.Columns.Add("الاسم اللاتيني");
            source.Columns.Add("الحالة");
            source.Rows.Add("مادة تجريبية", "Sample ingredient", "نشطة");
            ingredients.DataSource = source;
            var sourceList = new DataTable();
            sourceList.Columns.Add("عنوان المصدر");
            sourceList.Columns.Add("الجهة الناشرة");
            sourceList.Columns.Add("تاريخ الاطلاع");
            sourceList.Rows.Add("مرجع توضيحي", "جهة تجريبية", DateTime.Today.ToString("yyyy/MM/dd"));
            evidence.DataSource = sourceList;
            var link = new DataTable();
            link.Columns.Add("الصنف");
            link.Columns.Add("التركيز");
            link.Columns.Add("الوحدة");
            link.Rows.Add("صنف تجريبي", "500", "mg");
            mappings.DataSource = link;
            medicine.Items.Clear();
            medicine.Items.Add("صنف تجريبي");
            medicine.SelectedIndex = 0;
            SetActionsEnabled(false);
            status.Text = Present("معاينة تخطيطية فقط؛ لا اتصال بقاعدة البيانات ولا حفظ.");
            ApplyPresentation(leftToRight);
        }

        /// <summary>
        /// Binds the ingredient list and renames the known columns by property name. SetHeader
        /// skips any name that did not become a column.
        /// </summary>
        private void LoadIngredients()
        {
            ingredients.DataSource = service.GetIngredients();
            SetHeader(ingredients, "ArabicName", "الاسم العربي");
            SetHeader(ingredients, "LatinName", "الاسم اللاتيني");
            SetHeader(ingredients, "StatusText", "الحالة");
            SetHeader(ingredients, "LinkedMedicineCount", "الأصناف المرتبطة");
            SetHeader(ingredients, "ActiveEvidenceCount", "المصادر النشطة");
        }

        /// <summary>
        /// Rebinding the combo box replaces its items, so medicine.Items.Count reflects the list
        /// returned by the service.
        /// </summary>
        private void LoadMedicines() => medicine.DataSource = service.GetMedicineNames();

        /// <summary>
        /// Ignores events during preview and during ReloadData. When data is stale it only keeps
        /// actions disabled. A failed detail load marks the data unavailable, like a failed full
        /// load.
        /// </summary>
        private void IngredientSelectionChanged()
        {
            if (previewMode || loadingData) { return; }
            if (dataRequiresReload)
            {
                SetActionsEnabled(false);
                return;
            }
            try
            {
                ReloadSelectedIngredient();
                UpdateIngredientActions();
            }
            catch (Exception exception)
            {
                MarkDataUnavailable();
                UiTheme.ShowOperationFailure(this, Present("تحميل تفاصيل المادة"), exception, false);
            }
        }

        /// <summary>
        /// With no selected ingredient both detail grids are bound to empty arrays and their
        /// headers are left as they are; otherwise both are loaded for the selected id.
        /// </summary>
        private void ReloadSelectedIngredient()
        {
            if (!TrySelectedIngredientId(out var ingredientId))
            {
                evidence.DataSource = Array.Empty<ActiveIngredientEvidenceRecord>();
                mappings.DataSource = Array.Empty<ActiveIngredientMappingRecord>();
                return;
            }
            evidence.DataSource = service.GetEvidence(ingredientId);
            mappings.DataSource = service.GetMappings(ingredientId);
            SetEvidenceHeaders();
            SetMappingHeaders();
        }

        /// <summary>
        /// Deactivation is allowed only for a current source row whose record is active and only
        /// while data is fresh. A blank or preview row is not such a record, so the button stays
        /// disabled.
        /// </summary>
        private void EvidenceSelectionChanged()
        {
            if (previewMode || loadingData) { return; }
            var selected = evidence.CurrentRow?.DataBoundItem as ActiveIngredientEvidenceRecord;
            deactivateEvidence.Enabled = !dataRequiresReload && selected != null && selected.IsActive;
        }

        /// <summary>
        /// Runs a write and then its follow-up, and tells the two failure cases apart. A failure
        /// before the write completes is shown as an ordinary failure that may be retried. A
        /// failure after the write has been saved marks the data unavailable and tells the user not
        /// to repeat the operation, showing the saved result. dataRequiresReload is raised right
        /// after the write, so only a successful reload in the follow-up re-enables editing.
        /// </summary>
        private void RunWriteFollowUp(string operation, Func<string> write, Action followUp, string successMessage = null)
        {
            var persisted = false;
            string persistedResult = null;
            try
            {
                persistedResult = write();
                persisted = true;
                dataRequiresReload = true;
                followUp();
                // The follow-up can end with the form disposed; then the status line is not
                // touched.
                if (IsDisposed || Disposing) { return; }
                // With a null message the status keeps the text set by ReloadData, which is what
                // the toggle action relies on.
                if (successMessage != null) { status.Text = successMessage; }
            }
            catch (Exception exception)
            {
                if (!persisted) { UiTheme.ShowOperationFailure(this, operation, exception, false); }
                else
                {
                    MarkDataUnavailable();
                    UiTheme.ShowCompletedOperationFollowUpFailure(
                        this,
                        operation,
                        persistedResult,
                        exception,
                        "لا تكرر العملية؛ اضغط «تحديث» لمراجعة النتيجة.");
                }
            }
        }

        /// <summary>
        /// Guard order is shared by every write handler: preview, permission, stale data (reload
        /// instead of writing), then input. The source reference is built before the write, so an
        /// unreadable date stops it without calling the service.
        /// </summary>
        private void AddIngredient()
        {
            if (previewMode) { return; }
            if (!PermissionService.EnsureAllowed(AppOperation.ManageActiveIngredients, this)) { return; }
            if (dataRequiresReload) { InitializeData(); return; }
            if (!TryBuildEvidenceForWrite(out var reference, Present("إضافة مادة فعالة"))) { return; }
            // Set inside the write lambda and read by the follow-up, so ReloadData selects the
            // newly created ingredient.
            var created = Guid.Empty;
            RunWriteFollowUp(
                Present("إضافة مادة فعالة"),
                () =>
                {
                    created = service.CreateIngredientWithEvidence(arabicName.Text, latinName.Text, reference, CurrentActor());
                    return created.ToString();
                },
                () =>
                {
                    arabicName.Clear();
                    latinName.Clear();
                    ClearEvidenceEditor();
                    ReloadData(created);
                },
                Present("حُفظت المادة ومصدرها معاً بنجاح."));
        }

        /// <summary>
        /// Adds another source to the selected ingredient; the medicine list is not reloaded
        /// because adding a source does not change it.
        /// </summary>
        private void AddEvidence()
        {
            if (previewMode) { return; }
            if (!PermissionService.EnsureAllowed(AppOperation.ManageActiveIngredients, this)) { return; }
            if (dataRequiresReload) { InitializeData(); return; }
            if (!TrySelectedIngredientId(out var ingredientId)) { return; }
            if (!TryBuildEvidenceForWrite(out var reference, Present("إضافة مصدر للمادة"))) { return; }
            RunWriteFollowUp(
                Present("إضافة مصدر للمادة"),
                () => service.AddEvidence(ingredientId, reference, CurrentActor()).ToString(),
                () => { ClearEvidenceEditor(); ReloadData(ingredientId, reloadMedicines: false); },
                Present("أضيف المصدر وحُفظ أثر المستخدم."));
        }

        /// <summary>
        /// Marks the current source row as deactivated after a Yes/No confirmation. Rows without an
        /// evidence id are ignored, and the record is captured before the dialog so a later
        /// selection change cannot alter which id is sent.
        /// </summary>
        private void DeactivateSelectedEvidence()
        {
            if (previewMode) { return; }
            if (!PermissionService.EnsureAllowed(AppOperation.ManageActiveIngredients, this)) { return; }
            if (dataRequiresReload) { InitializeData(); return; }
            var selected = evidence.CurrentRow?.DataBoundItem as ActiveIngredientEvidenceRecord;
            if (selected == null || selected.EvidenceId == Guid.Empty) { return; }
            if (!TrySelectedIngredientId(out var ingredientId)) { return; }
            if (AppNotifications.Show(
                    Present("سيبقى المصدر محفوظاً للتدقيق، وسيُعلّم كمعطل. هل تريد المتابعة؟"),
                    Text,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning)
                != DialogResult.Yes)
            {
                return;
            }
            RunWriteFollowUp(
                Present("تعطيل مصدر المادة"),
                () => { service.DeactivateEvidence(selected.EvidenceId, CurrentActor()); return selected.EvidenceId.ToString(); },
                () => ReloadData(ingredientId, reloadMedicines: false),
                Present("عُطل المصدر مع الاحتفاظ بالسجل."));
        }

        /// <summary>
        /// Toggles the selected ingredient's state and then reloads with that id kept selected,
        /// including the medicine list. No success message is passed, so the status shows the text
        /// set by ReloadData.
        /// </summary>
        private void ToggleSelectedIngredient()
        {
            if (previewMode) { return; }
            if (!PermissionService.EnsureAllowed(AppOperation.ManageActiveIngredients, this)) { return; }
            if (dataRequiresReload) { InitializeData(); return; }
            if (!TrySelectedIngredientId(out var ingredientId)) { return; }
            RunWriteFollowUp(
                Present("تغيير حالة المادة"),
                () => { service.ToggleIngredient(ingredientId, CurrentActor()); return ingredientId.ToString(); },
                () => ReloadData(ingredientId));
        }

        /// <summary>
        /// Sends the selected medicine as a string, or an empty string when none is selected,
        /// together with the raw strength text, unit and primary flag. After success the strength
        /// fields and checkbox are cleared but the medicine choice is kept.
        /// </summary>
        private void SaveMapping()
        {
            if (previewMode) { return; }
            if (!PermissionService.EnsureAllowed(AppOperation.ManageActiveIngredients, this)) { return; }
            if (dataRequiresReload) { InitializeData(); return; }
            if (!TrySelectedIngredientId(out var ingredientId)) { return; }
            RunWriteFollowUp(
                Present("حفظ ربط المادة الفعالة"),
                () =>
                {
                    service.SaveMapping(ingredientId, medicine.SelectedItem == null ? "" : Convert.ToString(medicine.SelectedItem), strength.Text, strengthUnit.Text, primary.Checked, CurrentActor());
                    return ingredientId.ToString();
                },
                () =>
                {
                    strength.Clear();
                    strengthUnit.Clear();
                    primary.Checked = false;
                    ReloadData(ingredientId, reloadMedicines: false);
                },
                Present("حُفظ ربط المادة بالصنف."));
        }

        /// <summary>
        /// Turns an exception thrown while reading the editor into the standard failure dialog.
        /// Both an exception and a rejected date return false with a null reference.
        /// </summary>
        private bool TryBuildEvidenceForWrite(out ActiveIngredientEvidenceInput reference, string operation)
        {
            try { return TryBuildEvidenceInput(out reference); }
            catch (Exception exception)
            {
                reference = null;
                UiTheme.ShowOperationFailure(this, operation, exception, false);
                return false;
            }
        }

        /// <summary>
        /// Blank date text means no date; non-blank text that AntdDateInput cannot read is reported
        /// on the status line and rejected. Title, publisher and URL are copied as typed, without
        /// checks here.
        /// </summary>
        private bool TryBuildEvidenceInput(out ActiveIngredientEvidenceInput reference)
        {
            reference = null;
            DateTime? retrieved = null;
            if (!string.IsNullOrWhiteSpace(retrievedOn.Text))
            {
                if (!AntdDateInput.TryRead(retrievedOn, out var parsed))
                {
                    UiTheme.SetStatus(status, Present("تاريخ الاطلاع غير صحيح؛ صححه أو امسح الحقل لأنه اختياري."), false);
                    return false;
                }
                retrieved = parsed;
            }
            reference = new ActiveIngredientEvidenceInput
            {
                SourceTitle = sourceTitle.Text,
                Publisher = publisher.Text,
                SourceUrl = sourceUrl.Text,
                RetrievedOn = retrieved
            };
            return true;
        }

        /// <summary>
        /// Clears Value and Text together, the same way the constructor does, so the date returns
        /// to blank rather than to a previous value.
        /// </summary>
        private void ClearEvidenceEditor()
        {
            sourceTitle.Clear();
            publisher.Clear();
            sourceUrl.Clear();
            retrievedOn.Value = null;
            retrievedOn.Text = string.Empty;
        }

        /// <summary>
        /// Stale data overrides the request: SetActionsEnabled(true) with dataRequiresReload set
        /// still disables all five. Refresh and close are never touched, so the user can always
        /// reload or leave.
        /// </summary>
        private void SetActionsEnabled(bool enabled)
        {
            enabled = enabled && !dataRequiresReload;
            if (dataRequiresReload)
            {
                foreach (var action in new[] { addIngredient, toggleActive, addEvidence, deactivateEvidence, saveMapping })
                {
                    action.AccessibleDescription = Present("تعذر تحديث البيانات. اضغط «تحديث» للمراجعة.");
                }
            }
            addIngredient.Enabled = enabled;
            toggleActive.Enabled = enabled;
            addEvidence.Enabled = enabled;
            deactivateEvidence.Enabled = enabled;
            saveMapping.Enabled = enabled;
        }

        /// <summary>
        /// Keeps the Arabic header in Tag for ApplyPresentation and shows the current-language
        /// version. A property that produced no column is skipped.
        /// </summary>
        private void SetHeader(DataGridView grid, string property, string header)
        {
            if (grid.Columns.Contains(property)) { grid.Columns[property].Tag = header; grid.Columns[property].HeaderText = Present(header); }
        }

        /// <summary>
        /// Returns false for no current row, for a row whose record is not an
        /// ActiveIngredientSummary such as the preview rows, and for an empty id.
        /// </summary>
        private bool TrySelectedIngredientId(out Guid ingredientId)
        {
            var selected = ingredients.CurrentRow?.DataBoundItem as ActiveIngredientSummary;
            ingredientId = selected?.ActiveIngredientId ?? Guid.Empty;
            return ingredientId != Guid.Empty;
        }

        private void SetEvidenceHeaders()
        {
            SetHeader(evidence, "SourceTitle", "عنوان المصدر");
            SetHeader(evidence, "Publisher", "الجهة الناشرة");
            SetHeader(evidence, "SourceUrl", "الرابط");
            SetHeader(evidence, "RetrievedOn", "تاريخ الاطلاع");
            SetHeader(evidence, "StatusText", "الحالة");
            SetHeader(evidence, "CreatedBy", "أضيف بواسطة");
            SetHeader(evidence, "CreatedAtUtc", "أضيف في UTC");
            SetHeader(evidence, "DeactivatedBy", "عطل بواسطة");
        }

        private void SetMappingHeaders()
        {
            SetHeader(mappings, "MedicineName", "الصنف");
            SetHeader(mappings, "StrengthValue", "التركيز");
            SetHeader(mappings, "StrengthUnit", "الوحدة");
            SetHeader(mappings, "PrimaryText", "أساسية");
            SetHeader(mappings, "CreatedAtUtc", "تاريخ الربط UTC");
        }

        /// <summary>
        /// Builds a new actor from the session user and role at the moment of each write.
        /// </summary>
        private static OperationActor CurrentActor() => new OperationActor
        {
            UserName = SessionContext.CurrentUser,
            UserRole = SessionContext.CurrentRole
        };
    }
}
