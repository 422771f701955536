// Stand-in for the GIS host library's DataSourcesGDB namespace. No geodatabase server can be
// reached here, so opening a connection file always fails.
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.DataSourcesGDB
{
    public class SdeWorkspaceFactoryClass : IWorkspaceFactory2
    {
        public IWorkspace OpenFromFile(string fileName, int hWnd)
        {
            throw new COMException("No geodatabase server can be reached for connection file " + fileName);
        }
    }
}
