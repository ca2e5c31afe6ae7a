/*
 * Implemented by types that expose a SalesShortcutProfile as shortcut hints.
 */
namespace telvitia
{
    interface ICommerceShortcutHints
    {
        SalesShortcutProfile ShortcutHints { get; }
    }
}
