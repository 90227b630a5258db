/*
 * Excel cell error kinds as short values, passed to ExcelErrorUtil.ToComError by RTDServer.
 */
namespace GalriRa
{
    public enum ExcelError : short
    {
        ExcelErrorNull = 0,
        ExcelErrorDiv0 = 7,
        ExcelErrorValue = 15,
        ExcelErrorRef = 23,
        ExcelErrorName = 29,
        ExcelErrorNum = 36,
        ExcelErrorNA = 42,
        ExcelErrorGettingData = 43
    }
}
