/*
 * Three home workspace layouts, Basic, Full and Custom, with fixed values.
 */
namespace telvitia
{
    enum HomeWorkspaceMode
    {
        Basic = 0,
        Full = 1,
        Custom = 2
    }
}
