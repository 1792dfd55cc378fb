// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne.Common.Utils): unit conversion. Not the host's code; it only lets the library run here.
namespace Kingdee.BOS.NotePrinting.ReportOne.Common.Utils
{
    public static class Util
    {
        /// <summary>Screen pixels (96 per inch) to tenths of a millimetre.</summary>
        public static int pixel2Lom(int pixel) => (int)System.Math.Round(pixel * 254 / 96.0);

        /// <summary>Tenths of a millimetre to screen pixels (96 per inch).</summary>
        public static int lom2Pixel(int lom) => (int)System.Math.Round(lom * 96 / 254.0);
    }
}
