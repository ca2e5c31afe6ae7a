using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Purchases screen opened in preview mode for automation checks.
    /// </summary>
    internal sealed class PurchasesUiAutomationPreview : Purchases
    {
        /// <summary>
        /// Constructs the purchases screen in preview mode, in English or not as the caller
        /// chooses.
        /// </summary>
        internal PurchasesUiAutomationPreview(bool english)
            : base(true, english)
        {
        }
    }
}
