/*
 * Singleton marker object; its private constructor leaves Value the only instance.
 */
namespace GalriRa
{
    public class ExcelEmpty
    {
        ExcelEmpty()
        {
        }

        public static readonly ExcelEmpty Value = new ExcelEmpty();
    }

}
