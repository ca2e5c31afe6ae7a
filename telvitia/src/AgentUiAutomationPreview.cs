using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Employee screen preview whose password box shows a fixed sample value.
    /// </summary>
    internal sealed class AgentUiAutomationPreview : Agent
    {
        public AgentUiAutomationPreview(bool english)
            : base(previewMode: true, presentationLeftToRight: english)
        {
            // The box is filled only when exactly one control is named "tb6"; zero or several
            // matches leave the text as it is.
            Control[] passwordBoxes = Controls.Find(key: "tb6", searchAllChildren: true);
            if (passwordBoxes.Length == 1)
            {
                // Display a fixed sample password instead of an employee's
                // actual credential.
                passwordBoxes[0].Text = "Password-Check-123";
            }
        }
    }
}
