/*
 * Sizes WinForms test forms off-screen and verifies the size the native window actually took.
 * ResizeOuter targets the whole window size, while Resize turns a wanted client size into a frame
 * size through the form's non-public SizeFromClientSize and corrects that guess from the measured
 * borders on each retry. Both make up to three attempts, each restoring normal state, raising
 * MaximumSize, positioning, laying out and pumping messages, then comparing native rectangles with
 * the form's cached sizes. A message filter installed on the first resize swallows Escape key
 * messages, and Resize also attaches lifetime observers so a close or disposal during pumping
 * becomes a diagnostic exception.
 */
namespace telvitia;

using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal static class OwnedTestWindowViewport
{
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetWindowPos(
        IntPtr handle, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool GetClientRect(IntPtr handle, out NativeRect rectangle);
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool GetWindowRect(IntPtr handle, out NativeRect rectangle);
    /// <summary>
    /// False under Mono, whose user32 lacks GetClientRect and GetWindowRect and whose SetWindowPos
    /// only logs; there the form's Bounds are set and its Size and ClientSize read instead.
    /// </summary>
    static readonly bool NativeWindow =
        NativeEntryPoint.Exists(typeof(OwnedTestWindowViewport), nameof(GetClientRect));
    /// <summary>
    /// A non-public Form member looked up once; Resize invokes it to turn a wanted client size into
    /// the first frame size to request.
    /// </summary>
    static readonly MethodInfo FrameFromClient = typeof(Form).GetMethod(
        "SizeFromClientSize",
        System.Reflection.BindingFlags.Instance |
        System.Reflection.BindingFlags.NonPublic,
        null,
        [typeof(Size)],
        null)!;
    static readonly EscapeSuppressor EscapeFilter = new();
    /// <summary>
    /// Ensures the filter is added only once; nothing here removes it or resets the flag.
    /// </summary>
    static bool escapeFilterInstalled;

    internal static void ResizeOuter(Form form, Size requested)
    {
        EnsureEscapeSuppressed();
        // Forms shown in the taskbar are refused, so only owned test windows hidden from the
        // taskbar get moved and resized.
        if (form is null || form.IsDisposed || !form.IsHandleCreated ||
            form.ShowInTaskbar ||
            requested.Width <= 0 || requested.Height <= 0)
        {
            throw new InvalidOperationException(
                "Frame resize requires an owned, live offscreen test form.");
        }
        // A request below MinimumSize is refused up front, because the form's minimum would keep
        // the window from matching it.
        if (requested.Width < form.MinimumSize.Width ||
            requested.Height < form.MinimumSize.Height)
        {
            throw new InvalidOperationException(
                "Owned frame request is below the original minimum. " +
                $"Requested={requested}; minimum={form.MinimumSize}");
        }

        NativeRect actualClient = default;
        NativeRect actualWindow = default;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // Restoring Normal on each attempt keeps a minimized or maximized state from
            // overriding the requested bounds.
            form.WindowState = FormWindowState.Normal;
            // Lifts the cap to at least the request so a large size is not clamped; for example, a
            // 3000x2000 request on a system with a smaller track maximum gets a 3000x2000 cap.
            form.MaximumSize = new Size(
                Math.Max(requested.Width, SystemInformation.MaxWindowTrackSize.Width),
                Math.Max(requested.Height, SystemInformation.MaxWindowTrackSize.Height));
            // Both branches place the window at -20000,-20000, far from any visible screen area,
            // with the requested outer size.
            if (!NativeWindow)
                form.Bounds = new Rectangle(-20_000, -20_000, requested.Width, requested.Height);
            else if (!SetWindowPos(form.Handle, IntPtr.Zero,
                -20_000, -20_000, requested.Width, requested.Height, 0x0004 | 0x0010))
            {
                // The parameterless Win32Exception picks up the last Win32 error recorded by the
                // failed call.
                throw new System.ComponentModel.Win32Exception();
            }
            form.PerformLayout();
            // Pumping lets the move and resize messages be handled before measuring; it can also
            // run form handlers, including ones that close the form.
            Application.DoEvents();
            // Without the native calls, the form's own ClientSize and Size are packed into
            // rectangles at the origin, so the same width and height arithmetic applies.
            if (!NativeWindow)
                (actualClient, actualWindow) = (Rect(form.ClientSize), Rect(form.Size));
            else if (!GetClientRect(form.Handle, out actualClient) ||
                !GetWindowRect(form.Handle, out actualWindow))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            var client = new Size(
                actualClient.Right - actualClient.Left,
                actualClient.Bottom - actualClient.Top);
            var actual = new Size(
                actualWindow.Right - actualWindow.Left,
                actualWindow.Bottom - actualWindow.Top);
            // Success needs the native frame to equal the request, the cached Size to agree, the
            // cached ClientSize to match the native client, a non-empty client area and a
            // still-normal state.
            if (actual == requested && form.Size == requested &&
                form.ClientSize == client && client.Width > 0 &&
                client.Height > 0 &&
                form.WindowState == FormWindowState.Normal)
            {
                Console.WriteLine(
                    "PASS owned frame: " + form.GetType().Name +
                    "; requested=" + requested + "; actual=" + actual +
                    "; client=" + client + "; minimum=" + form.MinimumSize);
                return;
            }
        }
        // Reached after three failed attempts, and reports the last native and cached measurements
        // side by side.
        throw new InvalidOperationException(
            "Owned frame did not reach actual native size. " +
            "Requested=" + requested +
            "; actual=" + new Size(
                actualWindow.Right - actualWindow.Left,
                actualWindow.Bottom - actualWindow.Top) +
            "; cached=" + form.Size +
            "; client=" + new Size(
                actualClient.Right - actualClient.Left,
                actualClient.Bottom - actualClient.Top) +
            "; cachedClient=" + form.ClientSize +
            "; state=" + form.WindowState);
    }

    /// <summary>
    /// Returning true from PreFilterMessage stops the message from being dispatched; Swallowed
    /// counts how many were stopped.
    /// </summary>
    sealed class EscapeSuppressor : IMessageFilter
    {
        internal int Swallowed;

        public bool PreFilterMessage(ref Message message)
        {
            // Only the four listed message codes that carry Escape as wParam are swallowed; every
            // other message passes on.
            if ((message.Msg == 0x0100 || message.Msg == 0x0101 ||
                message.Msg == 0x0104 || message.Msg == 0x0105) &&
                message.WParam == (IntPtr)Keys.Escape)
            {
                Swallowed++;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Per-form record of Escape key events and close events, the last close reason and cancel
    /// flag, and the stack traces taken at closing and disposal.
    /// </summary>
    sealed class LifetimeObservation
    {
        internal int ClosingCount;
        internal int EscapeEvents;
        internal CloseReason Reason;
        internal bool Cancelled;
        internal string? ClosingStack;
        internal string? DisposalStack;
    }

    /// <summary>
    /// Keys forms weakly, so observation does not keep a form alive, and GetValue creates at most
    /// one record per form.
    /// </summary>
    static readonly ConditionalWeakTable<Form, LifetimeObservation> Lifetimes =
        new();

    static LifetimeObservation ObserveLifetime(Form form)
    {
        // Handlers are attached only when the form is first seen; later calls return the same
        // record without adding handlers again.
        return Lifetimes.GetValue(form, owned =>
        {
            var lifetime = new LifetimeObservation();
            owned.KeyDown += (_, args) =>
            {
                if (args.KeyCode == Keys.Escape) lifetime.EscapeEvents++;
            };
            owned.FormClosing += (_, args) =>
            {
                lifetime.ClosingCount++;
                lifetime.Reason = args.CloseReason;
                lifetime.Cancelled = args.Cancel;
                // Captures the call path that started the close, so a close triggered during
                // message pumping can be traced.
                lifetime.ClosingStack = Environment.StackTrace;
            };
            owned.Disposed += (_, _) =>
                lifetime.DisposalStack = Environment.StackTrace;
            return lifetime;
        });
    }

    internal static void ObserveForDiagnostics(Form form)
    {
        // Needs only a non-null form that is not in the taskbar, with no live handle, so
        // observation can be attached before the form is shown.
        if (form is null || form.ShowInTaskbar)
        {
            throw new InvalidOperationException(
                "Lifetime observation requires an owned offscreen test form.");
        }
        _ = ObserveLifetime(form);
    }

    /// <summary>
    /// Forms never observed get a fixed marker instead of counts.
    /// </summary>
    internal static string DescribeLifetime(Form form)
    {
        if (!Lifetimes.TryGetValue(form, out var lifetime))
            return "lifetime=unobserved";
        return "disposed=" + form.IsDisposed +
            "; disposing=" + form.Disposing +
            "; handle=" + form.IsHandleCreated +
            "; controls=" + form.Controls.Count +
            "; closing=" + lifetime.ClosingCount +
            "; reason=" + lifetime.Reason +
            "; cancelled=" + lifetime.Cancelled +
            "; escapeEvents=" + lifetime.EscapeEvents +
            "; closingStack=[" + lifetime.ClosingStack + "]" +
            "; disposalStack=[" + lifetime.DisposalStack + "].";
    }

    static void CheckLifetime(Form form, LifetimeObservation lifetime)
    {
        // Passes silently while the form is neither disposed nor disposing; otherwise it throws
        // with the recorded close details.
        if (!form.IsDisposed && !form.Disposing) return;
        throw new InvalidOperationException(
            "Owned viewport lifetime ended during message pumping: type=" +
            form.GetType().Name +
            "; closing=" + lifetime.ClosingCount +
            "; reason=" + lifetime.Reason +
            "; cancelled=" + lifetime.Cancelled +
            "; escapeEvents=" + lifetime.EscapeEvents +
            "; closingStack=[" + lifetime.ClosingStack + "]" +
            "; disposalStack=[" + lifetime.DisposalStack + "].");
    }

    internal static void Resize(Form form, Size requested)
    {
        EnsureEscapeSuppressed();
        if (form is null || form.IsDisposed || !form.IsHandleCreated ||
            form.ShowInTaskbar ||
            requested.Width <= 0 || requested.Height <= 0)
        {
            throw new InvalidOperationException(
                "Viewport resize requires an owned, live offscreen test form.");
        }
        // Attached before pumping, so a close during DoEvents is recorded.
        LifetimeObservation lifetime = ObserveLifetime(form);

        var frameRequest = (Size)FrameFromClient.Invoke(form, [requested])!;
        NativeRect actualClient = default, actualWindow = default;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            form.WindowState = FormWindowState.Normal;
            form.MaximumSize = new Size(
                Math.Max(frameRequest.Width, SystemInformation.MaxWindowTrackSize.Width),
                Math.Max(frameRequest.Height, SystemInformation.MaxWindowTrackSize.Height));
            if (!NativeWindow)
                form.Bounds = new Rectangle(-20_000, -20_000, frameRequest.Width, frameRequest.Height);
            else if (!SetWindowPos(form.Handle, IntPtr.Zero,
                -20_000, -20_000, frameRequest.Width, frameRequest.Height,
                0x0004 | 0x0010))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            form.PerformLayout();
            Application.DoEvents();
            // Checked right after pumping and before the native reads, so a form closed during
            // DoEvents fails with its close history.
            CheckLifetime(form, lifetime);
            if (!NativeWindow)
                (actualClient, actualWindow) = (Rect(form.ClientSize), Rect(form.Size));
            else if (!GetClientRect(form.Handle, out actualClient) ||
                !GetWindowRect(form.Handle, out actualWindow))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            var client = new Size(
                actualClient.Right - actualClient.Left,
                actualClient.Bottom - actualClient.Top);
            var frame = new Size(
                actualWindow.Right - actualWindow.Left,
                actualWindow.Bottom - actualWindow.Top);
            // Success needs the native and cached client areas to equal the request, the cached
            // frame to match the native frame, a frame at least as large as the client, and a
            // normal state.
            if (client == requested && form.ClientSize == requested &&
                form.Size == frame && frame.Width >= requested.Width &&
                frame.Height >= requested.Height &&
                form.WindowState == FormWindowState.Normal)
            {
                return;
            }
            // Adds the client shortfall to the measured frame; for example, a request of 800x600
            // that gave frame 816x639 with client 800x590 leads to a next request of 816x649.
            frameRequest = new Size(
                frame.Width + requested.Width - client.Width,
                frame.Height + requested.Height - client.Height);
        }
        throw new InvalidOperationException(
            "Owned viewport did not reach actual native client size " +
            requested + "; nativeClient=" + new Size(
                actualClient.Right - actualClient.Left,
                actualClient.Bottom - actualClient.Top) +
            "; nativeFrame=" + new Size(
                actualWindow.Right - actualWindow.Left,
                actualWindow.Bottom - actualWindow.Top) +
            "; cachedClient=" + form.ClientSize +
            "; cachedFrame=" + form.Size +
            "; minimum=" + form.MinimumSize +
            "; maximum=" + form.MaximumSize +
            "; state=" + form.WindowState);
    }

    /// <summary>
    /// Installs the filter once, on the first call to either resize method.
    /// </summary>
    static void EnsureEscapeSuppressed()
    {
        if (escapeFilterInstalled) return;
        escapeFilterInstalled = true;
        Application.AddMessageFilter(EscapeFilter);
    }

    /// <summary>
    /// Builds a rectangle at the origin, so Right and Bottom equal the width and height.
    /// </summary>
    static NativeRect Rect(Size size) => new() { Right = size.Width, Bottom = size.Height };

    /// <summary>
    /// Field order Left, Top, Right, Bottom matches the Win32 RECT layout that GetClientRect and
    /// GetWindowRect fill through their out parameter.
    /// </summary>
    struct NativeRect
    {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
    }
}
