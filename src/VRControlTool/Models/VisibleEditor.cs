/*
 * Three choices of editor: Menu, Flag or Image.
 */
namespace galsaRen
{
    public enum VisibleEditor
    {
        Menu,
        Flag,
        Image,
    }
}
