/*
 * Maps an ExcelError value to a COM error object, so a managed result reaches COM callers as an
 * error variant rather than a plain number.
 */
using System.Runtime.InteropServices;

namespace GalriRa {
    public static class ExcelErrorUtil {

        public static object ToComError(ExcelError excelError)
        {
            int errorCode;

            switch (excelError)
            {
                // The unchecked cast keeps each hex literal, which is above int.MaxValue, as its
                // negative int bit pattern.
                case ExcelError.ExcelErrorNull: errorCode = unchecked((int)0x800A07D0); break;
                case ExcelError.ExcelErrorDiv0: errorCode = unchecked((int)0x800A07D7); break;
                case ExcelError.ExcelErrorRef: errorCode = unchecked((int)0x800A07E7); break;
                case ExcelError.ExcelErrorName: errorCode = unchecked((int)0x800A07ED); break;
                case ExcelError.ExcelErrorNum: errorCode = unchecked((int)0x800A07F4); break;
                case ExcelError.ExcelErrorNA: errorCode = unchecked((int)0x800A07FA); break;
                // Value, GettingData and any unlisted member fall through to one shared code.
                case ExcelError.ExcelErrorValue:
                case ExcelError.ExcelErrorGettingData:
                default: errorCode = unchecked((int)0x800A07DF); break;
            }

            return new ErrorWrapper(errorCode);
        }
    }
}
