/*
 * Names the number display styles an export can apply; None is zero and the rest count upward.
 */
namespace Kingdee.BOS.ExcelPrint.Core.Export.DataHandler
{
    public enum NumStyle
    {
        None = 0,
        DBNum1,
        DBNum2,
        Dollar,
        RMB,
        RMBDZ,
        RMBYDZ,
        DBNum11,
        DBNum12,
        DBNum13,
        DBNum14,
        ENG_Cents2,
        ENG_Dollars,
        ENG_Point,
        ENG_Fraction,
        N1031
    }
}
