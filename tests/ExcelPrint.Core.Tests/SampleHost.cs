/*
 * Provides the host's side of printing for the tests. It builds a Context with its own store and
 * registers two forms there: a customer form and a sales order with a head, an entry and a
 * sub-entry. AddBill puts bills into that store, and Template registers generated template bytes
 * under an id. Templates then fetches those bytes back through HostService, in the collection
 * shape FillBillDataToTemplate takes. The static helpers read output bytes with NPOI and flatten
 * cells and shapes to text for assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceFacade.KDServiceClient.ExcelPrint;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ExcelPrint.Core.Tests
{
    /// <summary>
    /// Does the host's part for the tests: a session, a customer form, a sales order form with a head,
    /// an entry and a sub-entry, and bills in the host's store.
    /// </summary>
    public class SampleHost
    {
        public const string FormId = "SAL_Order";
        /// <summary>
        /// A single Context per host, whose Store holds the forms, bills and templates that every
        /// other member reads and writes.
        /// </summary>
        public Context Ctx { get; } = new Context { UserName = "tester", UserId = 7, CurrentOrganizationInfo = new OrganizationInfo { Id = 1, Name = "Head Office" } };
        public FormMetadata Order { get; }
        public BusinessInfo Customer { get; }

        public SampleHost()
        {
            // Each host gets a new data center id, so two hosts never share that value.
            Ctx.DataCenterId = Guid.NewGuid().ToString("N");
            // ClientSession.Context is static, so each new SampleHost replaces it and the host
            // built most recently is the current one.
            ClientSession.Context = Ctx;
            Customer = new BusinessInfo(new Form { Id = "BD_Customer" });
            Customer.Add(new HeadEntity { Key = "FBillHead", Name = new LocaleValue("Customer") });
            Customer.Add(new Field("FNumber") { EntityKey = "FBillHead", Name = new LocaleValue("Number") });
            Customer.Add(new Field("FName") { EntityKey = "FBillHead", Name = new LocaleValue("Name") });
            Ctx.Store.AddForm(new FormMetadata { Id = "BD_Customer", Name = new LocaleValue("Customer"), BusinessInfo = Customer, ModelTypeId = 400 });

            // BillNoFieldKey is what lets PrintTests name sheets after bill numbers; one test sets
            // it to null to turn that off.
            var info = new BusinessInfo(new Form { Id = FormId }) { BillNoFieldKey = "FBillNo" };
            info.Add(new HeadEntity { Key = "FBillHead", Name = new LocaleValue("Head"), TableName = "T_SAL_ORDER" });
            info.Add(new EntryEntity { Key = "FEntity", Name = new LocaleValue("Lines"), TableName = "T_SAL_ORDEREntry", SeqFieldKey = "FSeq", EntryPkFieldName = "FEntryID" });
            info.Add(new SubEntryEntity { Key = "FSubEntity", Name = new LocaleValue("Deliveries"), ParentEntityKey = "FEntity", SeqFieldKey = "FSubSeq", EntryPkFieldName = "FDetailID" });
            info.Add(new Field("FBillNo") { EntityKey = "FBillHead", Name = new LocaleValue("Bill No") });
            info.Add(new DateField("FDate") { EntityKey = "FBillHead", Name = new LocaleValue("Date") });
            // The customer field points at the customer form and displays FName, which is why the
            // printed head shows "Acme" rather than an id.
            info.Add(new BaseDataField("FCustId") { EntityKey = "FBillHead", Name = new LocaleValue("Customer"), LookUpObject = new LookUpObject("BD_Customer", Customer), SrcDisplayFieldName = "FName", NameProperty = new BaseDataProperty("FName"), NumberProperty = new BaseDataProperty("FNumber") });
            info.Add(new Field("FMaterial") { EntityKey = "FEntity", Name = new LocaleValue("Material") });
            info.Add(new QtyField("FQty") { EntityKey = "FEntity", Name = new LocaleValue("Qty"), FieldScale = 0 });
            info.Add(new DecimalField("FPrice") { EntityKey = "FEntity", Name = new LocaleValue("Price") });
            // The delivery date belongs to the sub-entry, which has no appearance in the layout
            // below.
            info.Add(new DateField("FDeliveryDate") { EntityKey = "FSubEntity", Name = new LocaleValue("Delivery date") });
            Order = new FormMetadata { Id = FormId, Name = new LocaleValue("Sales order"), BusinessInfo = info, ModelTypeId = 100 };
            var layout = Order.LayoutInfo;
            // The head fields use Visible = 1 and are placed by Top and Left. The entry fields use
            // Visible = 2, and their Tabindex 1–3 gives the column order Material, Qty, Price.
            Appear(layout, "FBillNo", "FBillHead", 1, 10, 10);
            Appear(layout, "FDate", "FBillHead", 1, 10, 300);
            Appear(layout, "FCustId", "FBillHead", 1, 40, 10);
            layout.Add(new ControlAppearance("FEntity") { EntityKey = "FEntity", Tabindex = 1 });
            Appear(layout, "FMaterial", "FEntity", 2, 0, 0, 1);
            Appear(layout, "FQty", "FEntity", 2, 0, 0, 2);
            Appear(layout, "FPrice", "FEntity", 2, 0, 0, 3);
            Ctx.Store.AddForm(Order);
        }

        private static void Appear(LayoutInfo layout, string key, string entity, int visible, int top, int left, int tab = 0)
        {
            // The caption is the key without its first character, so "FQty" becomes "Qty".
            layout.Add(new FieldAppearance(key) { EntityKey = entity, Caption = new LocaleValue(key.Substring(1)), Visible = visible, Container = "FTab", Top = top, Left = left, Tabindex = tab });
        }

        /// <summary>A bill with one line per (material, qty, price).</summary>
        public DynamicObject AddBill(long id, string billNo, string customer, params (string material, int qty, decimal price)[] lines)
        {
            // Entry rows are created from the entry's own dynamic type, which differs from the
            // bill's head type.
            var type = Order.BusinessInfo.GetDynamicObjectType();
            var bill = new DynamicObject(type);
            bill["Id"] = id;
            bill["FBillNo"] = billNo;
            bill["FDate"] = new DateTime(2026, 12, 1);
            var cust = new DynamicObject(Customer.GetDynamicObjectType());
            // The customer id is offset from the bill id, so bill 1 gets customer 901 with number
            // "C1".
            cust["Id"] = 900 + id;
            cust["FNumber"] = "C" + id;
            cust["FName"] = customer;
            bill["FCustId"] = cust;
            // The customer id is stored next to the customer object under the "_Id" suffix of the
            // field key.
            bill["FCustId_Id"] = cust["Id"];
            var rows = (DynamicObjectCollection)bill["FEntity"];
            int seq = 0;
            foreach (var line in lines)
            {
                var row = new DynamicObject(Order.BusinessInfo.GetEntity("FEntity").DynamicObjectType);
                // Line ids combine bill and sequence: bill 1's lines get ids 101 and 102, with Seq
                // 1 and 2.
                row["Id"] = id * 100 + (++seq);
                row["Seq"] = seq;
                row["FMaterial"] = line.material;
                // The int quantity is stored as a decimal, the type used for FPrice and by
                // ReportTests' FQty column.
                row["FQty"] = (decimal)line.qty;
                row["FPrice"] = line.price;
                rows.Add(row);
            }
            Ctx.Store.AddBill(FormId, bill);
            return bill;
        }

        /// <summary>The template CreateTemplate makes for the order form, registered in the store.</summary>
        public byte[] Template(string id = "T1", Action<IWorkbook> edit = null)
        {
            // The template is generated from the order metadata, so it must be created after all
            // fields and appearances are added.
            var bytes = Kingdee.BOS.ExcelPrint.Core.ExcelPrintUtils.CreateTemplate(Ctx, Order);
            if (edit != null)
            {
                // An edit round-trips through an NPOI workbook: the bytes are read, edited, then
                // written back to new bytes.
                var wb = Read(bytes);
                edit(wb);
                using (var ms = new MemoryStream())
                {
                    wb.Write(ms);
                    bytes = ms.ToArray();
                }
            }
            // Registers the bytes under the id as (id + ".xlsx", bytes), replacing any earlier
            // template with the same id.
            Ctx.Store.Templates[id] = Tuple.Create(id + ".xlsx", bytes);
            return bytes;
        }

        public DynamicObjectCollection Templates(params string[] ids) =>
            new Kingdee.BOS.Contracts.HostService().GetExcelTemplate(Ctx, new List<string>(ids));

        /// <summary>The text of every shape on a sheet (text boxes, the watermark).</summary>
        public static List<string> ShapeTexts(ISheet sheet)
        {
            // Returns an empty list when the sheet has no drawing. Shapes that are not
            // XSSFSimpleShape are skipped.
            var drawing = ((XSSFSheet)sheet).GetDrawingPatriarch();
            var texts = new List<string>();
            if (drawing != null)
            {
                foreach (var shape in drawing.GetShapes())
                {
                    if (shape is XSSFSimpleShape simple) texts.Add(simple.Text);
                }
            }
            return texts;
        }

        /// <summary>Sets a cell's text, creating the row and cell.</summary>
        public static void Set(ISheet sheet, int row, int col, string value)
        {
            // Missing rows and cells are created, so the helper works on blank template sheets.
            var r = sheet.GetRow(row) ?? sheet.CreateRow(row);
            (r.GetCell(col) ?? r.CreateCell(col)).SetCellValue(value);
        }

        /// <summary>An entry filter on the template's EntryFilters sheet.</summary>
        public static Action<IWorkbook> Filter(string filter) => wb => Set(wb.GetSheet("EntryFilters"), 1, 1, filter);

        /// <summary>The texts of every sheet, for comparing whole workbooks.</summary>
        public static string AllTexts(byte[] bytes)
        {
            var wb = Read(bytes);
            var all = new List<string>();
            for (int i = 0; i < wb.NumberOfSheets; i++)
            {
                // Each sheet name goes in ahead of its texts, so comparing two outputs also
                // compares sheet names and their order.
                all.Add(wb.GetSheetName(i));
                all.AddRange(Texts(wb.GetSheetAt(i)));
            }
            return string.Join("|", all);
        }

        public static IWorkbook Read(byte[] bytes) => new XSSFWorkbook(new MemoryStream(bytes));

        /// <summary>Every non-empty cell text of a sheet, row by row.</summary>
        public static List<string> Texts(ISheet sheet)
        {
            var texts = new List<string>();
            for (int r = 0; r <= sheet.LastRowNum; r++)
            {
                var row = sheet.GetRow(r);
                if (row == null) continue;
                foreach (var cell in row.Cells)
                {
                    // Numeric cells use the double's own text, so 3 reads "3" and 1.5 reads "1.5".
                    // Blank and whitespace-only texts are skipped.
                    var text = cell.CellType == CellType.Numeric ? cell.NumericCellValue.ToString() : cell.ToString();
                    if (!string.IsNullOrWhiteSpace(text)) texts.Add(text);
                }
            }
            return texts;
        }
    }
}
