/*
 * Parameterless, void-returning callback type named for save actions.
 */
namespace RalvoVo
{
    public delegate void SaveFunction();
}
