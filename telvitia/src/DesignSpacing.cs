/*
 * Holds the fixed pixel spacing steps as compile-time constants; each value equals the number in
 * its name, from 4 up to 26.
 */
namespace telvitia
{
    static class DesignSpacing
    {
        internal const int Space4 = 4;
        internal const int Space6 = 6;
        internal const int Space8 = 8;
        internal const int Space10 = 10;
        internal const int Space12 = 12;
        internal const int Space14 = 14;
        internal const int Space16 = 16;
        internal const int Space18 = 18;
        internal const int Space20 = 20;
        internal const int Space22 = 22;
        internal const int Space26 = 26;
    }
}
