/*
 * Self-test for invoice header defaults that runs against a throwaway directory. Run points
 * InvoiceHeaderDefaultsStore.DirectoryOverride at a unique temp folder, then checks store
 * persistence and unit-picker defaulting once, and the settings form under every theme and
 * language pairing. The static checks counter grows across all steps and is printed on success,
 * while any failed Check throws at once and aborts the run. VerifyStore runs before the form
 * passes, so the form and chooser read a file that already holds altered sales and purchase
 * values. The finally block restores the override, theme and session and deletes the temp folder,
 * whether or not a check failed.
 */
using System.Linq;

namespace telvitia
{
    internal static class InvoiceHeaderDefaultsSelfTests
    {
        /// <summary>
        /// Counts passed checks across every verification in a run; it is static and never reset,
        /// so a second Run in the same process reports a cumulative total.
        /// </summary>
        private static int checks;

        private static void Check(bool condition, string message)
        {
            // Throws before incrementing, so the counter only includes conditions that held.
            if (!condition) throw new System.InvalidOperationException(message);
            checks++;
        }

        internal static void Run()
        {
            // A fresh GUID in the folder name keeps this run from reading files left by any
            // earlier run.
            string temporaryRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PharmacyInvoiceHeaderDefaults-" + System.Guid.NewGuid().ToString("N"));
            // The real store location and theme are captured before anything changes, so the
            // finally block can put them back.
            string originalDirectory = InvoiceHeaderDefaultsStore.DirectoryOverride;
            string originalTheme = telvitia.Properties.Setings.Default.ThemeMode;
            InvoiceHeaderDefaultsStore.DirectoryOverride = temporaryRoot;
            try
            {
                VerifyStore(temporaryRoot);
                VerifyBaseUnitSelection();
                // Four passes: Light and Dark, each with the non-English (false) and English
                // (true) presentation.
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        telvitia.Properties.Setings.Default.ThemeMode = theme;
                        // A Manager session is started for each pass and cleared right after it,
                        // so no session outlives a pass.
                        SessionContext.Start("QA_INVOICE_HEADER_DEFAULTS", "Manager", null);
                        try { VerifyForm(temporaryRoot, english); }
                        finally { SessionContext.Clear(); }
                    }
                }
            }
            finally
            {
                InvoiceHeaderDefaultsStore.DirectoryOverride = originalDirectory;
                telvitia.Properties.Setings.Default.ThemeMode = originalTheme;
                SessionContext.Clear();
                // Deletion is recursive and guarded, because a check that fails early may leave no
                // folder behind.
                if (System.IO.Directory.Exists(temporaryRoot)) System.IO.Directory.Delete(temporaryRoot, true);
            }
            System.Console.WriteLine("PASS invoice header defaults: independent sales/purchase persistence, safe defaults, atomic form save, both themes/languages and compact/desktop layout; base unit defaults to Pill; temp files only, no SQL/native input. checks=" + checks);
        }

        private static void VerifyStore(string root)
        {
            // Nothing has been saved in the fresh temp folder yet, so these loads return the
            // store's built-in values.
            ReportPrintOptions sales = InvoiceHeaderDefaultsStore.Load(false);
            ReportPrintOptions purchase = InvoiceHeaderDefaultsStore.Load(true);
            Check(sales.ShowCompanyName && sales.ShowLogo && !sales.ShowTaxNumber && !sales.ShowCommercialRegistration && !sales.ShowMobile && !sales.ShowAddress && !sales.ShowWebsite, "Sales header defaults are not the safe baseline.");
            Check(purchase.ShowCompanyName && purchase.ShowLogo && !purchase.ShowTaxNumber, "Purchase header defaults are not independent.");
            // Three sales flags are flipped so the reloads can show both that they persisted and
            // that purchase kept its own values.
            sales.ShowCompanyName = false; sales.ShowTaxNumber = true; sales.ShowAddress = true;
            InvoiceHeaderDefaultsStore.Save(false, sales);
            ReportPrintOptions reloadedSales = InvoiceHeaderDefaultsStore.Load(false);
            ReportPrintOptions reloadedPurchase = InvoiceHeaderDefaultsStore.Load(true);
            // ShowLogo was not touched, so it must still be true after the round trip.
            Check(!reloadedSales.ShowCompanyName && reloadedSales.ShowTaxNumber && reloadedSales.ShowAddress && reloadedSales.ShowLogo, "Sales defaults did not persist exactly.");
            Check(reloadedPurchase.ShowCompanyName && !reloadedPurchase.ShowTaxNumber && !reloadedPurchase.ShowAddress, "Saving sales defaults changed purchase defaults.");
            purchase.ShowLogo = false; purchase.ShowMobile = true; purchase.ShowWebsite = true;
            InvoiceHeaderDefaultsStore.Save(true, purchase);
            reloadedSales = InvoiceHeaderDefaultsStore.Load(false);
            ReportPrintOptions reloadedPurchase2 = InvoiceHeaderDefaultsStore.Load(true);
            Check(!reloadedSales.ShowCompanyName && reloadedSales.ShowTaxNumber && reloadedSales.ShowAddress, "Saving purchase defaults changed sales defaults.");
            Check(reloadedPurchase2.ShowCompanyName && !reloadedPurchase2.ShowLogo && reloadedPurchase2.ShowMobile && reloadedPurchase2.ShowWebsite, "Purchase defaults did not persist exactly.");
            // Only one file name is checked after both saves, so sales and purchase settings are
            // expected to share this file.
            Check(System.IO.File.Exists(System.IO.Path.Combine(root, "invoice-header-defaults.xml")), "Header defaults file was not created.");
        }

        private static void VerifyBaseUnitSelection()
        {
            using (MedicineUnitPicker picker = new MedicineUnitPicker("qaInvoiceUnit", false))
            {
                PharmacyManagement.Domain.MedicineUnitSelection package = new PharmacyManagement.Domain.MedicineUnitSelection(System.Guid.NewGuid(), 1, "عبوة", 2, 1m, 10m, 10m, "YER");
                // The package is listed first, so a picker that simply took the first entry would
                // fail the base-unit check below.
                PharmacyManagement.Domain.MedicineUnitSelection pill = new PharmacyManagement.Domain.MedicineUnitSelection(System.Guid.NewGuid(), 1, "حبة", 1, 1m, 5m, 5m, "YER");
                picker.SetUnits("دواء QA", new[] { package, pill });
                Check(picker.SelectedUnit != null && picker.SelectedUnit.Name == "حبة" && picker.SelectedUnit.BaseUnitsPerUnit == 1, "Unit picker did not default to the base Pill unit.");
                // With only the package offered there is no unit with BaseUnitsPerUnit of 1, so
                // the picker must fall back to the first entry.
                picker.SetUnits("دواء QA", new[] { package });
                Check(picker.SelectedUnit != null && picker.SelectedUnit.Name == "عبوة", "Unit picker lost the safe first-item fallback when no base unit exists.");
            }
        }

        /// <summary>
        /// Opens the print-options dialog for sales and then purchase, seeded with the stored
        /// defaults, and checks that three checkboxes mirror them; it is called from VerifyForm, so
        /// it sees whatever VerifyStore and earlier form passes saved.
        /// </summary>
        private static void VerifyChooserDefaults(bool english)
        {
            PharmacyProfile profile = new PharmacyProfile { NameAr = "صيدلية الاختبار", NameEn = "Test pharmacy", TaxNo = "123456", CommercialRegNo = "CR-1", Mobile = "777000", Address = "عنوان الاختبار", Website = "https://example.invalid" };
            foreach (bool purchase in new[] { false, true })
            {
                ReportPrintOptions expected = InvoiceHeaderDefaultsStore.Load(purchase);
                using (ReportPrintOptionsDialog dialog = new ReportPrintOptionsDialog(profile, false, expected, english, true))
                {
                    // Find with searchAll true followed by Single needs exactly one control of
                    // this name anywhere in the dialog; a missing or duplicated name throws
                    // instead of failing the check.
                    Check(((System.Windows.Forms.CheckBox)dialog.Controls.Find("reportPrintCompanyName", true).Single()).Checked == expected.ShowCompanyName, "Invoice chooser lost the company-name default.");
                    Check(((System.Windows.Forms.CheckBox)dialog.Controls.Find("reportPrintTaxNumber", true).Single()).Checked == expected.ShowTaxNumber, "Invoice chooser lost the tax-number default.");
                    Check(((System.Windows.Forms.CheckBox)dialog.Controls.Find("reportPrintMobile", true).Single()).Checked == expected.ShowMobile, "Invoice chooser lost the mobile default.");
                }
            }
        }

        private static void VerifyForm(string root, bool english)
        {
            using (InvoiceHeaderDefaultsForm form = new InvoiceHeaderDefaultsForm(english, () => true))
            {
                form.ShowInTaskbar = false;
                form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                // A position far off-screen lets the window be shown and laid out without
                // appearing on the desktop.
                form.Location = new System.Drawing.Point(-20000, -20000);
                form.Show();
                // Pending messages are processed so layout has run before any controls are
                // measured.
                System.Windows.Forms.Application.DoEvents();
                // The choices sit two levels down: each card in the groups table holds a content
                // TableLayoutPanel whose direct CheckBox children are collected.
                var checkBoxes = form.Controls.Find("invoiceHeaderDefaultsGroups", true)
                    .OfType<System.Windows.Forms.TableLayoutPanel>().Single().Controls.Cast<System.Windows.Forms.Control>()
                    .SelectMany(card => card.Controls.OfType<System.Windows.Forms.TableLayoutPanel>())
                    .SelectMany(content => content.Controls.OfType<System.Windows.Forms.CheckBox>()).ToArray();
                // Fourteen is seven header fields times the two invoice kinds.
                Check(checkBoxes.Length == 14, "Invoice header form must expose seven independent choices for sales and seven for purchases.");
                Check(form.Text == (english ? "Invoice header defaults" : "إعدادات ترويسة الفواتير"), "Invoice header form title did not follow the presentation language.");
                Check(checkBoxes.All(choice => !string.IsNullOrWhiteSpace(choice.AccessibleName)), "Header choices lost accessible names.");
                // The baseline is taken at load, so an untouched form must not report changes.
                Check(!form.HasUnsavedChanges(), "Freshly loaded header defaults appeared dirty.");
                VerifyChooserDefaults(english);
                // One desktop size and one narrow 360-pixel compact size; both must keep the
                // action buttons and the group table inside the client area.
                foreach (System.Drawing.Size size in new[] { new System.Drawing.Size(900, 620), new System.Drawing.Size(360, 520) })
                {
                    OwnedTestWindowViewport.ResizeOuter(form, size);
                    // DoEvents lets the resize relayout the form before bounds are read.
                    System.Windows.Forms.Application.DoEvents();
                    var actions = (System.Windows.Forms.Panel)form.Controls.Find("invoiceHeaderDefaultsActions", true).OfType<System.Windows.Forms.Panel>().Single();
                    foreach (AntdUI.Button button in actions.Controls.OfType<AntdUI.Button>())
                        Check(button.Bounds.Left >= 0 && button.Bounds.Right <= actions.ClientSize.Width, "Header default actions escaped the compact settings width.");
                    Check(form.Controls.Find("invoiceHeaderDefaultsGroups", true).OfType<System.Windows.Forms.TableLayoutPanel>().Single().Width <= form.ClientSize.Width, "Header default groups exceeded the form width.");
                }
                // This checkbox drives sales ShowCompanyName, as the store check after saving
                // confirms; VerifyStore left it false, so the first pass turns it true and each
                // later pass flips it again, which guarantees a real change every time.
                System.Windows.Forms.CheckBox changed = checkBoxes.Single(choice => choice.Name == "salesInvoiceHeaderاسمالمنشأة");
                changed.Checked = !changed.Checked;
                Check(form.HasUnsavedChanges(), "Changing a header default did not mark the form dirty.");
                // SaveDefaults must both return true and move the dirty baseline, which the next
                // check confirms.
                Check(form.SaveDefaults(), "Header defaults form did not save.");
                Check(!form.HasUnsavedChanges(), "Saved header defaults did not reset the dirty baseline.");
                Check(InvoiceHeaderDefaultsStore.Load(false).ShowCompanyName == changed.Checked, "Form save did not reach the sales defaults store.");
                Check(System.IO.File.Exists(System.IO.Path.Combine(root, "invoice-header-defaults.xml")), "Form save did not create the defaults file.");
                form.Close();
            }
        }
    }
}
