/*
 * Drop-down list of package units for one medicine, showing each unit as its name, price with
 * currency, and multiplier. SetUnits fills the list, marks it Ready for a given medicine, and
 * preselects a unit; ResetSelection empties and hides it. Each visibility change finds or creates
 * a caption label in the same parent and keeps it positioned above the list. CaptureSelection
 * refuses to return a unit unless the list was loaded for the same medicine. Static helpers parse
 * quantities, compare selections and add a grid column.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PharmacyManagement.Domain;

namespace telvitia;

internal sealed class MedicineUnitPicker : ComboBox
{
    /// <summary>
    /// Cached caption label, searched for again when its parent no longer matches the picker's
    /// parent.
    /// </summary>
    private Label unitCaption;

    internal MedicineUnitPicker(string name, bool leftToRight)
    {
        Name = name;
        DropDownStyle = ComboBoxStyle.DropDownList;
        IntegralHeight = false;
        DropDownHeight = 240;
        DropDownWidth = 300;
        FormattingEnabled = true;
        Format += (_, args) =>
        {
            if (args.ListItem is not MedicineUnitSelection item) return;
            // For example, a unit "Box" priced 12.5 in currency X with 10 base units shows as "Box
            // | 12.50 X | ×10" under a culture that uses a period for decimals.
            args.Value = item.Name + " | " + item.UnitPrice.ToString("N2", CultureInfo.CurrentCulture) + " " +
                         item.CurrencyCode + " | ×" + item.BaseUnitsPerUnit;
        };
        AccessibleName = leftToRight ? "Package unit" : "وحدة العبوة";
        RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
        // Starts hidden; SetUnits shows it only when at least one unit was added.
        Visible = false;
    }

    internal string MedicineName { get; private set; }
    internal bool Ready { get; private set; }
    internal MedicineUnitSelection SelectedUnit => SelectedItem as MedicineUnitSelection;

    internal void ResetSelection()
    {
        // Clearing Ready and MedicineName makes CaptureSelection throw until SetUnits runs again.
        Ready = false;
        MedicineName = null;
        Items.Clear();
        Visible = false;
        FindForm();
    }

    internal void SetUnits(string medicine, IReadOnlyList<MedicineUnitSelection> units)
    {
        // Repainting is suspended while items are replaced, and the finally block resumes it even
        // if adding units throws.
        BeginUpdate();
        try
        {
            Items.Clear();
            MedicineName = medicine;
            foreach (var unit in units) Items.Add(unit);
            Ready = true;
            // A change of Visible reaches OnVisibleChanged, which refreshes the caption.
            Visible = Items.Count > 0;
            var index = 0;
            // Preselects the first unit with a multiplier of 1. For multipliers 10, 1, 5 this
            // gives index 1; for 10, 5 no unit matches, so index 0 stays.
            for (var i = 0; i < units.Count; i++)
                if (units[i] != null && units[i].BaseUnitsPerUnit == 1) { index = i; break; }
            if (Items.Count > 0) SelectedIndex = index;
        }
        finally
        {
            EndUpdate();
        }
        FindForm();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        UpdateUnitCaption();
    }

    internal void UpdateUnitCaption()
    {
        if (Parent is null) return;
        // A picker named "billingMedicineUnit" uses one caption name, and every other picker uses
        // the purchase caption name.
        var captionName = Name == "billingMedicineUnit" ? "lblMedicineUnit" : "lblPurchaseMedicineUnit";
        // An existing sibling label is reused before a new one is created, so repeated calls do
        // not add duplicate captions.
        if (unitCaption is null || !ReferenceEquals(unitCaption.Parent, Parent))
        {
            unitCaption = null;
            foreach (Control control in Parent.Controls)
            {
                if (control is Label label && label.Name == captionName) { unitCaption = label; break; }
            }
            if (unitCaption is null)
            {
                unitCaption = new Label { Name = captionName, AutoSize = true, BackColor = Color.Transparent };
                Parent.Controls.Add(unitCaption);
            }
        }
        unitCaption.Text = RightToLeft == RightToLeft.Yes ? "وحدة العبوة" : "Package unit";
        unitCaption.Font = AppFonts.Create(9.5f, FontStyle.Bold);
        unitCaption.ForeColor = UiTheme.Text;
        var height = TextRenderer.MeasureText(unitCaption.Text, unitCaption.Font).Height;
        // The caption sits its text height plus 6 pixels above the picker, clamped at 0. For
        // example, Top 20 with height 17 gives -3, so it is placed at 0.
        unitCaption.Location = new Point(Left, Math.Max(0, Top - height - 6));
        unitCaption.Visible = Visible;
        if (Visible) unitCaption.BringToFront();
    }

    internal MedicineUnitSelection CaptureSelection(string medicine, decimal quantity)
    {
        // Medicine names are compared ignoring case; a stale or unfinished load throws rather than
        // returning a unit for another medicine.
        if (!Ready || !string.Equals(MedicineName, medicine, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("انتظر اكتمال قراءة وحدات الصنف ثم أعد المحاولة.");
        // Returns null when no unit is selected.
        return SelectedUnit?.WithQuantity(quantity);
    }

    /// <summary>
    /// Text is normalized before parsing with the current culture, and zero or negative values
    /// fail, so "0" yields false.
    /// </summary>
    internal static bool TryQuantity(string text, out decimal quantity) =>
        decimal.TryParse(NumericInputNormalizer.Normalize(text), NumberStyles.Number, CultureInfo.CurrentCulture, out quantity) &&
        quantity > 0m;

    /// <summary>
    /// Null matches only null; otherwise unit id, catalog revision, price, multiplier and currency
    /// must all agree, while Name is not compared.
    /// </summary>
    internal static bool Same(MedicineUnitSelection first, MedicineUnitSelection second) =>
        first is null ? second is null :
        second is not null && first.UnitId == second.UnitId &&
        first.CatalogRevision == second.CatalogRevision &&
        first.UnitPrice == second.UnitPrice && first.BaseUnitsPerUnit == second.BaseUnitsPerUnit &&
        first.CurrencyCode == second.CurrencyCode;

    /// <summary>
    /// Adds the Unit column only once and gives it Quantity's display position, so Quantity moves
    /// to follow it.
    /// </summary>
    internal static void EnsureColumn(DataGridView grid, bool leftToRight)
    {
        if (!grid.Columns.Contains("Unit"))
            grid.Columns.Add("Unit", leftToRight ? "Unit" : "الوحدة");
        var column = grid.Columns["Unit"];
        column.ReadOnly = true;
        column.Width = 80;
        if (grid.Columns.Contains("Quantity")) column.DisplayIndex = grid.Columns["Quantity"].DisplayIndex;
    }
}
