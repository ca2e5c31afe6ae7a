// Shared sizes for the filter controls of the inventory screens, taken from the existing design tokens.
using System.Drawing;
using System.Windows.Forms;

namespace telvitia
{
    internal static class UiMetrics
    {
        /// <summary>A native editor inside a styled frame draws no border of its own (as StyleNativeTextFrame sets).</summary>
        internal const BorderStyle HiddenBorder = BorderStyle.None;

        /// <summary>The field radius of DesktopDesignTokens.</summary>
        internal const int ControlRadius = DesktopDesignTokens.FieldRadius;

        /// <summary>
        /// Body text of filter inputs, the 9.5 pt the inventory forms use. Shared instances, so the
        /// controls that take them must not dispose them.
        /// </summary>
        internal static Font BodyFont { get { return AppFonts.CreateShared(9.5F); } }

        /// <summary>Smaller caption text beside the inputs.</summary>
        internal static Font CaptionFont { get { return AppFonts.CreateShared(9F); } }
    }
}
