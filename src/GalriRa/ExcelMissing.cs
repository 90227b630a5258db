/*
 * Singleton marker object; its private constructor leaves Value the only instance.
 */
namespace GalriRa
{
    public class ExcelMissing
    {
        ExcelMissing()
        {
        }

        public static readonly ExcelMissing Value = new ExcelMissing();
    }

}
