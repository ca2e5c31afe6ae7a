namespace telvitia
{
    /// <summary>
    /// Medicine screen opened in preview mode for automation checks.
    /// </summary>
    internal sealed class MedicineUiAutomationPreview : Medicine
    {
        /// <summary>
        /// Medicine screen forced into preview mode; only the language is chosen by the caller.
        /// </summary>
        public MedicineUiAutomationPreview(bool english)
            : base(previewMode: true, presentationLeftToRight: english)
        {
        }
    }
}
