/*
 * Lists locales, each with a hexadecimal identifier value; None is zero.
 */
namespace Kingdee.BOS.ExcelPrint.Core.Export.Template
{
    public enum Locale
    {

        None = 0, // (0x00000000)
        CN = 0x0804,
        HK = 0x0C04,
        US = 0x0409
    }

}
