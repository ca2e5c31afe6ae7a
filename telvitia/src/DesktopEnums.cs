// Small enums of the desktop program, gathered in one file; each is written from the code that uses it.
namespace telvitia
{
    /// <summary>
    /// Saudi feature levels, stored by name in SaudiFeatureSettingsTb.FeatureMode. The numeric order
    /// matters: EnsureModeAtLeast compares modes with &lt;, so the levels rise from Disabled to Production.
    /// </summary>
    public enum SaudiFeatureMode
    {
        Disabled,
        Simulator,
        Test,
        Production
    }

    /// <summary>What a QA CSV/Excel import loads; the form's kind combo maps index 1 to Medicines.</summary>
    internal enum QaCsvImportKind
    {
        Companies,
        Medicines
    }

    /// <summary>
    /// Sales actions that take a function-key shortcut. SalesShortcutProfile requires one binding per
    /// value returned by Enum.GetValues, so exactly these four stand here.
    /// </summary>
    internal enum SalesShortcutAction
    {
        Search,
        Barcode,
        Quantity,
        Preview
    }

    /// <summary>
    /// The four manual stock operations of InventoryOperationForm, in the order of
    /// PharmacyManagement.Application.InventoryPostKind (the form maps one to the other by name).
    /// </summary>
    internal enum InventoryOperationMode
    {
        OpeningStock,
        Adjustment,
        Receipt,
        Issue
    }

    /// <summary>Page orientation of a printed report; the values follow the options dialog's combo order.</summary>
    internal enum ReportPageOrientation
    {
        Automatic = 0,
        Portrait = 1,
        Landscape = 2
    }

    /// <summary>Row density of a printed report; the values follow the options dialog's combo order.</summary>
    internal enum ReportDensity
    {
        Standard = 0,
        Compact = 1
    }

    /// <summary>Why a medicine catalog workbook row or sheet was rejected (MedicineCatalogValidationIssue.Code).</summary>
    internal enum MedicineCatalogValidationCode
    {
        NoRows,
        RowCount,
        MissingColumn,
        DuplicateColumn,
        RequiredFields,
        PositivePrices,
        NonzeroQuantity,
        InvalidDates,
        ProductionDateBefore1900,
        DuplicateMedicine
    }

    /// <summary>
    /// Decision on a quarantined return lot. The form and the QA checks send ReleaseToStock while the
    /// service tests for Release; both names are one value, so a release never falls into the disposal
    /// branch (which posts a write-off journal).
    /// </summary>
    internal enum QuarantineResolutionType
    {
        ReleaseToStock,
        Release = ReleaseToStock,
        Dispose
    }

    /// <summary>Which persistence contract a source id is checked against (SourceNameContract.TryBuild).</summary>
    internal enum SourceContractScope
    {
        InventoryPost
    }
}
