/*
 * Adds helpers to ReportOutputType: IsImageType is true only for JPEG, PNG, TIFF and BMP, and
 * FileExtension lower-cases the enum name, so PNG gives 'png'.
 */
namespace LANRAVO.SSRS.Reports
{
    public static class ReportOutputTypeExtensions
    {
        public static bool IsImageType(this ReportOutputType type)
        {
            return type == ReportOutputType.JPEG ||
                   type == ReportOutputType.PNG ||
                   type == ReportOutputType.TIFF ||
                   type == ReportOutputType.BMP;
        }

        public static string FileExtension(this ReportOutputType type)
        {
            return type.ToString().ToLower();
        }
    }
}
