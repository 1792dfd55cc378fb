// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Element): the print objects of a page. Not the host's code; it only lets the library run here.
using System.Collections;
using System.Collections.Generic;
using Kingdee.BOS.NotePrinting.KDF.Style;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid.CellValue;

namespace Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Element
{
    public class BarcodeObject : AbstractR1PrintObjectWidthData
    {
        private int _widthLom;
        private int _heightLom;

        public bool IsNewType { get; set; }
        public string EncodeType { get; set; }
        public string Text { get; set; }
        public string ModeSizeTpye { get; set; }
        public int DPI { get; set; } = 96;
        public BarcodeDataMatrix DataMatrix { get; } = new BarcodeDataMatrix();

        public StyleAttributes GetNotNullSA()
        {
            if (Style == null) Style = new ShareStyleAttributes();
            return Style;
        }

        public int getWidthLom() => _widthLom;
        public int getHeightLom() => _heightLom;
        public void setWidthLom(int lom) => _widthLom = lom;
        public void setHeightLom(int lom) => _heightLom = lom;
    }

    public class BarcodeDataMatrix
    {
        public string DataMatrixFormat { get; set; }
        public string Size { get; set; }
    }

    public abstract class AbstractTextObject : AbstractR1PrintObjectWidthData
    {
        private string _text;

        public string getText() => _text;
        public void setText(string text) => _text = text;
    }

    public class TextObject : AbstractTextObject
    {
    }

    public class PictureObject : AbstractR1PrintObjectWidthData
    {
        /// <summary>The picture itself (image bytes) when it is bound to no field.</summary>
        public object ImageContent { get; set; }
        public object getImageContent() => ImageContent;
    }

    public class ESignatureObject : AbstractReportObject
    {
    }

    public class LayerObject : AbstractReportObject
    {
    }

    /// <summary>The page: its print objects.</summary>
    public class R1Page : AbstractReportObject, IR1Page, IContainer
    {
        public List<AbstractReportObject> Children { get; } = new List<AbstractReportObject>();
        public IList getChildren() => Children;
        public int getChildrenCount() => Children.Count;
    }

    /// <summary>A grid cell: a value (text or bound field), or print objects inside it.</summary>
    public class GridCell : ICellValueSupported, IContainer
    {
        public object Value { get; set; }
        public List<AbstractReportObject> Children { get; } = new List<AbstractReportObject>();
        public object getValue() => Value;
        public IList getChildren() => Children;
        public int getChildrenCount() => Children.Count;
    }
}
