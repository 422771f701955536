// Stand-in for the GIS host library's esriSystem namespace. The host program and its licence
// manager cannot be had here, so no product code is ever licensed.
namespace ESRI.ArcGIS.esriSystem
{
    public enum esriLicenseProductCode
    {
        esriLicenseProductCodeArcEditor,
        esriLicenseProductCodeEngineGeoDB
    }

    public enum esriLicenseStatus
    {
        esriLicenseAvailable,
        esriLicenseNotLicensed
    }

    public interface IAoInitialize
    {
        void Initialize(esriLicenseProductCode productCode);
        esriLicenseStatus IsProductCodeAvailable(esriLicenseProductCode productCode);
    }

    /// <summary>
    /// Always refuses: without the host program no licence is available.
    /// </summary>
    public class AoInitializeClass : IAoInitialize
    {
        public void Initialize(esriLicenseProductCode productCode)
        {
        }

        public esriLicenseStatus IsProductCodeAvailable(esriLicenseProductCode productCode)
        {
            return esriLicenseStatus.esriLicenseNotLicensed;
        }
    }
}
