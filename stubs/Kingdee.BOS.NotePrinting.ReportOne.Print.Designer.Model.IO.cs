// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Model.IO): the reader of the plain note-template XML the README describes. Not the host's code; it only lets the library run here.
using System;
using System.Linq;
using System.Xml;
using Kingdee.BOS.NotePrinting.KDF.Style;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Data;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid.Biz;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid.Group;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Model;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Model.IO;
using Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Element;
using Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Element.Grid.DataGrid;
using Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Element.Grid.LayoutGrid;
using BusinessInfo = Kingdee.BOS.Core.Metadata.BusinessInfo;

namespace Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Model.IO
{
    public class NoteDataXmlTrans
    {
        /// <summary>The form's BusinessInfo that bound fields resolve against.</summary>
        public object ObjectSelector { get; set; }
    }

    public class R1PrintXmlReader : IR1XmlReader
    {
        private XmlTransChain _chain;

        public void SetXmlTransChain(XmlTransChain chain) => _chain = chain;

        public ReportModel FromXml(XmlElement element, NoteDataXmlTrans trans)
        {
            var info = trans?.ObjectSelector as BusinessInfo;
            var page = new R1Page();
            foreach (var child in element.ChildNodes.OfType<XmlElement>())
            {
                var obj = ReadObject(child, info);
                if (obj != null) page.Children.Add(obj);
            }
            return new ReportModel(page);
        }

        private AbstractReportObject ReadObject(XmlElement e, BusinessInfo info)
        {
            AbstractReportObject obj;
            switch (e.Name)
            {
                case "Text":
                    var text = new TextObject();
                    text.setText(e.GetAttribute("text"));
                    obj = text;
                    break;
                case "Picture":
                    obj = new PictureObject { ImageContent = e.HasAttribute("image") ? Convert.FromBase64String(e.GetAttribute("image")) : null };
                    break;
                case "Barcode":
                    obj = new BarcodeObject
                    {
                        Text = Attr(e, "text"),
                        EncodeType = Attr(e, "encode"),
                        IsNewType = e.GetAttribute("newType") == "true"
                    };
                    break;
                case "LayoutGrid":
                    obj = ReadRows(new LayoutGrid(), e, info);
                    break;
                case "DataGrid":
                    obj = ReadRows(new DataGrid(), e, info);
                    break;
                case "Signature":
                    obj = new ESignatureObject();
                    break;
                case "Layer":
                    obj = new LayerObject();
                    break;
                default:
                    return null;
            }
            obj.X = ToInt(e.GetAttribute("x"));
            obj.Y = ToInt(e.GetAttribute("y"));
            obj.Style = new ShareStyleAttributes(Attr(e, "lang"));
            if (obj is AbstractR1PrintObjectWidthData data)
            {
                var field = BindField(e, info);
                if (field != null) data.GetBindField().SetField(field);
            }
            return obj;
        }

        private AbstractGrid ReadRows(AbstractGrid grid, XmlElement e, BusinessInfo info)
        {
            foreach (var r in e.ChildNodes.OfType<XmlElement>().Where(n => n.Name == "Row"))
            {
                AbstractRow row;
                switch (r.GetAttribute("type"))
                {
                    case "detail":
                        row = new DataGridDetailRow();
                        break;
                    case "group":
                        row = new DataGridGroupRow(new DataGridGroup(ToInt(r.GetAttribute("accordingType") == "" ? "1" : r.GetAttribute("accordingType")), r.GetAttribute("according")));
                        break;
                    default:
                        row = grid is LayoutGrid ? (AbstractRow)new LayoutGridRow() : new DataGridNormalRow();
                        break;
                }
                foreach (var c in r.ChildNodes.OfType<XmlElement>().Where(n => n.Name == "Cell"))
                {
                    var cell = new GridCell();
                    foreach (var child in c.ChildNodes.OfType<XmlElement>())
                    {
                        var obj = ReadObject(child, info);
                        if (obj != null) cell.Children.Add(obj);
                    }
                    if (cell.Children.Count == 0)
                    {
                        cell.Value = c.GetAttribute("stat") == "true" ? new StatField() : (object)BindField(c, info) ?? c.GetAttribute("text");
                    }
                    row.Cells.Add(cell);
                }
                grid.Rows.Add(row);
            }
            return grid;
        }

        /// <summary>The field named in the field attribute: a field key of the form, with a property after a dot.</summary>
        private static Field BindField(XmlElement e, BusinessInfo info)
        {
            var name = Attr(e, "field");
            return name == null ? null : new Field(name);
        }

        private static string Attr(XmlElement e, string name) => e.HasAttribute(name) ? e.GetAttribute(name) : null;

        private static int ToInt(string value) => int.TryParse(value, out var i) ? i : 0;
    }
}
