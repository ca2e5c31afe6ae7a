/*
 * A selectable, tab-stopping button with keyboard activation, a focus border and a push-button
 * accessibility peer. Gaining and losing focus both run ApplyFocusRing, which reads Focused and
 * either saves the border color and switches it to the primary color, or restores the saved color.
 * Text changes carry over into AccessibleName unless a name was set by hand. Enter and Space, and
 * the accessibility default action, all go through PerformClick.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Native button peer for AntdUI visual atoms.
    ///
    /// AntdUI renders buttons with owner-drawn controls, so the default Control
    /// AccessibleObject cannot distinguish command atoms from read-only panels.
    /// Keep the push-button role, the default action, drawn-button TabStop
    /// semantics and Enter/Space activation. The small border adjustment is
    /// temporary focused-state feedback; the original AntdUI styling is
    /// restored on blur.
    /// </summary>
    internal sealed class AccessibleAntdButton : AntdUI.Button
    {
        /// <summary>
        /// Text as of the last text change, so OnTextChanged can tell a name that mirrored the old
        /// text from a custom name.
        /// </summary>
        private string previousText;
        private bool focusRingApplied;
        /// <summary>
        /// Holds the pre-focus border color while focused and is null otherwise, so blur knows
        /// whether there is anything to restore.
        /// </summary>
        private Color? restoredBorder;

        internal AccessibleAntdButton()
        {
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            ApplyFocusRing();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            ApplyFocusRing();
        }

        private void ApplyFocusRing()
        {
            if (IsDisposed) return;

            bool focused = Focused;
            if (focused)
            {
                // Saving only when empty keeps the true pre-focus color even if focus events
                // repeat while the primary color is already applied.
                if (!restoredBorder.HasValue) restoredBorder = DefaultBorderColor;
                if (DefaultBorderColor != UiTheme.Primary) DefaultBorderColor = UiTheme.Primary;
            }
            else if (restoredBorder.HasValue)
            {
                DefaultBorderColor = restoredBorder.Value;
                restoredBorder = null;
            }

            // Repaints only when the focused state actually flips, not on every focus event.
            if (focusRingApplied != focused)
            {
                focusRingApplied = focused;
                Invalidate();
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // Example: a name "Save" equal to the old text "Save" follows a new text "Store", but
            // a custom name "Save file" is kept.
            string previousText = this.previousText;
            base.OnTextChanged(e);

            if (string.IsNullOrEmpty(AccessibleName)
                || string.Equals(AccessibleName, previousText, StringComparison.Ordinal))
            {
                AccessibleName = Text;
            }

            this.previousText = Text;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Only a bare Enter while this button itself has focus clicks it; Shift+Enter or
            // Ctrl+Enter goes to the base handling.
            if ((keyData & Keys.KeyCode) == Keys.Return
                && (keyData & Keys.Modifiers) == Keys.None
                && Focused)
            {
                PerformClick();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // SuppressKeyPress stops a KeyPress for the space character from following the click.
            if (e.KeyCode == Keys.Space && e.Modifiers == Keys.None)
            {
                PerformClick();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            base.OnKeyDown(e);
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new InvokeAccessibleObject(this);
        }

        private sealed class InvokeAccessibleObject : Control.ControlAccessibleObject
        {
            private readonly AccessibleAntdButton owner;

            internal InvokeAccessibleObject(AccessibleAntdButton owner) : base(owner)
            {
                this.owner = owner;
            }

            public override AccessibleRole Role
            {
                get
                {
                    // A role set explicitly on the control wins; only the Default role is reported
                    // as PushButton.
                    return owner.AccessibleRole == AccessibleRole.Default
                        ? AccessibleRole.PushButton
                        : owner.AccessibleRole;
                }
            }

            public override string DefaultAction
            {
                // Any RightToLeft value other than No, including Inherit, gives the non-English
                // label.
                get { return owner.RightToLeft != RightToLeft.No ? "تنفيذ" : "Activate"; }
            }

            public override void DoDefaultAction()
            {
                // The default action clicks the button, as Enter and Space do.
                if (!owner.IsDisposed && owner.Enabled) owner.PerformClick();
            }
        }
    }
}
