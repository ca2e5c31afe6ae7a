/*
 * Shows accounting periods in a read-only grid, creates open periods from a date range and notes,
 * and closes the selected open period after the user confirms. Reading, creating and closing go
 * through three injected delegates, which default to AccountingPeriodService. After each
 * successful write, the form reloads the grid and reselects a period by id. The shared
 * requiresReload flag marks the grid as stale: while it is set, the action buttons are disabled,
 * and create, close and readiness reload the list instead of acting. Preview mode binds two
 * built-in rows and never calls the delegates. Below 900 pixels the editor uses two columns
 * instead of six, and label and control order is mirrored by direction.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using PharmacyManagement.Domain;
namespace telvitia{internal sealed class AccountingPeriodManagementForm:Form{
/// <summary>
/// Used as the accessible description of the header help label, while the label itself shows a
/// shorter sentence.
/// </summary>
private const string PeriodHelp="أنشئ فترة بلا تداخل. لا تُقفلها قبل نجاح فحوص الجاهزية.\nالإقفال يمنع البيع والمشتريات والسندات والمرتجعات وقرارات الحجر الجديدة.";
/// <summary>
/// previewMode is fixed at construction. leftToRight drives Localize and the column ordering.
/// requiresReload marks the grid as stale. reloadingPeriods stops ReloadPeriodsCore from
/// re-entering. arrangingFooter stops LayoutFooterActions from re-entering through size and font
/// events.
/// </summary>
private readonly AntdUI.Panel notesFrame;private readonly bool previewMode;private bool leftToRight;private bool requiresReload;private bool reloadingPeriods;private bool arrangingFooter;
/// <summary>
/// Injected so the form can run against other data sources. createPeriod returns the new period's
/// id, which is used to reselect its row after reload.
/// </summary>
private readonly Func<DataTable> readPeriods;private readonly Func<DateTime,DateTime,string,Guid> createPeriod;private readonly Action<Guid,string> closePeriodOperation;
/// <summary>
/// The date range defaults to today through 31 December of the current year.
/// </summary>
private readonly DataGridView grid=new DataGridView{Name="accountingPeriodsGrid"};private readonly AntdUI.DatePicker fromDate=DesktopComponents.DatePicker("periodFromDate","تاريخ بداية الفترة",DateTime.Today);private readonly AntdUI.DatePicker toDate=DesktopComponents.DatePicker("periodToDate","تاريخ نهاية الفترة",new DateTime(DateTime.Today.Year,12,31));private readonly TextBox notes=new TextBox{Name="periodNotes",AccessibleName="ملاحظات الفترة",AutoSize=false};
private readonly AntdUI.Button create=DesktopComponents.Action("createAccountingPeriod","إنشاء فترة مفتوحة",AppIcon.Add,false);private readonly AntdUI.Button closePeriod=DesktopComponents.Action("closeAccountingPeriod","إقفال المحددة",AppIcon.Confirm,false);private readonly AntdUI.Button readiness=DesktopComponents.Action("checkPeriodReadiness","فحص الجاهزية",AppIcon.Compliance,false);private readonly AntdUI.Button refresh=DesktopComponents.Action("refreshAccountingPeriods","تحديث",AppIcon.Refresh,false);private readonly AntdUI.Button exit=DesktopComponents.Action("closeAccountingPeriodWindow","إغلاق",AppIcon.Close,false);
/// <summary>
/// actions is a PeriodActionsPanel, which grows the footer's height when its buttons wrap onto more
/// rows.
/// </summary>
private readonly Label status=new Label{Name="accountingPeriodsStatus"};private readonly Panel header=new Panel{Name="accountingPeriodsHeader"};private readonly AntdUI.Panel gridCard=DesktopComponents.Card("accountingPeriodsGridCard");private readonly AntdUI.Panel editorCard=DesktopComponents.Card("accountingPeriodsEditor");private readonly TableLayoutPanel editorFields=new TableLayoutPanel{Name="accountingPeriodsFields"};private readonly FlowLayoutPanel actions=new PeriodActionsPanel{Name="accountingPeriodsActions"};private readonly Panel footer=new Panel{Name="accountingPeriodsFooter"};
internal bool PresentationLeftToRight{get{return leftToRight;}}
internal AccountingPeriodManagementForm():this(false){}
/// <summary>
/// Without explicit delegates, the form uses AccountingPeriodService for reading, creating and
/// closing.
/// </summary>
internal AccountingPeriodManagementForm(bool previewMode):this(previewMode,AccountingPeriodService.GetPeriods,AccountingPeriodService.CreateOpen,AccountingPeriodService.Close){}
internal AccountingPeriodManagementForm(bool previewMode,Func<DataTable> readPeriods,Func<DateTime,DateTime,string,Guid> createPeriod,Action<Guid,string> closePeriodOperation){
// A null delegate throws ArgumentNullException immediately, so later calls never need null checks.
this.readPeriods=readPeriods ?? throw new ArgumentNullException("readPeriods");this.createPeriod=createPeriod ?? throw new ArgumentNullException("createPeriod");this.closePeriodOperation=closePeriodOperation ?? throw new ArgumentNullException("closePeriodOperation");
this.previewMode=previewMode;
// Mirrors every status message into AccessibleName so assistive tools read the current message.
status.TextChanged+=delegate{status.AccessibleName=status.Text;};
leftToRight=UiDirection.IsLeftToRight;
// The notes content direction is recomputed on every text change, using the current leftToRight
// setting.
notesFrame=DesktopComponents.NativeTextFrame(notes,"periodNotesFrame",false);notes.TextChanged+=delegate{UiDirection.ApplyContentDirection(notes,leftToRight);};
Text=Localize("إدارة الفترات المحاسبية");StartPosition=FormStartPosition.CenterParent;MinimumSize=new Size(760,640);Size=new Size(1020,650);FormBorderStyle=FormBorderStyle.Sizable;MaximizeBox=true;MinimizeBox=true;RightToLeft=RightToLeft.Yes;RightToLeftLayout=true;
// In preview mode the control named __UiStatusStrip is removed and disposed if present. Resizing
// reruns the responsive editor layout.
BuildLayout();UiTheme.Apply(this);header.Resize+=delegate{LayoutHeader();};if(previewMode){Control strip=Controls["__UiStatusStrip"];if(strip!=null){Controls.Remove(strip);strip.Dispose();}}UiDirection.Apply(this,leftToRight);ApplyVisualTheme();Resize+=delegate{UpdateResponsiveLayout();};
// Real data loads on the Load event, not in the constructor. Preview binds the built-in table and
// hides its id column at once.
if(!previewMode)Load+=delegate{LoadPeriods();};else{grid.DataSource=CreatePreviewPeriods();grid.Columns["معرف الفترة"].Visible=false;}
ApplyPresentation(leftToRight);
actions.SizeChanged+=delegate{LayoutFooterActions();};
// Any font change on a footer button re-measures all the buttons. F5 with no modifier refreshes,
// and the key is marked handled and suppressed.
foreach(AntdUI.Button button in new AntdUI.Button[]{create,closePeriod,readiness,refresh,exit})button.FontChanged+=delegate{LayoutFooterActions();};KeyDown+=delegate(object sender,KeyEventArgs args){if(args.KeyCode!=Keys.F5||args.Modifiers!=0)return;args.Handled=args.SuppressKeyPress=true;RefreshPeriods();};
}
/// <summary>
/// Arabic strings are the source text; they are translated through UiLanguageCatalog only in
/// left-to-right mode.
/// </summary>
private string Localize(string arabic){return leftToRight ? UiLanguageCatalog.Translate(arabic) : arabic;}
/// <summary>
/// Can be called again after construction to switch direction. It rewrites every visible and
/// accessible text, then reruns layout, theme and grid header setup in that order.
/// </summary>
internal void ApplyPresentation(bool useLeftToRight){leftToRight=useLeftToRight;grid.Tag=UiTheme.PreserveLocalizedCustomGridColumns;Text=Localize("إدارة الفترات المحاسبية");
header.Controls["accountingPeriodsTitle"].Text=Text;header.Controls["accountingPeriodsHelp"].Text=Localize("الإقفال يمنع العمليات الجديدة.");header.Controls["accountingPeriodsHelp"].AccessibleDescription=Localize(PeriodHelp);
create.Text=Localize("إنشاء فترة مفتوحة");closePeriod.Text=Localize("إقفال المحددة");readiness.Text=Localize("فحص الجاهزية");refresh.Text=Localize("تحديث");exit.Text=Localize("إغلاق");
create.AccessibleName=Localize("إنشاء فترة محاسبية مفتوحة");closePeriod.AccessibleName=Localize("إقفال الفترة المحاسبية المحددة");readiness.AccessibleName=Localize("فحص جاهزية إقفال الفترة");exit.AccessibleName=Localize("إغلاق نافذة الفترات المحاسبية");
refresh.AccessibleName=Localize("تحديث قائمة الفترات المحاسبية");refresh.AccessibleDescription=Localize("يعيد تحميل الفترات دون حفظ أو تغيير التواريخ والملاحظات.");fromDate.AccessibleName=Localize("تاريخ بداية الفترة");toDate.AccessibleName=Localize("تاريخ نهاية الفترة");notes.AccessibleName=Localize("ملاحظات الفترة");header.AccessibleName=Text;gridCard.AccessibleName=grid.AccessibleName=Localize("قائمة الفترات المحاسبية");editorCard.AccessibleName=editorFields.AccessibleName=Localize("بيانات الفترة المحاسبية");notesFrame.AccessibleName=notes.AccessibleName;footer.AccessibleName=actions.AccessibleName=Localize("إجراءات الفترات المحاسبية");UiDirection.Apply(this,leftToRight);UpdateResponsiveLayout();ApplyVisualTheme();ApplyGridPresentation();if(previewMode)status.Text=Localize("معاينة واجهة الفترات؛ لم تُقرأ قاعدة البيانات ولم تُحفظ أي فترة.");}
/// <summary>
/// Column names stay the Arabic source strings, and only HeaderText is localized. The three date
/// columns use invariant yyyy/MM/dd, with a minimum width of a measured sample date plus 22 pixels.
/// Header selection colors are set equal to the normal colors so headers never look highlighted.
/// </summary>
private void ApplyGridPresentation(){UiDirection.Apply(grid,leftToRight);foreach(DataGridViewColumn column in grid.Columns){column.HeaderText=Localize(column.Name);if(column.Name=="من" || column.Name=="إلى" || column.Name=="وقت الإقفال"){column.DefaultCellStyle.Format="yyyy/MM/dd";column.DefaultCellStyle.FormatProvider=System.Globalization.CultureInfo.InvariantCulture;column.MinimumWidth=TextRenderer.MeasureText("2026/09/30",grid.Font).Width+22;}if(column.Name=="ملاحظات"){column.MinimumWidth=200;column.FillWeight=140F;}}grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing;grid.ColumnHeadersHeight=60;grid.ColumnHeadersDefaultCellStyle.SelectionBackColor=grid.ColumnHeadersDefaultCellStyle.BackColor;grid.ColumnHeadersDefaultCellStyle.SelectionForeColor=grid.ColumnHeadersDefaultCellStyle.ForeColor;}
/// <summary>
/// Builds the same columns the rest of the form looks up by name. It has one open current-year row
/// with Guid.Empty as its id and one closed previous-year row.
/// </summary>
private static DataTable CreatePreviewPeriods(){int year=DateTime.Today.Year;DataTable table=new DataTable();table.Columns.Add("معرف الفترة",typeof(Guid));table.Columns.Add("من",typeof(DateTime));table.Columns.Add("إلى",typeof(DateTime));table.Columns.Add("الحالة",typeof(string));table.Columns.Add("وقت الإقفال",typeof(DateTime));table.Columns.Add("أقفلها",typeof(string));table.Columns.Add("ملاحظات",typeof(string));table.Rows.Add(Guid.Empty,new DateTime(year,1,1),new DateTime(year,12,31),"مفتوحة",DBNull.Value,"","السنة الحالية");table.Rows.Add(Guid.NewGuid(),new DateTime(year-1,1,1),new DateTime(year-1,12,31),"مقفلة",new DateTime(year,1,5),"مدير","سنة سابقة");return table;}
private void BuildLayout(){
// The help label is added before the title. Docking lays out the last-added control first, so the
// title takes the top 34 pixels and the help label fills the rest.
header.Dock=DockStyle.Top;header.Height=104;header.Padding=new Padding(20,14,20,14);Label titleLabel=new Label{Name="accountingPeriodsTitle",Dock=DockStyle.Top,Height=34,Text=Localize("إدارة الفترات المحاسبية"),TextAlign=ContentAlignment.MiddleRight,Font=AppFonts.Create(15F,FontStyle.Bold)};
Label helpLabel=new Label{Name="accountingPeriodsHelp",Dock=DockStyle.Fill,Text="الإقفال يمنع العمليات الجديدة.",TextAlign=ContentAlignment.MiddleRight,AutoEllipsis=false};header.Controls.Add(helpLabel);header.Controls.Add(titleLabel);
// CellFormatting translates only the two status values, and only for display in left-to-right
// mode. The underlying cell value stays Arabic, so the ordinal status comparisons in UpdateActions
// and CloseSelected still match.
gridCard.Dock=DockStyle.Fill;gridCard.Padding=new Padding(12);gridCard.Controls.Add(grid);grid.Dock=DockStyle.Fill;grid.ReadOnly=true;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.MultiSelect=false;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.RowHeadersVisible=false;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;grid.SelectionChanged+=delegate{UpdateActions();};grid.CellFormatting+=delegate(object sender,DataGridViewCellFormattingEventArgs args){if(!leftToRight||args.RowIndex<0||args.ColumnIndex<0||grid.Columns[args.ColumnIndex].Name!="الحالة")return;string status=Convert.ToString(args.Value);if(status=="مفتوحة" || status=="مقفلة"){args.Value=Localize(status);args.FormattingApplied=true;}};
// These heights are initial values only; UpdateResponsiveLayout overwrites both. Notes are capped
// at 500 characters.
editorCard.Dock=DockStyle.Bottom;editorCard.Height=108;editorCard.Padding=new Padding(16,12,16,12);editorCard.Controls.Add(editorFields);editorFields.Dock=DockStyle.Top;editorFields.Height=68;editorFields.Padding=new Padding(0,0,0,4);notes.MaxLength=500;
footer.Dock=DockStyle.Bottom;footer.Height=64;footer.Controls.Add(actions);actions.Dock=DockStyle.Fill;actions.FlowDirection=FlowDirection.RightToLeft;actions.WrapContents=true;actions.AutoScroll=false;actions.Padding=new Padding(16,10,16,0);
// When data is stale, the readiness button reloads instead of opening the check. Otherwise it
// opens PeriodCloseReadinessForm modally with the same preview flag and direction, and the using
// block disposes it afterwards.
create.AccessibleName="إنشاء فترة محاسبية مفتوحة";closePeriod.AccessibleName="إقفال الفترة المحاسبية المحددة";readiness.AccessibleName="فحص جاهزية إقفال الفترة";exit.AccessibleName="إغلاق نافذة الفترات المحاسبية";create.Text=Localize("إنشاء فترة مفتوحة");create.Click+=delegate{CreatePeriod();};actions.Controls.Add(create);closePeriod.Text=Localize("إقفال المحددة");closePeriod.Click+=delegate{CloseSelected();};actions.Controls.Add(closePeriod);readiness.Text=Localize("فحص الجاهزية");readiness.Click+=delegate{if(requiresReload){LoadPeriods();return;}using(PeriodCloseReadinessForm form=new PeriodCloseReadinessForm(previewMode)){form.ApplyPresentation(leftToRight);form.ShowDialog(this);}};actions.Controls.Add(readiness);create.TabIndex=0;
closePeriod.TabIndex=1;readiness.TabIndex=2;refresh.TabIndex=3;exit.TabIndex=4;refresh.Click+=delegate{RefreshPeriods();};actions.Controls.Add(refresh);exit.Text=Localize("إغلاق");exit.Click+=delegate{Close();};actions.Controls.Add(exit);
status.Dock=DockStyle.Bottom;status.Height=36;status.Padding=new Padding(20,0,20,0);status.TextAlign=ContentAlignment.MiddleRight;status.AutoEllipsis=true;
// Reverse docking order places the header at the top, the footer at the very bottom, the status
// label above the footer and the editor card above the status label. The grid card then fills the
// remaining space.
Controls.Add(gridCard);Controls.Add(editorCard);Controls.Add(status);Controls.Add(footer);Controls.Add(header);UpdateResponsiveLayout();
}
/// <summary>
/// Rebuilds the editor grid on every call. All children are removed, but only labels are disposed;
/// the date pickers and notes frame are reused. Native RightToLeft is turned off so column order is
/// controlled explicitly. The available width never drops below 320.
/// </summary>
private void UpdateResponsiveLayout(){bool compact=ClientSize.Width<900;editorCard.Height=compact?174:92;editorFields.SuspendLayout();editorFields.RightToLeft=RightToLeft.No;while(editorFields.Controls.Count>0){Control child=editorFields.Controls[0];editorFields.Controls.RemoveAt(0);if(child is Label)child.Dispose();}editorFields.ColumnStyles.Clear();editorFields.RowStyles.Clear();int available=Math.Max(320,editorFields.ClientSize.Width-editorFields.Padding.Horizontal);if(compact){editorFields.ColumnCount=2;editorFields.RowCount=3;int controlWidth=Math.Max(220,available-88);
// In compact mode, labels get a fixed 88-pixel column. For example, available 600 gives a control
// column of 512, and available 300 is raised to 320, which gives 232.
if(leftToRight){editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,88F));editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,controlWidth));}else{editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,controlWidth));editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,88F));}for(int row=0;row<3;row++)editorFields.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
// In wide mode, fieldTotal subtracts the fixed 48+48+68=164 pixels of label columns. The
// labelWidth columns actually hold the two date pickers, and controlWidth holds notes. For
// example, available 1000 gives fieldTotal 836, labelWidth floor(200.64)=200 and controlWidth 436.
AddField(Localize("من"),fromDate,0);AddField(Localize("إلى"),toDate,1);AddField(Localize("ملاحظات"),notesFrame,2);editorFields.Height=148;}else{editorFields.ColumnCount=6;editorFields.RowCount=1;int fieldTotal=Math.Max(360,available-164);int labelWidth=Math.Max(120,(int)Math.Floor(fieldTotal*.24));int controlWidth=Math.Max(180,fieldTotal-labelWidth*2);
// The right-to-left branch lists the same six widths in reverse, so each label sits to the right
// of its control.
if(leftToRight){editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,48F));editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,labelWidth));editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,48F));editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,labelWidth));editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,68F));editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,controlWidth));}else{editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,controlWidth));editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,68F));editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,labelWidth));editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,48F));editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,labelWidth));editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,48F));}
editorFields.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
if(leftToRight){
// Column indices mirror the branch above: in left-to-right order, start date comes first at
// columns 0 and 1; in right-to-left order, notes occupy columns 1 and 0.
AddInlineField(Localize("من"),fromDate,0,1);AddInlineField(Localize("إلى"),toDate,2,3);AddInlineField(Localize("ملاحظات"),notesFrame,4,5);}else{AddInlineField(Localize("ملاحظات"),notesFrame,1,0);AddInlineField(Localize("إلى"),toDate,3,2);AddInlineField(Localize("من"),fromDate,5,4);}
// Footer buttons and header are re-laid out afterwards, because a width change can alter button
// wrapping and header text fit.
editorFields.Height=68;}editorFields.ResumeLayout(true);LayoutFooterActions();LayoutHeader();}
/// <summary>
/// Each button is as wide as the larger of a preset width and its measured text plus icon plus 32.
/// For example, text 100 with a 16-pixel icon gives 100+28+32=160, which beats the 136 preset.
/// Height is at least 44.
/// </summary>
private void LayoutFooterActions(){if(arrangingFooter||actions.Controls.Count==0)return;arrangingFooter=true;try{foreach(AntdUI.Button button in new AntdUI.Button[]{create,closePeriod,readiness,refresh,exit}){int textWidth=TextRenderer.MeasureText(button.Text,button.Font,Size.Empty,TextFormatFlags.SingleLine|TextFormatFlags.NoPadding).Width;int iconWidth=string.IsNullOrWhiteSpace(button.IconSvg)?0:button.IconSize.Width+12;int preferredWidth=button==exit?96:button==refresh?112:button==create?152:136;button.Size=new Size(Math.Max(preferredWidth,textWidth+iconWidth+32),Math.Max(44,button.Font.Height+20));}StyleFooterActions();}finally{arrangingFooter=false;}}
/// <summary>
/// Places a label and control in one row of the compact layout; the label goes in column 0 for
/// left-to-right and column 1 otherwise.
/// </summary>
private void AddField(string labelText,Control control,int row){int labelColumn=leftToRight?0:1;int controlColumn=leftToRight?1:0;editorFields.Controls.Add(CreateFieldLabel(labelText),labelColumn,row);PrepareEditorField(control);editorFields.Controls.Add(control,controlColumn,row);}
private void AddInlineField(string labelText,Control control,int labelColumn,int controlColumn){editorFields.Controls.Add(CreateFieldLabel(labelText),labelColumn,0);PrepareEditorField(control);editorFields.Controls.Add(control,controlColumn,0);}
/// <summary>
/// Undocked and anchored left and right, so each control stretches across its cell at a fixed
/// 44-pixel height, vertically centered.
/// </summary>
private static void PrepareEditorField(Control control){control.Dock=DockStyle.None;control.Anchor=AnchorStyles.Left|AnchorStyles.Right;control.Height=44;control.MinimumSize=new Size(0,44);control.Margin=new Padding(4,0,4,0);}
private void LayoutHeader(){ScreenChrome.Relayout(header);}
private Label CreateFieldLabel(string text){return new Label{Text=text,Dock=DockStyle.Fill,TextAlign=leftToRight?ContentAlignment.MiddleLeft:ContentAlignment.MiddleRight,ForeColor=UiTheme.Text,BackColor=UiTheme.Surface,Font=AppFonts.Create(9.5F,FontStyle.Bold)};}
/// <summary>
/// Moves the status strip, if present, to the last child index so docking lays it out before the
/// other docked controls. It then recolors the header, cards and any current field labels.
/// </summary>
private void ApplyVisualTheme(){Control statusStrip=Controls["__UiStatusStrip"];if(statusStrip!=null)Controls.SetChildIndex(statusStrip,Controls.Count-1);header.BackColor=UiTheme.Background;Label title=(Label)header.Controls["accountingPeriodsTitle"];Label help=(Label)header.Controls["accountingPeriodsHelp"];title.BackColor=UiTheme.Background;title.ForeColor=UiTheme.Text;help.BackColor=UiTheme.Background;help.ForeColor=UiTheme.MutedText;gridCard.BackColor=UiTheme.Surface;editorCard.BackColor=UiTheme.Surface;footer.BackColor=UiTheme.Background;editorFields.BackColor=UiTheme.Surface;actions.BackColor=UiTheme.Background;foreach(Control child in editorFields.Controls){if(child is Label){child.BackColor=UiTheme.Surface;child.ForeColor=UiTheme.Text;}}
// The default hint is shown only outside preview; in preview, ApplyPresentation writes the preview
// message after this runs.
AntdThemeAdapter.Apply(gridCard);AntdThemeAdapter.Apply(editorCard);UiTheme.ApplyDataGridQuality(grid,Localize("لا توجد فترات محاسبية معرفة بعد"));foreach(Control input in new Control[]{fromDate,toDate})UiTheme.ApplyTo(input);DesktopComponents.StyleNativeTextFrame(notesFrame,notes);UiDirection.ApplyContentDirection(notes,leftToRight);UiDirection.Apply(actions,leftToRight);actions.RightToLeft=RightToLeft.No;actions.FlowDirection=leftToRight?FlowDirection.LeftToRight:FlowDirection.RightToLeft;StyleFooterActions();status.BackColor=UiTheme.Background;status.ForeColor=UiTheme.MutedText;if(!previewMode)UiTheme.SetStatus(status,Localize("حدّد فترة أو أنشئ فترة جديدة قبل الاعتماد."));}
private void StyleFooterActions(){foreach(AntdUI.Button button in new AntdUI.Button[]{create,closePeriod,readiness,refresh,exit})DesktopComponents.StyleOutlinedFooterAction(button,button==closePeriod);}
/// <summary>
/// A load failure is reported and the grid is marked stale, rather than letting the exception
/// escape the Load or click handler.
/// </summary>
private void LoadPeriods(){if(previewMode){status.Text=Localize("المعاينة للعرض فقط؛ لم تُقرأ قاعدة البيانات.");return;}try{ReloadPeriods();}catch(Exception caught){MarkPeriodsUnavailable();UiTheme.ShowOperationFailure(this,Localize("تحميل الفترات المحاسبية"),caught);}}
/// <summary>
/// Ignored while a reload is running. If the session is no longer authenticated, the form closes
/// instead of reading. The success text is shown only if the reload cleared the stale flag and the
/// form still exists.
/// </summary>
private void RefreshPeriods(){if(reloadingPeriods)return;if(!previewMode && !SessionContext.IsAuthenticated){Close();return;}LoadPeriods();if(!previewMode && !requiresReload && !IsDisposed && !Disposing)status.Text=Localize("حُدّثت قائمة الفترات المحاسبية.");}
private void ReloadPeriods(){ReloadPeriodsCore(null);}
/// <summary>
/// Keeps the current row's id when no id is given. requiresReload is set before reading, so if
/// readPeriods throws, the flag stays set and UpdateActions has already disabled the actions. It is
/// cleared only after binding and reselection succeed. Refresh is re-enabled in finally only for
/// preview or an authenticated session.
/// </summary>
private void ReloadPeriodsCore(Guid? preferredId){if(reloadingPeriods)return;reloadingPeriods=true;refresh.Enabled=false;try{Guid id;if(preferredId==null && grid.CurrentRow!=null && Guid.TryParse(Convert.ToString(grid.CurrentRow.Cells["معرف الفترة"].Value),out id))preferredId=id;requiresReload=true;UpdateActions();grid.DataSource=readPeriods();if(grid.Columns.Contains("معرف الفترة"))grid.Columns["معرف الفترة"].Visible=false;ApplyGridPresentation();if(preferredId!=null)foreach(DataGridViewRow row in grid.Rows){if(Guid.TryParse(Convert.ToString(row.Cells["معرف الفترة"].Value),out id) && id==preferredId.Value){grid.CurrentCell=row.Cells["من"];row.Selected=true;break;}}requiresReload=false;UpdateActions();status.Text=grid.Rows.Count==0?Localize("لا توجد فترات معرفة بعد."):Localize("راجع الحالة والتواريخ قبل الإقفال.");}finally{reloadingPeriods=false;if(!IsDisposed && !Disposing)refresh.Enabled=previewMode || SessionContext.IsAuthenticated;}}
/// <summary>
/// The flag is set even on a disposed form; only the UI updates are skipped.
/// </summary>
private void MarkPeriodsUnavailable(){requiresReload=true;if(IsDisposed || Disposing)return;UpdateActions();UiTheme.SetStatus(status,Localize("تعذر تحديث البيانات. اضغط «تحديث» للمراجعة."),false);}
/// <summary>
/// Refresh stays off during a reload and without a session. Preview leaves create enabled only to
/// show its preview message, and readiness is left as it was.
/// </summary>
private void UpdateActions(){refresh.Enabled=!reloadingPeriods && (previewMode || SessionContext.IsAuthenticated);if(previewMode){create.Enabled=true;closePeriod.Enabled=false;return;}
// Closing needs permission, fresh data and a current row whose status ordinally equals the open
// value.
bool authorized=!requiresReload && PermissionService.CanExecute(AppOperation.ManageAccountingPeriods);create.Enabled=authorized;readiness.Enabled=!requiresReload;closePeriod.Enabled=authorized && grid.CurrentRow!=null && string.Equals(Convert.ToString(grid.CurrentRow.Cells["الحالة"].Value),"مفتوحة",StringComparison.Ordinal);
// While data is stale, each disabled action describes why it is unavailable instead of repeating
// its name.
foreach(AntdUI.Button button in new AntdUI.Button[]{create,closePeriod,readiness})button.AccessibleDescription=requiresReload?Localize("تعذر تحديث البيانات. اضغط «تحديث» للمراجعة."):button.AccessibleName;}
/// <summary>
/// The checks run in a fixed order: preview, then permission, then staleness. Stale data triggers a
/// reload instead of a create.
/// </summary>
private void CreatePeriod(){if(previewMode){status.Text=Localize("المعاينة للعرض فقط؛ لم تُنشأ فترة محاسبية.");return;}if(!PermissionService.EnsureAllowed(AppOperation.ManageAccountingPeriods,this))return;if(requiresReload){LoadPeriods();return;}
// A range whose start equals its end is accepted; only a start after the end, or an unreadable
// date, is rejected.
DateTime from,to;if(!AntdDateInput.TryRead(fromDate,out from) || !AntdDateInput.TryRead(toDate,out to) || from>to){UiTheme.SetStatus(status,Localize("اختر تاريخ بداية ونهاية صحيحين للفترة."),false);return;}
// committed separates two failures. If createPeriod itself fails, nothing was saved and a plain
// error is shown. If the refresh after it fails, the period exists: the grid is marked stale and
// the user gets the new id and a warning not to repeat the operation.
bool committed=false;Guid candidateId=Guid.Empty;try{candidateId=createPeriod(from,to,notes.Text);committed=true;requiresReload=true;notes.Clear();ReloadPeriodsCore(candidateId);status.Text=Localize("تم إنشاء الفترة المفتوحة.");}catch(Exception caught){if(!committed){UiTheme.ShowOperationFailure(this,Localize("إنشاء فترة محاسبية"),caught);}else{MarkPeriodsUnavailable();UiTheme.ShowCompletedOperationFollowUpFailure(this,Localize("إنشاء فترة محاسبية"),candidateId.ToString(),caught,"لا تكرر العملية؛ اضغط «تحديث» لمراجعة النتيجة.");}}
}
/// <summary>
/// With no selected open row, the method returns silently; the close button is normally disabled in
/// that case.
/// </summary>
private void CloseSelected(){if(previewMode){status.Text=Localize("المعاينة للعرض فقط؛ لم تُقفل فترة محاسبية.");return;}if(!PermissionService.EnsureAllowed(AppOperation.ManageAccountingPeriods,this))return;if(requiresReload){LoadPeriods();return;}if(grid.CurrentRow==null || !string.Equals(Convert.ToString(grid.CurrentRow.Cells["الحالة"].Value),"مفتوحة",StringComparison.Ordinal))return;
// The range shown in the confirmation uses invariant yyyy/MM/dd whatever the current culture.
Guid id;if(!Guid.TryParse(Convert.ToString(grid.CurrentRow.Cells["معرف الفترة"].Value),out id))return;string range=Convert.ToDateTime(grid.CurrentRow.Cells["من"].Value).ToString("yyyy/MM/dd",CultureInfo.InvariantCulture)+" — "+Convert.ToDateTime(grid.CurrentRow.Cells["إلى"].Value).ToString("yyyy/MM/dd",CultureInfo.InvariantCulture);
// The default button is the second one, No, and any answer other than Yes cancels the close.
if(AppNotifications.Show(string.Format(Localize("سيمنع الإقفال البيع والمشتريات والسندات والمرتجعات وقرارات الحجر الجديدة ضمن {0}، ولا توجد إعادة فتح تلقائية. هل تعتمد الإقفال؟"),range),Text,MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
// Mirrors the create pattern: the notes text goes to the close operation, and a failed reload
// after a successful close shows the period id with the do-not-repeat warning.
bool committed=false;try{closePeriodOperation(id,notes.Text);committed=true;requiresReload=true;notes.Clear();ReloadPeriods();status.Text=Localize("تم إقفال الفترة بعد نجاح فحوص الجاهزية.");}catch(Exception caught){if(!committed){UiTheme.ShowOperationFailure(this,Localize("إقفال الفترة المحاسبية"),caught);}else{MarkPeriodsUnavailable();UiTheme.ShowCompletedOperationFollowUpFailure(this,Localize("إقفال الفترة المحاسبية"),id.ToString(),caught,"لا تكرر العملية؛ اضغط «تحديث» لمراجعة النتيجة.");}}
}
/// <summary>
/// After each layout, the panel computes the lowest button bottom plus margin, bottom padding and
/// 4, with a floor of 64. It sets both the footer and itself to that height so wrapped rows stay
/// visible. For example, a button bottom of 104 with margin 3 and padding 0 gives 111.
/// fittingHeight stops Parent.PerformLayout from re-entering.
/// </summary>
private sealed class PeriodActionsPanel : FlowLayoutPanel{private bool fittingHeight;protected override void OnLayout(LayoutEventArgs args){base.OnLayout(args);if(fittingHeight || Parent == null || Controls.Count == 0)return;int requiredActionHeight=64;foreach(Control button in Controls)requiredActionHeight=Math.Max(requiredActionHeight,button.Bottom+button.Margin.Bottom+Padding.Bottom+4);if(Parent.Height == requiredActionHeight && Height == requiredActionHeight)return;fittingHeight=true;try{Parent.Height=requiredActionHeight;if(Height != requiredActionHeight)Height=requiredActionHeight;Parent.PerformLayout();}finally{fittingHeight=false;}}}
}}
