/*
 * Enumerates the icons the UI can ask for, each with a fixed integer value; buttons pass one of
 * these to OutlinedIcons.Svg to get their SVG glyph.
 */
namespace telvitia
{
    enum AppIcon
    {
        Save = 0,
        Search = 1,
        Print = 2,
        Sale = 3,
        Settings = 4,
        Medicine = 5,
        Dashboard = 6,
        Currency = 7,
        Language = 8,
        Compliance = 9,
        Database = 10,
        Report = 11,
        Back = 12,
        Forward = 13,
        Close = 14,
        Confirm = 15,
        Delete = 16,
        Add = 17,
        Refresh = 18,
        Dark = 19,
        Light = 20,
        User = 21,
        Logout = 22,
        Fullscreen = 23,
        FullscreenExit = 24
    }
}
