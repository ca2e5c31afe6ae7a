// NativeEntryPoint: whether a user32/gdi32 import binds, asked once by each caller, because Mono's
// stand-ins for those libraries lack most of their entry points.
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace telvitia
{
    internal static class NativeEntryPoint
    {
        /// <summary>
        /// True where the named static extern of owner binds (Windows); false where its library or
        /// entry point is missing (Mono), so the caller takes the same value from the managed window.
        /// </summary>
        internal static bool Exists(Type owner, string name)
        {
            try
            {
                Marshal.Prelink(owner.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
                return true;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
        }
    }
}
