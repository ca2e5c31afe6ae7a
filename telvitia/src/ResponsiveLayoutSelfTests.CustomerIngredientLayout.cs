/*
 * Drives two real forms through several window sizes and both presentation languages, and throws
 * InvalidOperationException on the first layout, direction, text or data-binding mismatch. The
 * customer check builds the form twice: once as the POS selector and once as the full manager. It
 * reads controls by name and seeds the private customer list through reflection, so search and
 * selection run without touching the database. The ingredient check shows its form off-screen,
 * checks its stacked sections and buttons, then calls the private evidence builder and add method
 * by reflection. Each English pass is followed by an Arabic pass that must restore right-to-left
 * state, and the public entry prints a pass line only when nothing threw.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Data;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Data.SqlClient;
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;
namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Checks the customer form in two configurations, each inside its own using block so the
        /// form is disposed even when a check throws.
        /// </summary>
        private static void VerifyCustomerSupplierManagementLayout()
        {
            // Private instance members are reached through reflection, so this flag set is reused
            // for every GetField and GetProperty lookup below.
            BindingFlags allFields = BindingFlags.Instance | BindingFlags.NonPublic;
            // With these arguments the form acts as the POS selector. The checks below expect a
            // single-column table and none of the editor fields or management buttons.
            using (var selectionForm = new CustomerSupplierManagementForm(true, true, null, null))
            {
                // The same four sizes run from a small window up to a common laptop resolution.
                // All four must keep the stacked selector layout.
                foreach (Size size in new[]
                {
                    new Size(760, 590), new Size(960, 640), new Size(1120, 760), new Size(1366, 768)
                })
                {
                    // Each size is laid out again before controls are read, so bounds compared
                    // below belong to this size rather than the previous one.
                    Prepare(selectionForm, size);
                    var table = Require<Table>(selectionForm, "customerMasterTable");
                    var search = Require<TextBox>(selectionForm, "customerSearch");
                    var workspace = Require<TableLayoutPanel>(selectionForm, "customerManagementWorkspace");
                    var actions = Require<Control>(selectionForm, "customerEditorSurface");
                    // Find is used instead of Require because these controls must be absent. Any
                    // non-null result means the selector leaks customer details or management
                    // actions.
                    if (table.Columns.Count != 1
                        || Find<TextBox>(selectionForm, "customerName") != null
                        || Find<Input>(selectionForm, "customerPhone") != null
                        || Find<TextBox>(selectionForm, "customerAddress") != null
                        || Find<AntdUI.Button>(selectionForm, "newCustomer") != null
                        || Find<AntdUI.Button>(selectionForm, "saveCustomer") != null
                        || Find<AntdUI.Button>(selectionForm, "openSupplierManagement") != null)
                    {
                        throw new InvalidOperationException("POS customer selector exposes customer details or management actions.");
                    }
                    RequireHorizontallyInside(selectionForm, table, "Customer selection table " + size.ToString());
                    RequireHorizontallyInside(selectionForm, search, "Customer selection search " + size.ToString());
                    // In the selector, the editor surface is only an action strip. It must sit in
                    // a second workspace row below the table at every size, even 1366 wide.
                    if (table.Parent != workspace || actions.Parent != workspace
                        || workspace.RowCount != 2
                        || actions.Top < table.Bottom
                        || search.RightToLeft != RightToLeft.Yes || search.TextAlign != HorizontalAlignment.Left)
                    {
                        throw new InvalidOperationException("Customer-only selection layout failed at " + size + ": "
                            + "tableParent=" + (table.Parent == workspace) + ", actionParent="
                            + (actions.Parent == workspace) + ", rows=" + workspace.RowCount + ", actionTop="
                            + actions.Top + ", tableBottom=" + table.Bottom + ", searchRTL="
                            + search.RightToLeft + ", searchAlign=" + search.TextAlign + ".");
                    }
                }

                ((System.Collections.Generic.List<SalesCustomer>)typeof(CustomerSupplierManagementForm)
                    .GetField("allCustomers", allFields).GetValue(selectionForm)).Add(new SalesCustomer
                    {
                        CustomerId = "selection-test",
                        CustomerName = "عميل محدد",
                        PhoneNumber = "777555111",
                        Address = "عنوان خاص"
                    });
                // Changing the search text is expected to refilter from that list. A phone-number
                // search must narrow the result to exactly this one customer.
                Require<TextBox>(selectionForm, "customerSearch").Text = "777555111";
                var filteredTable = Require<Table>(selectionForm, "customerMasterTable");
                // The bound DataTable is read to count filtered rows, because the visible table
                // must still show only the name column.
                var statistics = filteredTable.DataSource as System.Data.DataTable;
                if (statistics == null || statistics.Rows.Count != 1 || filteredTable.Columns.Count != 1)
                {
                    throw new InvalidOperationException("Customer selector must search by phone while displaying customer name only.");
                }
                // The test treats index 1 as the single filtered row. SelectedCustomer must then
                // return the seeded record, and the choose button must become enabled.
                filteredTable.SelectedIndex = 1;
                var selectedCustomer = (SalesCustomer)typeof(CustomerSupplierManagementForm)
                    .GetProperty("SelectedCustomer", allFields).GetValue(selectionForm);
                if (selectedCustomer == null || selectedCustomer.CustomerId != "selection-test"
                    || !Require<Control>(selectionForm, "chooseCustomer").Enabled)
                {
                    throw new InvalidOperationException("Customer selector must confirm only the explicitly selected master record.");
                }

                // Passing true switches to English. Prepare then re-lays the form at the smallest
                // size before the left-to-right state, form title and button text are compared.
                selectionForm.ApplyPresentation(true);
                Prepare(selectionForm, new Size(760, 590));
                if (selectionForm.RightToLeft != RightToLeft.No || selectionForm.RightToLeftLayout
                    || selectionForm.Text != "Select a customer"
                    || Require<Table>(selectionForm, "customerMasterTable").RightToLeft != RightToLeft.No
                    || Require<AntdUI.Button>(selectionForm, "chooseCustomer").Text != "Select customer")
                {
                    throw new InvalidOperationException("POS customer selector English direction failed.");
                }
                // Switching back to Arabic must restore right-to-left on both the form and the
                // table, so a presentation change that only works one way fails here.
                selectionForm.ApplyPresentation(false);
                if (selectionForm.RightToLeft != RightToLeft.Yes || !selectionForm.RightToLeftLayout
                    || Require<Table>(selectionForm, "customerMasterTable").RightToLeft != RightToLeft.Yes)
                {
                    throw new InvalidOperationException("POS customer selector did not restore Arabic direction.");
                }
            }

            // The customer manager itself must still work without the POS wrapper.
            using (var form = new CustomerSupplierManagementForm(false, true, null, null))
        {
            // The manager variant uses the same sizes as the selector, but its layout changes once
            // the width reaches 1220.
            foreach (Size size in new[]
        {
            new Size(760, 590), new Size(960, 640), new Size(1120, 760), new Size(1366, 768)
        })
        {
                Prepare(form, size);
                Table table = Require<Table>(form, "customerMasterTable");
                TextBox search = Require<TextBox>(form, "customerSearch");
                TextBox name = Require<TextBox>(form, "customerName");
                Input phone = Require<Input>(form, "customerPhone");
                TextBox address = Require<TextBox>(form, "customerAddress");
                AntdUI.Panel nameFrame = Require<AntdUI.Panel>(form, "customerNameFrame");
                AntdUI.Panel addressFrame = Require<AntdUI.Panel>(form, "customerAddressFrame");
                TableLayoutPanel mainWorkspace = Require<TableLayoutPanel>(form, "customerManagementWorkspace");
                TableLayoutPanel fields = Require<TableLayoutPanel>(form, "customerEditorFields");
                System.Windows.Forms.Label status = Require<System.Windows.Forms.Label>(form, "customerManagementStatus");
                FlowLayoutPanel footer = Require<FlowLayoutPanel>(form, "customerEditorActions");
                Control editorSurface = Require<Control>(form, "customerEditorSurface");
                RequireHorizontallyInside(form, table, "Customer management table " + size.ToString());
                RequireHorizontallyInside(form, search, "Customer management search " + size.ToString());
                // The manager table shows four columns, against one in the selector. Edit frames
                // must be at least 44 pixels tall, fields must end above the status label, and the
                // footer must not scroll sideways. The phone input is the only left-to-right
                // field. All text aligns Left, which WinForms mirrors to the leading edge on
                // right-to-left controls.
                if (table.Columns.Count != 4 || table.AccessibleName != "قائمة العملاء"
                    || nameFrame.Height < 44 || phone.Height < 44 || addressFrame.Height < 44
                    || fields.Bottom > status.Top || footer.HorizontalScroll.Visible
                    || search.RightToLeft != RightToLeft.Yes
                    || name.RightToLeft != RightToLeft.Yes || phone.RightToLeft != RightToLeft.No
                    || address.RightToLeft != RightToLeft.Yes || search.TextAlign != HorizontalAlignment.Left
                    || name.TextAlign != HorizontalAlignment.Left
                    || phone.TextAlign != HorizontalAlignment.Left
                    || address.TextAlign != HorizontalAlignment.Left)
                {
                    throw new InvalidOperationException("Customer management direction check failed at "
                        + size + ": columns=" + table.Columns.Count + ", tableName='" + table.AccessibleName
                        + "', search=" + search.RightToLeft + "/" + search.TextAlign + ", name=" + name.RightToLeft + "/"
                        + name.TextAlign + ", phone=" + phone.RightToLeft + "/" + phone.TextAlign + ", address="
                        + address.RightToLeft + "/" + address.TextAlign + ".");
                }
                // Only 1366 meets this threshold. For example, at 1120 the workspace must have two
                // rows with the editor below the table, and at 1366 it must have one row with the
                // two side by side.
                bool wideLayout = size.Width >= 1220;
                // In the wide layout the editor must sit on the leading side without overlap. When
                // the UI is left to right its right edge must not pass the table's left edge;
                // otherwise its left edge must not come before the table's right edge.
                if (table.Parent != mainWorkspace || editorSurface.Parent != mainWorkspace
                    || (wideLayout && (mainWorkspace.RowCount != 1 || editorSurface.Bounds.IntersectsWith(table.Bounds)
                        || (UiDirection.IsLeftToRight ? editorSurface.Right > table.Left : editorSurface.Left < table.Right)))
                    || (!wideLayout && (mainWorkspace.RowCount != 2 || editorSurface.Top < table.Bottom)))
                {
                    throw new InvalidOperationException("Customer management responsive master/detail layout failed at " + size + ".");
                }
                // A zero width or height means layout collapsed the button even though the control
                // exists, so each management action is checked for a real size.
                foreach (string actionName in new[] { "newCustomer", "saveCustomer", "openSupplierManagement" })
                {
                    Control action = Require<Control>(form, actionName);
                    if (action.Width <= 0 || action.Height <= 0)
                    {
                        throw new InvalidOperationException("Customer master action has no layout size: "
                            + actionName + " at " + size + ".");
                    }
                }
            }

            // The customer editor must never fall back to the first customer row. Test both the
            // exact-ID path and transient searches without writing to the configured database.
            ((System.Collections.Generic.List<SalesCustomer>)typeof(CustomerSupplierManagementForm)
                .GetField("allCustomers", allFields).GetValue(form)).Add(new SalesCustomer
                {
                    CustomerId = "layout-test-customer",
                    CustomerName = "عميل اختبار تخطيط",
                    PhoneNumber = "777123456",
                    Address = "عنوان اختبار",
                    TotalSpent = 100m
                });
            // Controls are looked up again after the size loop, because the loop variables are
            // scoped to each iteration.
            TextBox search2 = Require<TextBox>(form, "customerSearch");
            TextBox name2 = Require<TextBox>(form, "customerName");
            Input phone2 = Require<Input>(form, "customerPhone");
            TextBox address2 = Require<TextBox>(form, "customerAddress");
            // A search by name followed by selecting index 1 must copy the seeded record into all
            // three editor fields.
            search2.Text = "عميل اختبار تخطيط";
            Require<Table>(form, "customerMasterTable").SelectedIndex = 1;
            if (name2.Text != "عميل اختبار تخطيط" || phone2.Text != "777123456"
                || address2.Text != "عنوان اختبار")
            {
            throw new InvalidOperationException("Customer editor did not load the selected master record.");
            }
            // The phone search still matches the same customer, yet the editor and the private
            // editing id must both clear. Any change in the result set drops the previous
            // selection rather than carrying it over.
            search2.Text = "777123456";
            if (!string.IsNullOrEmpty(name2.Text) || !string.IsNullOrEmpty((string)typeof(CustomerSupplierManagementForm)
                .GetField("editingCustomerId", allFields).GetValue(form)))
            {
                throw new InvalidOperationException("Customer editor retained a previous record after a nonempty search result change.");
            }
            // A search with no match must leave every personal field and the editing id empty, so
            // no stale customer data stays on screen.
            search2.Text = "لا توجد نتيجة";
            if (!string.IsNullOrEmpty((string)typeof(CustomerSupplierManagementForm)
                .GetField("editingCustomerId", allFields).GetValue(form))
                || !string.IsNullOrEmpty(name2.Text) || !string.IsNullOrEmpty(phone2.Text)
                || !string.IsNullOrEmpty(address2.Text))
            {
                throw new InvalidOperationException("Customer editor retained stale personal data after an empty search.");
            }

            // The manager English pass also checks title alignment, a field label, the table
            // direction, the footer flow direction and the search alignment at the smallest size.
            form.ApplyPresentation(true);
            Prepare(form, new Size(760, 590));
            if (form.RightToLeft != RightToLeft.No || form.RightToLeftLayout
                || form.Text != "Customer management"
                || Require<System.Windows.Forms.Label>(form, "customerManagementTitle").TextAlign != ContentAlignment.MiddleLeft
                || Require<System.Windows.Forms.Label>(form, "customerNameFieldLabel").Text != "Customer name"
                || Require<Table>(form, "customerMasterTable").RightToLeft != RightToLeft.No
                || Require<FlowLayoutPanel>(form, "customerEditorActions").FlowDirection != FlowDirection.LeftToRight
                || Require<TextBox>(form, "customerSearch").TextAlign != HorizontalAlignment.Left)
            {
                throw new InvalidOperationException("Customer management English text or LTR layout failed.");
            }
            // Prepare runs again after returning to Arabic, so the restored label text and table
            // direction are read after a fresh layout.
            form.ApplyPresentation(false);
            Prepare(form, new Size(760, 590));
            if (form.RightToLeft != RightToLeft.Yes || !form.RightToLeftLayout
                || Require<System.Windows.Forms.Label>(form, "customerNameFieldLabel").Text != "اسم العميل"
                || Require<Table>(form, "customerMasterTable").RightToLeft != RightToLeft.Yes)
            {
                throw new InvalidOperationException("Customer management did not restore Arabic RTL layout.");
            }
            }
        }

        /// <summary>
        /// Checks the active ingredient form in preview mode across three sizes and both languages,
        /// then checks its evidence-date validation and that adding stays inert.
        /// </summary>
        private static void VerifyActiveIngredientManagementLayout()
        {
            using (ActiveIngredientManagementForm ingredientForm =
                new ActiveIngredientManagementForm(true))
            {
                // The form is shown far off-screen and kept out of the taskbar. It gets real
                // handles and layout passes without appearing to the user.
                ingredientForm.ShowInTaskbar = false;
                ingredientForm.StartPosition = FormStartPosition.Manual;
                ingredientForm.Location = new Point(-20000, -20000);
                ingredientForm.Show();
                foreach (Size size in new[]
                {
                    new Size(760, 640), new Size(960, 640), new Size(1240, 860)
                })
                {
                    Prepare(ingredientForm, size);
                    System.Windows.Forms.Panel header = Require<System.Windows.Forms.Panel>(ingredientForm, "activeIngredientHeader");
                    FlowLayoutPanel footer = Require<FlowLayoutPanel>(ingredientForm, "activeIngredientFooter");
                    TableLayoutPanel sections = Require<TableLayoutPanel>(ingredientForm, "activeIngredientSections");
                    System.Windows.Forms.Label status = Require<System.Windows.Forms.Label>(ingredientForm, "activeIngredientStatus");
                    // Each of the three cards must have rounded corners of at least 8, a title
                    // parented to the card itself, a readable title height and the theme text
                    // colour.
                    foreach (string cardName in new[]
                    {
                        "ingredientDefinitionGroup", "ingredientEvidenceGroup", "ingredientMappingGroup"
                    })
                    {
                        AntdUI.Panel card = Require<AntdUI.Panel>(ingredientForm, cardName);
                        System.Windows.Forms.Label cardTitle = Require<System.Windows.Forms.Label>(ingredientForm, cardName + "Title");
                        if (card.Radius < 8 || cardTitle.Parent != card || cardTitle.Height < 28
                            || cardTitle.ForeColor != UiTheme.Text)
                        {
                            throw new InvalidOperationException(
                                "Active ingredient AntdUI card title is inconsistent: " + cardName);
                        }
                    }
                    // Header, sections, status and footer must stack edge to edge from the top
                    // with no gaps or overlaps, and the footer must end inside the client area.
                    // The status must carry the preview marker text.
                    if (header.Top != 0 || header.Bottom != sections.Top || sections.Bottom != status.Top
                        || status.Bottom != footer.Top || footer.Bottom > ingredientForm.ClientSize.Height
                        || footer.HorizontalScroll.Visible || sections.HorizontalScroll.Visible
                        || !status.Text.Contains("معاينة"))
                    {
                        throw new InvalidOperationException(
                            "Active ingredient shell clips or reaches data in preview at " + size + ".");
                    }
                    // Every footer button must be at least 44 tall, use the primary border colour
                    // and lie wholly inside the footer's client rectangle. A clipped button shows
                    // up here even when the footer itself fits.
                    foreach (AntdUI.Button action in footer.Controls.OfType<AntdUI.Button>())
                    {
                        if (action.Height < 44 || action.DefaultBorderColor != UiTheme.Primary
                            || action.Left < 0 || action.Right > footer.ClientSize.Width
                            || action.Top < 0 || action.Bottom > footer.ClientSize.Height)
                        {
                            throw new InvalidOperationException(
                                "Active ingredient action is clipped: " + action.Name + " at " + size
                                + ": action=" + action.Bounds + ", footer=" + footer.Bounds + ".");
                        }
                    }
                    // The definition card and the three grids must each stay within the form's
                    // horizontal bounds at this size.
                    RequireHorizontallyInside(ingredientForm, Require<Control>(ingredientForm, "ingredientDefinitionGroup"),
                        "المواد الفعالة/التعريف " + size.ToString());
                    RequireHorizontallyInside(ingredientForm, Require<DataGridView>(ingredientForm,
                        "activeIngredientsGrid"), "المواد الفعالة/الجدول " + size.ToString());
                    RequireHorizontallyInside(ingredientForm, Require<DataGridView>(ingredientForm,
                        "activeIngredientEvidenceGrid"), "المواد الفعالة/المصادر " + size.ToString());
                    RequireHorizontallyInside(ingredientForm, Require<DataGridView>(ingredientForm,
                        "activeIngredientMappingsGrid"), "المواد الفعالة/الربط " + size.ToString());
                }

                ingredientForm.ApplyPresentation(true);
                Prepare(ingredientForm, new Size(760, 640));
                // The English pass checks window text, alignments, several accessible names, the
                // first grid header, the first preview medicine item and the physical
                // left-to-right direction of the Latin name and date controls.
                if (ingredientForm.RightToLeft != RightToLeft.No || ingredientForm.RightToLeftLayout
                    || ingredientForm.Text != "Active ingredients and evidence"
                    || Require<System.Windows.Forms.Label>(ingredientForm, "activeIngredientTitle").TextAlign != ContentAlignment.MiddleLeft
                    || Require<System.Windows.Forms.Label>(ingredientForm, "ingredientDefinitionGroupTitle").Text != "1. Ingredient"
                    || Require<System.Windows.Forms.Label>(ingredientForm, "activeIngredientArabicNameLabel").Text != "Arabic name"
                    || Require<AntdUI.Button>(ingredientForm, "activeIngredientAdd").Text != "Add ingredient"
                    || Require<AntdUI.Button>(ingredientForm, "activeIngredientAdd").AccessibleName
                        != "Add ingredient and source"
                    || Require<TextBox>(ingredientForm, "activeIngredientArabicName").AccessibleName
                        != "Arabic name of active ingredient"
                    || Require<TextBox>(ingredientForm, "activeIngredientLatinName").AccessibleName
                        != "Latin name of active ingredient"
                    || Require<TextBox>(ingredientForm, "activeIngredientSourceTitle").AccessibleName
                        != "Scientific reference title"
                    || Require<TextBox>(ingredientForm, "activeIngredientPublisher").AccessibleName
                        != "Publisher"
                    || Require<DatePicker>(ingredientForm, "activeIngredientRetrievedOn").AccessibleName
                        != "Optional access date"
                    || Require<FlowLayoutPanel>(ingredientForm, "activeIngredientFooter").FlowDirection
                        != FlowDirection.LeftToRight
                    || Require<DataGridView>(ingredientForm, "activeIngredientsGrid").RightToLeft != RightToLeft.No
                    || Require<DataGridView>(ingredientForm, "activeIngredientsGrid").Columns[0].HeaderText
                        != "Arabic name"
                    || Require<ComboBox>(ingredientForm, "activeIngredientMedicine").Items[0].ToString()
                        != "Sample medicine"
                    || Require<TextBox>(ingredientForm, "activeIngredientLatinName").RightToLeft != RightToLeft.No
                    || Require<DatePicker>(ingredientForm, "activeIngredientRetrievedOn").RightToLeft
                        != RightToLeft.No)
                {
                    throw new InvalidOperationException(
                        "Active ingredient English text or physical LTR layout is incomplete.");
                }

                DatePicker retrievedOnPicker = Require<DatePicker>(ingredientForm, "activeIngredientRetrievedOn");
                // The private builder has one out parameter. Reflection writes its value back into
                // the argument array, so a one-element array is passed.
                MethodInfo tryEvidence = typeof(ActiveIngredientManagementForm)
                    .GetMethod("TryBuildEvidenceInput", BindingFlags.Instance | BindingFlags.NonPublic);
                // A day that does not exist in that month must make the builder return false.
                // Because English is active at this point, the status must show the English
                // explanation.
                retrievedOnPicker.Text = "2026/02/30";
                if ((bool)tryEvidence.Invoke(ingredientForm, new object[] { null })
                    || Require<System.Windows.Forms.Label>(ingredientForm, "activeIngredientStatus").Text
                        != "Invalid access date; correct or clear this optional field.")
                {
                    throw new InvalidOperationException(
                        "Active ingredient invalid date was not explained in English.");
                }
                // The date is cleared before switching back, so the Arabic checks and the later
                // empty-date case start from no value.
                retrievedOnPicker.Text = string.Empty;
                ingredientForm.ApplyPresentation(false);
                Prepare(ingredientForm, new Size(760, 640));
                if (ingredientForm.RightToLeft != RightToLeft.Yes || !ingredientForm.RightToLeftLayout
                    || Require<System.Windows.Forms.Label>(ingredientForm, "activeIngredientTitle").TextAlign
                        != ContentAlignment.MiddleRight
                    || Require<System.Windows.Forms.Label>(ingredientForm, "activeIngredientArabicNameLabel").Text != "الاسم العربي"
                    || Require<FlowLayoutPanel>(ingredientForm, "activeIngredientFooter").FlowDirection
                        != FlowDirection.RightToLeft
                    || Require<DataGridView>(ingredientForm, "activeIngredientsGrid").RightToLeft != RightToLeft.Yes
                    || Require<DataGridView>(ingredientForm, "activeIngredientsGrid").Columns[0].HeaderText
                        != "الاسم العربي")
                {
                    throw new InvalidOperationException(
                        "Active ingredient Arabic RTL layout did not restore after LTR simulation.");
                }
                // The ingredient window must stay resizable with both maximize and minimize boxes.
                if (ingredientForm.FormBorderStyle != FormBorderStyle.Sizable
                    || !ingredientForm.MaximizeBox || !ingredientForm.MinimizeBox)
                {
                    throw new InvalidOperationException(
                        "شاشة المواد الفعالة يجب أن تدعم التكبير والتصغير.");
                }
                // These fields are found by their Arabic accessible names, and the null checks
                // treat a missing match as a failure. The cleared date picker must also report no
                // value and allow clearing.
                TextBox ingredientArabicName = FindControlByAccessibleName<TextBox>(
                    ingredientForm, "الاسم العربي للمادة الفعالة");
                TextBox ingredientStrength = FindControlByAccessibleName<TextBox>(
                    ingredientForm, "تركيز المادة الفعالة");
                DatePicker ingredientDate = Require<DatePicker>(
                    ingredientForm, "activeIngredientRetrievedOn");
                if (ingredientArabicName == null || ingredientStrength == null
                    || ingredientDate.Value != null || !ingredientDate.AllowClear)
                {
                    throw new InvalidOperationException(
                        "شاشة المواد الفعالة تفتقد أسماء الوصول للحقول الحرجة.");
                }
                MethodInfo tryEvidenceInput = typeof(ActiveIngredientManagementForm)
                    .GetMethod("TryBuildEvidenceInput", BindingFlags.Instance | BindingFlags.NonPublic);
                // Reusing this array lets the out value be read from element 0 after Invoke. With
                // the date empty, the build must succeed and leave RetrievedOn null.
                object[] evidenceOutput = new object[] { null };
                if (!(bool)tryEvidenceInput.Invoke(ingredientForm, evidenceOutput)
                    || ((ActiveIngredientEvidenceInput)evidenceOutput[0]).RetrievedOn != null)
                {
                    throw new InvalidOperationException(
                        "Optional ingredient evidence date was not left empty.");
                }
                // The same impossible date must also be rejected in Arabic mode, so invalid input
                // never reaches the save service in either language.
                retrievedOnPicker.Text = "2026/02/30";
                if ((bool)tryEvidenceInput.Invoke(ingredientForm, new object[] { null }))
                {
                    throw new InvalidOperationException(
                        "Invalid ingredient evidence date reached the save service.");
                }
                // A valid year/month/day entry must come back as exactly the same DateTime.
                // Element 0 is reset first so an earlier result cannot satisfy the check.
                retrievedOnPicker.Text = "2026/09/23";
                evidenceOutput[0] = null;
                if (!(bool)tryEvidenceInput.Invoke(ingredientForm, evidenceOutput)
                    || ((ActiveIngredientEvidenceInput)evidenceOutput[0]).RetrievedOn
                        != new DateTime(2026, 9, 23))
                {
                    throw new InvalidOperationException(
                        "Visible ingredient evidence date was not preserved.");
                }
                retrievedOnPicker.Text = string.Empty;

                // The status text is captured before the private add method runs. Any change
                // afterwards is treated as the preview form having reached a write path.
                System.Windows.Forms.Label previewStatus = Require<System.Windows.Forms.Label>(ingredientForm, "activeIngredientStatus");
                string beforeInvalidAdd = previewStatus.Text;
                MethodInfo addIngredient = typeof(ActiveIngredientManagementForm)
                    .GetMethod("AddIngredient", BindingFlags.Instance | BindingFlags.NonPublic);
                addIngredient.Invoke(ingredientForm, null);
                if (previewStatus.Text != beforeInvalidAdd)
                {
                    throw new InvalidOperationException(
                        "Active ingredient preview reached a write operation.");
                }
            }
        }

        /// <summary>
        /// Runs the layout check first, then three further customer checks in fixed order. An
        /// exception from any of them propagates, so the pass line prints only when all four
        /// complete.
        /// </summary>
        public static void VerifyCustomerRecoveryOnly()
        {
            VerifyCustomerSupplierManagementLayout();
            VerifyCustomerSaveRecovery();
            VerifyCustomerAsyncReads();
            VerifyCustomerSharedSurfaces();
            Console.WriteLine("PASS customer recovery, read failure and shared surfaces; no SQL writes.");
        }
    }
}
