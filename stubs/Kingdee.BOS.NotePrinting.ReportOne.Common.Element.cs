// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne.Common.Element): print objects. Not the host's code; it only lets the library run here.
using System.Collections;
using Kingdee.BOS.NotePrinting.KDF.Style;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Data;

namespace Kingdee.BOS.NotePrinting.ReportOne.Common.Element
{
    public interface IElement
    {
        StyleAttributes GetStyleAttribute();
    }

    public abstract class AbstractReportObject : IElement
    {
        public int X { get; set; }
        public int Y { get; set; }
        public StyleAttributes Style { get; set; } = new ShareStyleAttributes();

        public int getX() => X;
        public int getY() => Y;
        public StyleAttributes GetStyleAttribute() => Style;
    }

    public abstract class AbstractR1PrintObjectWidthData : AbstractReportObject
    {
        private readonly BindField _bindField = new BindField();

        public BindField GetBindField() => _bindField;
    }

    public interface IContainer
    {
        IList getChildren();
        int getChildrenCount();
    }
}
