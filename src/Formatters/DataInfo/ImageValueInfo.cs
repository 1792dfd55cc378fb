/*
 * An image cell value whose picture bytes sit in the inherited Value. GetValue returns those
 * bytes, or null when Value holds anything else, and the base text conversion renders byte arrays
 * as empty text.
 */
namespace Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo
{
    public class ImageValueInfo : CellValueInfo
    {
        // 是否进行Image压缩
        public bool Compress { get; set; }

        // 图片是否撑开单元格
        public bool FillCell { get; set; }

        public byte[] GetValue()
        {
            if (this.Value != null && this.Value is byte[])
            {
                return (byte[])this.Value;
            }
            else
            {
                return null;
            }
        }
    }
}
