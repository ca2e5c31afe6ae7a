// ControlDpi: the DPI of a control's device, read through one place because Mono's WinForms has
// no Control.DeviceDpi.
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace telvitia
{
    internal static class ControlDpi
    {
        // Set once the property is found missing, so later calls skip the exception.
        private static bool deviceDpiMissing;

        /// <summary>
        /// Control.DeviceDpi where the framework has it (.NET Framework 4.7+ on Windows); 96 under
        /// Mono, whose WinForms lacks the property and does no per-monitor scaling of its own.
        /// </summary>
        internal static int Of(Control control)
        {
            if (!deviceDpiMissing)
            {
                try
                {
                    return Read(control);
                }
                catch (MissingMethodException)
                {
                    deviceDpiMissing = true;
                }
            }

            return 96;
        }

        /// <summary>
        /// Form.DpiChanged where the framework has it; under Mono the event and its handler type
        /// are missing, and there is no DPI change to follow.
        /// </summary>
        internal static void WhenChanged(Form form, EventHandler handler)
        {
            try
            {
                Subscribe(form, handler);
            }
            catch (TypeLoadException)
            {
            }
            catch (MissingMemberException)
            {
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Subscribe(Form form, EventHandler handler)
        {
            form.DpiChanged += (sender, args) => handler(sender, args);
        }

        // Kept out of line: the missing method is reported when the caller is JIT-compiled, so
        // only a separate method lets Of catch it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Read(Control control)
        {
            return control.DeviceDpi;
        }
    }
}
