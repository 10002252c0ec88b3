/*
 * macOS implementation registered with the Xamarin.Forms DependencyService that returns the
 * current user's documents folder path.
 */
using System;
using RalvoVo.DependencyServices;
using Xamarin.Forms;

[assembly: Dependency(typeof(RalvoVo.DependencyServices.MacOSFolderPath))]
namespace RalvoVo.DependencyServices
{
    public class MacOSFolderPath : IDeviceFolderPath 
    {
        public string GetDeviceFolderPath() 
        {
            // Starts empty, so if the lookup throws, the caller gets an empty string instead of an
            // exception.
            string folder = string.Empty;
            try
            {
                folder =Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            catch
            {

            }
            return folder;
        }
    }
}
