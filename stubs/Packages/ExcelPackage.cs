// Stands in for OfficeOpenXml (EPPlus 5): only the licence setting.
namespace OfficeOpenXml
{
    public enum LicenseContext
    {
        NonCommercial,
        Commercial
    }

    public static class ExcelPackage
    {
        public static LicenseContext? LicenseContext { get; set; }
    }
}
