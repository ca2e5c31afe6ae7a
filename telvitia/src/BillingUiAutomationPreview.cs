using System;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Billing screen opened in preview mode for automation checks.
    /// </summary>
    internal sealed class BillingUiAutomationPreview : Billing
    {
        /// <summary>
        /// Billing screen forced into preview mode with the caller's language choice.
        /// </summary>
        internal BillingUiAutomationPreview(bool english)
            : base(true, english)
        {
        }

        /// <summary>
        /// Does not call the base OnLoad, so the Load event never fires and no load handlers run in
        /// the preview.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // The preview skips the normal form-load work.
        }
    }
}
