/*
 * Contract through which shared code asks the platform for a folder path.
 */
namespace RalvoVo.DependencyServices
{
    public interface IDeviceFolderPath 
    {
        string GetDeviceFolderPath ();
    }
}
