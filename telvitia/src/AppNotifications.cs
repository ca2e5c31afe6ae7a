/*
 * Presents message-box style notifications. The many Show overloads fill in defaults (the active
 * form as owner, OK buttons, no icon, a default button chosen from the button set, and a text
 * direction resolved from the owner), then funnel into the eight-parameter Show that displays a
 * themed AppNotificationForm modally. If the owner or any parent is disposed or disposing, the
 * caller gets the button set's dismiss result and nothing is shown. If the themed form throws a
 * listed exception, or is re-entered on the same thread, a standard MessageBox is used instead.
 * The file-output helpers turn I/O exceptions into a localized hint plus a support code.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Windows.Forms;

namespace telvitia
{
    internal static class AppNotifications
    {
        /// <summary>
        /// Per-thread flag set while a themed notification is open. A nested Show on the same
        /// thread goes to the emergency MessageBox instead of stacking another themed form.
        /// </summary>
        [ThreadStatic]
        private static bool presentingNotification;
        /// <summary>
        /// Per-thread flag set while the emergency MessageBox is open. A further emergency request
        /// returns the dismiss result rather than nesting.
        /// </summary>
        [ThreadStatic]
        private static bool presentingEmergency;

        internal static DialogResult Show(string text)
        {
            // May be null when no form of this application is active. A null owner counts as
            // available, takes the catalogue language, and gets a dialog shown without an owner.
            Form owner = Form.ActiveForm;
            return Show(owner, text, DefaultCaption(owner));
        }

        internal static DialogResult Show(string text, string caption)
        {
            return Show(text, caption, MessageBoxButtons.OK);
        }

        internal static DialogResult Show(
            string text,
            string caption,
            MessageBoxButtons buttons)
        {
            return Show(text, caption, buttons, MessageBoxIcon.None);
        }

        internal static DialogResult Show(
            string text,
            string caption,
            MessageBoxButtons buttons,
            MessageBoxIcon icon)
        {
            return Show(Form.ActiveForm, text, caption, buttons, icon);
        }

        internal static DialogResult Show(
            string text,
            string caption,
            MessageBoxButtons buttons,
            MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton)
        {
            return Show(Form.ActiveForm,
                text,
                caption,
                buttons,
                icon,
                defaultButton);
        }

        internal static DialogResult Show(
            IWin32Window owner,
            string text,
            string caption)
        {
            return Show(owner, text, caption, MessageBoxButtons.OK);
        }

        internal static DialogResult Show(
            IWin32Window owner,
            string text,
            string caption,
            MessageBoxButtons buttons)
        {
            return Show(owner, text, caption, buttons, MessageBoxIcon.None);
        }

        internal static DialogResult Show(
            IWin32Window owner,
            string text,
            string caption,
            MessageBoxButtons buttons,
            MessageBoxIcon icon)
        {
            // DefaultButton makes the second or third button the default, so for example a YesNo
            // prompt starts on No.
            return Show(owner, text, caption, buttons, icon, DefaultButton(buttons));
        }

        internal static DialogResult Show(
            IWin32Window owner,
            string text,
            string caption,
            MessageBoxButtons buttons,
            MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton)
        {
            return Show(owner, text, caption, buttons, icon, defaultButton,
                ResolvePresentationDirection(owner));
        }

        internal static string DefaultCaption(IWin32Window owner)
        {
            // The left-to-right direction selects the English caption, otherwise the right-to-left
            // caption is used.
            return ResolvePresentationDirection(owner) ? "Pharmacy management" : "نظام إدارة الصيدليات";
        }

        /// <summary>
        /// Single active-language decision for notifications that have no direction setting of their own.
        /// Owners that control their own direction report it; all other screens follow catalogue state.
        /// </summary>
        internal static bool ResolvePresentationDirection(IWin32Window owner)
        {
            // A disposed or disposing owner falls back to catalogue state rather than reading a
            // property from a dying form.
            if (IsOwnerUnavailable(owner))
            {
                return UiLanguageCatalog.IsEnglishActive;
            }
            // A control owner resolves to its containing form. A non-control owner, or a control
            // not on any form, yields null and falls through to catalogue state.
            Form ownerForm = owner as Form ?? (owner as Control)?.FindForm();
            // Return the owner's actual controlled state, never the global state of another screen.
            if (ownerForm is Billing) return ((Billing)ownerForm).PresentationLeftToRight;
            if (ownerForm is Purchases) return ((Purchases)ownerForm).PresentationLeftToRight;
            if (ownerForm is AccountingPeriodManagementForm)
            {
                return ((AccountingPeriodManagementForm)ownerForm).PresentationLeftToRight;
            }
            if (ownerForm is PeriodCloseReadinessForm) return ((PeriodCloseReadinessForm)ownerForm).PresentationLeftToRight;
            if (ownerForm is ReportTemplateNameDialog) return ((ReportTemplateNameDialog)ownerForm).PresentationLeftToRight;
            if (ownerForm is ReportColumnLayoutDialog) return ((ReportColumnLayoutDialog)ownerForm).PresentationLeftToRight;
            if (ownerForm is CurrencySettingsForm) return ((CurrencySettingsForm)ownerForm).PresentationLeftToRight;
            if (ownerForm is SettingsForm) return ((SettingsForm)ownerForm).PresentationLeftToRight;
            if (ownerForm is PharmacyCompanyForm) return ((PharmacyCompanyForm)ownerForm).PresentationLeftToRight;
            if (ownerForm is LanguageSettingsForm) return ((LanguageSettingsForm)ownerForm).PresentationLeftToRight;
            if (ownerForm is DeviceSettingsForm) return ((DeviceSettingsForm)ownerForm).PresentationLeftToRight;
            if (ownerForm is SalesShortcutSettingsForm) return ((SalesShortcutSettingsForm)ownerForm).PresentationLeftToRight;
            if (ownerForm is AccessibilitySettingsForm) return ((AccessibilitySettingsForm)ownerForm).PresentationLeftToRight;
            if (ownerForm is TaxSettingsForm) return ((TaxSettingsForm)ownerForm).PresentationLeftToRight;
            if (ownerForm is SaudiCommercialSettingsForm) return ((SaudiCommercialSettingsForm)ownerForm).PresentationLeftToRight;
            if (ownerForm is DatabaseSettingsForm) return ((DatabaseSettingsForm)ownerForm).PresentationLeftToRight;
            if (ownerForm is ActiveIngredientManagementForm) return ((ActiveIngredientManagementForm)ownerForm).PresentationLeftToRight;
            // This form's direction is nullable, and null falls back to the catalogue language.
            if (ownerForm is ReceiptVoucherForm) return ((ReceiptVoucherForm)ownerForm).ReceiptPresentationDirection ?? UiLanguageCatalog.IsEnglishActive;
            return UiLanguageCatalog.IsEnglishActive;
        }

        /// <summary>
        /// The overload that actually presents the notification. When the owner goes away before,
        /// during or after the dialog, the caller gets DismissResult for the buttons, so for
        /// example a YesNo confirmation cannot come back as Yes from a closing screen.
        /// </summary>
        internal static DialogResult Show(
            IWin32Window owner,
            string text,
            string caption,
            MessageBoxButtons buttons,
            MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton,
            bool leftToRight)
        {
            if (IsOwnerUnavailable(owner))
            {
                return DismissResult(buttons);
            }
            // A focused control still resolves to its owning form.
            Control ownedControl = owner as Control;
            IWin32Window dialogOwner = ownedControl != null ? ownedControl.FindForm() : null;
            // If FindForm returned null, the original owner is used as the dialog owner.
            dialogOwner = dialogOwner ?? owner;
            if (IsOwnerUnavailable(dialogOwner))
            {
                return DismissResult(buttons);
            }
            // True here means this call was made from inside a themed notification on this thread.
            if (presentingNotification)
            {
                // Preserve user feedback if the themed notification itself failed or was re-entered.
                return GuardOwnerResult(
                    ShowEmergency(dialogOwner, text, caption, buttons, icon, defaultButton),
                    buttons,
                    owner,
                    dialogOwner);
            }
            presentingNotification = true;
            try
            {
                using (AppNotificationForm form = new AppNotificationForm(
                    text, caption, buttons, icon, defaultButton, leftToRight))
                {
                    DialogResult result = dialogOwner == null
                        ? form.ShowDialog()
                        : form.ShowDialog(dialogOwner);
                    return GuardOwnerResult(result, buttons, owner, dialogOwner);
                }
            }
            catch (Exception error) when (
                error is InvalidOperationException
                || error is ArgumentException
                || error is System.ComponentModel.Win32Exception
                || error is ConfigurationErrorsException
                || error is System.IO.IOException
                || error is System.UnauthorizedAccessException
                || error is TypeInitializationException)
            {
                Trace.TraceError("Themed notification unavailable: " + error.GetType().FullName);
                if (IsOwnerUnavailable(owner) || IsOwnerUnavailable(dialogOwner))
                {
                    return DismissResult(buttons);
                }
                return GuardOwnerResult(
                    ShowEmergency(dialogOwner, text, caption, buttons, icon, defaultButton),
                    buttons,
                    owner,
                    dialogOwner);
            }
            finally
            {
                // Cleared in finally so a thrown dialog cannot leave this thread permanently
                // routed to the emergency path.
                presentingNotification = false;
            }
        }

        internal static bool IsOwnerUnavailable(IWin32Window owner)
        {
            // Walks from the owner up through its parents, and any disposed or disposing ancestor
            // makes the owner unavailable. A null or non-control owner skips the loop and counts
            // as available.
            for (Control current = owner as Control; current != null; current = current.Parent)
            {
                if (current.IsDisposed || current.Disposing)
                {
                    return true;
                }
            }
            return false;
        }

        private static DialogResult GuardOwnerResult(
            DialogResult result,
            MessageBoxButtons buttons,
            IWin32Window originalOwner,
            IWin32Window dialogOwner)
        {
            // Rechecks after the dialog closes, because the owner may have been disposed while the
            // modal was open. In that case the user's actual answer is replaced by the dismiss
            // result.
            return IsOwnerUnavailable(originalOwner) || IsOwnerUnavailable(dialogOwner)
                ? DismissResult(buttons)
                : result;
        }

        private static DialogResult ShowEmergency(
            IWin32Window owner,
            string text,
            string caption,
            MessageBoxButtons buttons,
            MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton)
        {
            if (presentingEmergency || IsOwnerUnavailable(owner))
            {
                return DismissResult(buttons);
            }
            presentingEmergency = true;
            try
            {
                return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
            }
            catch (Exception error) when (
                (error is InvalidOperationException || error is System.ComponentModel.Win32Exception)
                && IsOwnerUnavailable(owner))
            {
                return DismissResult(buttons);
            }
            finally
            {
                presentingEmergency = false;
            }
        }

        internal static void ShowFileOutputIssue(
            IWin32Window owner,
            string operation,
            Exception error,
            bool leftToRight)
        {
            // The error is logged under "FileOutputIssue:" plus the operation, or "Unknown" when
            // it is null, and the returned support code is shown to the user. The operation also
            // serves as the title, with a generic title when it is null.
            string supportCode = AppDiagnostics.Log("FileOutputIssue:" + (operation ?? "Unknown"), error);
            string title = operation ?? "تعذر إكمال العملية";
            Show(owner,
                BuildFileOutputIssueMessage(error, supportCode, leftToRight),
                leftToRight ? UiLanguageCatalog.Translate(title) : title,
                MessageBoxButtons.OK,
                MessageBoxIcon.Exclamation,
                MessageBoxDefaultButton.Button1,
                leftToRight);
        }

        internal static string BuildFileOutputIssueMessage(
            Exception error,
            string supportCode,
            bool leftToRight)
        {
            string hint = FileOutputHint(error);
            // Translation is applied to the hint and to the format template before formatting, so
            // the support code itself is never passed through Translate.
            return (leftToRight ? UiLanguageCatalog.Translate(hint) : hint)
                + "\n\n"
                + string.Format(
                    leftToRight
                        ? UiLanguageCatalog.Translate("إذا تكرر الأمر، أرسل رمز الدعم إلى مسؤول النظام: {0}")
                        : "إذا تكرر الأمر، أرسل رمز الدعم إلى مسؤول النظام: {0}",
                    supportCode);
        }

        private static string FileOutputHint(Exception error)
        {
            // Checks the error and up to seven inner exceptions, depths 0 to 7, and returns the
            // first hint that matches. The path, directory and drive cases come before the general
            // IOException test, since those exception types derive from IOException.
            for (int depth = 0; error != null && depth < 8; depth++, error = error.InnerException)
            {
                if (error is System.IO.PathTooLongException)
                {
                    return "اسم الملف أو مساره أطول من المسموح. اختر اسمًا أقصر داخل مجلد قريب.";
                }
                if (error is System.IO.DirectoryNotFoundException || error is System.IO.DriveNotFoundException)
                {
                    return "المجلد أو القرص المختار غير متاح. تحقق من الاتصال أو اختر مجلدًا آخر.";
                }
                if (error is System.UnauthorizedAccessException)
                {
                    return "تعذر الكتابة في المجلد المختار. اختر مجلدًا يمكنك الحفظ فيه أو اسم ملف آخر.";
                }
                if (error is System.IO.IOException)
                {
                    // The low 16 bits of HResult are compared against two pairs of codes. For
                    // example, an HResult whose low word is 0x0020 masks to 32 and picks the first
                    // hint. An IOException that matches neither pair continues to its inner
                    // exception.
                    int win32 = error.HResult & 0xffff;
                    if (win32 == 32 || win32 == 33)
                    {
                        return "تعذر حفظ الملف لأنه مستخدم في برنامج آخر. أغلقه في Excel أو قارئ PDF، أو اختر اسمًا آخر، ثم أعد المحاولة.";
                    }
                    if (win32 == 112 || win32 == 39)
                    {
                        return "المساحة المتاحة لا تكفي لحفظ الملف. وفر مساحة أو اختر قرصًا آخر.";
                    }
                }
            }
            // Used when nothing in the examined chain matches, or when the error is null.
            return "تعذر تأكيد حفظ الملف. تحقق من الملف والمسار قبل إعادة المحاولة.";
        }

        internal static bool ConfirmDelete(
            IWin32Window owner,
            string text,
            string caption)
        {
            // Returns true only for Yes. No is the default button, and an unavailable owner also
            // yields No, so a deletion is never confirmed without an explicit Yes.
            return Show(owner,
                       text,
                       caption,
                       MessageBoxButtons.YesNo,
                       MessageBoxIcon.Exclamation,
                       MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        internal static DialogResult DismissResult(MessageBoxButtons buttons)
        {
            // Maps each button set to its non-committing answer: No for YesNo, Cancel wherever a
            // Cancel button exists, Abort for AbortRetryIgnore, and OK for OK alone or any other
            // value.
            switch (buttons)
            {
                case MessageBoxButtons.YesNo:
                    return DialogResult.No;
                case MessageBoxButtons.OKCancel:
                case MessageBoxButtons.YesNoCancel:
                case MessageBoxButtons.RetryCancel:
                    return DialogResult.Cancel;
                case MessageBoxButtons.AbortRetryIgnore:
                    return DialogResult.Abort;
                default:
                    return DialogResult.OK;
            }
        }

        private static MessageBoxDefaultButton DefaultButton(MessageBoxButtons buttons)
        {
            // OKCancel, YesNo and RetryCancel default to their second button, YesNoCancel to
            // Cancel as the third, and every other set to the first button.
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel:
                case MessageBoxButtons.YesNo:
                case MessageBoxButtons.RetryCancel:
                    return MessageBoxDefaultButton.Button2;
                case MessageBoxButtons.YesNoCancel:
                    return MessageBoxDefaultButton.Button3;
                default:
                    return MessageBoxDefaultButton.Button1;
            }
        }
    }
}
