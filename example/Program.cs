/*
 * Runs the Excel-print library from the command line against sales orders held in memory. Main
 * splits the arguments into positional words and --options and puts a Context with a demo user and
 * organisation into ClientSession. It then builds the sales order form and its two base-data forms
 * (SetUpForm), loads bills from JSON into the Context's store (LoadBills) and stores each named
 * template file under its file name. The command picks one ExcelPrintUtils call and writes the
 * bytes it returns to the output file. The form must be registered before the bills are loaded,
 * because each bill object takes its shape from the form's BusinessInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.ExcelPrint.Core;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceFacade.KDServiceClient.ExcelPrint;
using Newtonsoft.Json.Linq;

namespace ExcelPrint.Example
{
    /// <summary>
    /// Plays the host: sets up a session, a sales order form and its bills in the stand-in host's
    /// store, then runs one library job per command.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Form id under which the sales order form and its bills are stored, and which every print
        /// call names.
        /// </summary>
        private const string FormId = "SAL_SaleOrder";
        /// <summary>
        /// Printed after every argument error, so it should match what the option parsing in Main
        /// accepts.
        /// </summary>
        private const string Usage = @"usage:
  template OUT.xlsx
  check TEMPLATE.xlsx
  print OUT.xlsx TEMPLATE.xlsx... --bills ID,ID [--merged] [--export] [--server] [--para KEY=VALUE]... [--select ENTRY=ID,ID]
  zip OUT.zip TEMPLATE.xlsx... --bills ID,ID [--name PATTERN]
  any command: [--data BILLS.json]";

        /// <summary>
        /// Returns 0 on success, check included. An ArgumentException prints its message and Usage
        /// and returns 2; any other exception prints its message on one line and returns 1.
        /// ArgumentExceptions raised further down, such as by ToDictionary on a duplicate key, also
        /// end with 2.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                var positional = new List<string>();
                var options = new Dictionary<string, List<string>>();
                // A word starting with -- is an option. merged, export and server are flags; every
                // other option takes the next word as its value. Example: "print out.xlsx t.xlsx
                // --bills 1,2 --merged" gives the positional words print, out.xlsx and t.xlsx,
                // bills ["1,2"] and merged []. Repeating an option appends another value.
                for (int i = 0; i < args.Length; i++)
                {
                    if (!args[i].StartsWith("--")) { positional.Add(args[i]); continue; }
                    var name = args[i].Substring(2);
                    // The key is added for flags too, so ContainsKey alone tells whether a flag
                    // was given.
                    if (!options.ContainsKey(name)) options[name] = new List<string>();
                    if (name != "merged" && name != "export" && name != "server")
                    {
                        if (i + 1 >= args.Length) throw new ArgumentException("--" + name + " needs a value");
                        options[name].Add(args[++i]);
                    }
                }
                if (positional.Count < 2) throw new ArgumentException("a command and a file are needed");

                var ctx = new Context { UserName = "demo", UserId = 1, CurrentOrganizationInfo = new OrganizationInfo { Id = 1, Name = "Head Office" } };
                ClientSession.Context = ctx;
                var form = SetUpForm(ctx);
                // Bills are read for every command, template and check included, so the --data
                // file, or bills.json beside the executable, must exist and parse. Only the first
                // --data value counts.
                var data = options.TryGetValue("data", out var d) ? d[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bills.json");
                LoadBills(ctx, form, File.ReadAllText(data));
                var command = positional[0];
                var output = positional[1];
                // For check the second word is itself the template, so only the command is
                // skipped; otherwise both the command and the output are skipped. Example: "print
                // out.xlsx a.xlsx b.xlsx" gives a.xlsx and b.xlsx, and template gives none.
                var templates = positional.Skip(command == "check" ? 1 : 2).ToList();
                foreach (var file in templates)
                {
                    // Templates are keyed by file name alone, so two paths with the same name keep
                    // only the later file's bytes. GetExcelTemplate reads them back by these keys.
                    ctx.Store.Templates[Path.GetFileName(file)] = Tuple.Create(Path.GetFileName(file), File.ReadAllBytes(file));
                }
                // The first --bills value stays one comma-joined string of bill ids and is not
                // split here.
                var bills = options.TryGetValue("bills", out var b) ? b[0] : null;
                // One id per template as given. A repeated name makes the later ToDictionary calls
                // throw, which ends with exit code 2.
                var ids = templates.Select(Path.GetFileName).ToList();

                switch (command)
                {
                    case "template":
                        File.WriteAllBytes(output, ExcelPrintUtils.CreateTemplate(ctx, form));
                        break;
                    case "check":
                        var bytes = File.ReadAllBytes(output);
                        // Here output holds the template path, not a file to write. msg is reused,
                        // so each line prints the message from its own call.
                        Console.WriteLine("TemplateIslegal: {0} {1}", ExcelPrintUtils.TemplateIslegal(bytes, FormId, out var msg), msg);
                        Console.WriteLine("TemplateIsException: {0} {1}", ExcelPrintUtils.TemplateIsException(bytes, out msg), msg);
                        Console.WriteLine("TemplateIsSavedWithWPS: {0}", ExcelPrintUtils.TemplateIsSavedWithWPS(bytes));
                        // Returns straight away, without the "wrote" line, because no file is
                        // written.
                        return 0;
                    case "print":
                        Need(bills, ids);
                        // Each --para splits at its first '=' only, so "title=a=b" gives key title
                        // and value "a=b". A value with no '=' has no second part and ends with
                        // exit code 1; a repeated key ends with exit code 2.
                        var para = (options.TryGetValue("para", out var p) ? p : new List<string>())
                            .Select(kv => kv.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0], kv => (object)kv[1]);
                        // --select ENTRY=ID,ID becomes a map from entity key to row ids:
                        // "FSaleOrderEntry=11,12" gives FSaleOrderEntry with the ids 11 and 12.
                        // Without --select the library gets null.
                        var selected = options.TryGetValue("select", out var s)
                            ? s.Select(kv => kv.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0], kv => kv[1].Split(',').ToList())
                            : null;
                        // Every template is printed for the same bill ids.
                        var pks = ids.ToDictionary(id => id, id => bills);
                        // Rows of FID, FNAME and FData for the stored templates; an id with no
                        // stored template is skipped.
                        var store = new Kingdee.BOS.Contracts.HostService().GetExcelTemplate(ctx, ids);
                        var merged = options.ContainsKey("merged");
                        // --server always takes the export call with InvokeType.Server. --export
                        // alone takes it with InvokeType.Client, and with neither flag
                        // FillBillDataToTemplate is used.
                        var type = options.ContainsKey("server") ? InvokeType.Server : InvokeType.Client;
                        File.WriteAllBytes(output, options.ContainsKey("export") || type == InvokeType.Server
                            ? ExcelPrintUtils.FillBillDataToTemplateForExportAction(ctx, FormId, store, para, pks, merged, type, selected)
                            : ExcelPrintUtils.FillBillDataToTemplate(ctx, FormId, store, para, pks, merged, selected));
                        break;
                    case "zip":
                        Need(bills, ids);
                        // zip takes no --para, --select or --merged: its parameters are empty, its
                        // selection is null and it always runs as Client. --name gives the
                        // file-name pattern, or null when absent.
                        var zip = ExcelPrintUtils.FillBillDataOneByOneInZip(ctx, FormId, new Dictionary<string, object>(),
                            ids.ToDictionary(id => id, id => bills), options.TryGetValue("name", out var n) ? n[0] : null, InvokeType.Client, null);
                        File.WriteAllBytes(output, zip);
                        break;
                    default:
                        throw new ArgumentException("unknown command " + command);
                }
                Console.WriteLine("wrote " + output);
                return 0;
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine("error: " + ex.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("error: " + ex.Message.Replace(Environment.NewLine, " "));
                return 1;
            }
        }

        /// <summary>
        /// Used by print and zip, which both need at least one template and a non-empty --bills
        /// value. A miss reaches the ArgumentException handler, which shows the usage text.
        /// </summary>
        private static void Need(string bills, List<string> templates)
        {
            if (string.IsNullOrEmpty(bills) || templates.Count == 0) throw new ArgumentException("templates and --bills are needed");
        }

        /// <summary>
        /// Registers a minimal base-data form in the Context's store, a head with FNumber and
        /// FName. It returns the form's BusinessInfo, which SetUpForm passes to the lookup fields
        /// that point at this form.
        /// </summary>
        private static BusinessInfo BaseData(Context ctx, string id, string caption)
        {
            var info = new BusinessInfo(new Form { Id = id });
            info.Add(new HeadEntity { Key = "FBillHead", Name = new LocaleValue(caption) });
            info.Add(new Field("FNumber") { EntityKey = "FBillHead", Name = new LocaleValue("Number") });
            info.Add(new Field("FName") { EntityKey = "FBillHead", Name = new LocaleValue("Name") });
            ctx.Store.AddForm(new FormMetadata { Id = id, Name = new LocaleValue(caption), BusinessInfo = info, ModelTypeId = 400 });
            return info;
        }

        /// <summary>
        /// A lookup field pointing at the given base-data form, with FName as its display field and
        /// FNumber and FName as its number and name properties. LoadBills fills lookup objects with
        /// these same keys plus Id.
        /// </summary>
        private static BaseDataField BaseDataField(string key, string entity, string caption, BusinessInfo lookUp) =>
            new BaseDataField(key)
            {
                EntityKey = entity, Name = new LocaleValue(caption), LookUpObject = new LookUpObject(lookUp.GetForm().Id, lookUp),
                SrcDisplayFieldName = "FName", NameProperty = new BaseDataProperty("FName"), NumberProperty = new BaseDataProperty("FNumber")
            };

        /// <summary>The sales order form: a head, an entry and a sub-entry, with a layout.</summary>
        private static FormMetadata SetUpForm(Context ctx)
        {
            // The base-data forms are built first because their BusinessInfo goes into the lookup
            // fields below.
            var customer = BaseData(ctx, "BD_Customer", "Customer");
            var material = BaseData(ctx, "BD_Material", "Material");
            var info = new BusinessInfo(new Form { Id = FormId }) { BillNoFieldKey = "FBillNo" };
            info.Add(new HeadEntity { Key = "FBillHead", Name = new LocaleValue("Sales order"), TableName = "T_SAL_ORDER" });
            // EntryPkFieldName and SeqFieldKey name each entry's row key and sequence field. The
            // sub-entry below hangs off this entry through ParentEntityKey.
            info.Add(new EntryEntity { Key = "FSaleOrderEntry", Name = new LocaleValue("Lines"), TableName = "T_SAL_ORDEREntry", SeqFieldKey = "FSeq", EntryPkFieldName = "FEntryID" });
            info.Add(new SubEntryEntity { Key = "FDeliveryPlan", Name = new LocaleValue("Delivery plan"), ParentEntityKey = "FSaleOrderEntry", SeqFieldKey = "FPlanSeq", EntryPkFieldName = "FDetailID" });
            info.Add(new Field("FBillNo") { EntityKey = "FBillHead", Name = new LocaleValue("Bill No") });
            info.Add(new DateField("FDate") { EntityKey = "FBillHead", Name = new LocaleValue("Date") });
            info.Add(BaseDataField("FCustId", "FBillHead", "Customer", customer));
            // The combo maps each stored code to its caption, so a bill whose FStatus is "B" has
            // the caption Submitted.
            var status = new ComboField("FStatus") { EntityKey = "FBillHead", Name = new LocaleValue("Status") };
            status.EnumItems["A"] = "Created";
            status.EnumItems["B"] = "Submitted";
            status.EnumItems["C"] = "Approved";
            info.Add(status);
            info.Add(new AmountField("FAmount") { EntityKey = "FBillHead", Name = new LocaleValue("Amount") });
            info.Add(new CheckBoxField("FUrgent") { EntityKey = "FBillHead", Name = new LocaleValue("Urgent") });
            info.Add(new LargeTextField("FNote") { EntityKey = "FBillHead", Name = new LocaleValue("Note") });
            info.Add(BaseDataField("FMaterialId", "FSaleOrderEntry", "Material", material));
            info.Add(new QtyField("FQty") { EntityKey = "FSaleOrderEntry", Name = new LocaleValue("Qty"), FieldScale = 0 });
            info.Add(new DecimalField("FPrice") { EntityKey = "FSaleOrderEntry", Name = new LocaleValue("Price") });
            info.Add(new AmountField("FEntryAmount") { EntityKey = "FSaleOrderEntry", Name = new LocaleValue("Line amount") });
            info.Add(new DateField("FPlanDate") { EntityKey = "FDeliveryPlan", Name = new LocaleValue("Delivery date") });
            info.Add(new QtyField("FPlanQty") { EntityKey = "FDeliveryPlan", Name = new LocaleValue("Delivery qty"), FieldScale = 0 });
            var form = new FormMetadata { Id = FormId, Name = new LocaleValue("Sales order"), BusinessInfo = info, ModelTypeId = 100 };
            // tab numbers every field in list order, whatever its entity. Head fields are placed
            // in two columns 300 apart, one row every 30. Example: tab 1 is at left 10, top 10;
            // tab 2 at left 310, top 10; tab 3 at left 10, top 40. Entry and sub-entry fields get
            // position 0 and the entry-template visibility.
            int tab = 0;
            foreach (var field in info.GetFieldList())
            {
                var head = field.Entity is HeadEntity;
                form.LayoutInfo.Add(new FieldAppearance(field.Key)
                {
                    EntityKey = field.EntityKey, Caption = field.Name, Container = "FTab", Tabindex = ++tab,
                    Visible = head ? FieldVisible.PropFieldsTemplate : FieldVisible.PropEntryFieldsTemplate,
                    Top = head ? 10 + 30 * ((tab - 1) / 2) : 0, Left = head ? 10 + 300 * ((tab - 1) % 2) : 0
                });
            }
            // Adds a control for the FSaleOrderEntry grid itself; the sub-entry gets no such
            // control.
            form.LayoutInfo.Add(new ControlAppearance("FSaleOrderEntry") { EntityKey = "FSaleOrderEntry", Tabindex = 1 });
            // Registered under FormId only after the layout is complete.
            ctx.Store.AddForm(form);
            return form;
        }

        /// <summary>Bills from JSON: a list of orders with Lines, each with Deliveries.</summary>
        private static void LoadBills(Context ctx, FormMetadata form, string json)
        {
            // Each bill is a DynamicObject of the form's type, filled by property name. Entry rows
            // go into the collections that the type gives each bill and each line.
            var info = form.BusinessInfo;
            // Builds the referenced base-data object from JSON with Id, Number and Name. A missing
            // Number or Name gives null, but a missing Id makes the long cast throw.
            DynamicObject Lookup(string field, JToken value)
            {
                var bd = (BaseDataField)info.GetField(field);
                var obj = new DynamicObject(bd.RefFormDynamicObjectType);
                obj["Id"] = (long)value["Id"];
                obj["FNumber"] = (string)value["Number"];
                obj["FName"] = (string)value["Name"];
                return obj;
            }
            // A new row of the entity carrying the JSON Id and the 1-based position passed by the
            // caller.
            DynamicObject Row(Entity entity, JToken value, int seq)
            {
                var row = new DynamicObject(entity.DynamicObjectType);
                row["Id"] = (long)value["Id"];
                row["Seq"] = seq;
                return row;
            }
            foreach (var b in JArray.Parse(json))
            {
                var bill = new DynamicObject(info.GetDynamicObjectType());
                bill["Id"] = (long)b["Id"];
                bill["FBillNo"] = (string)b["BillNo"];
                bill["FDate"] = (DateTime)b["Date"];
                bill["FCustId"] = Lookup("FCustId", b["Customer"]);
                // The customer id is also stored on its own under FCustId_Id, beside the lookup
                // object.
                bill["FCustId_Id"] = (long)b["Customer"]["Id"];
                bill["FStatus"] = (string)b["Status"];
                bill["FAmount"] = (decimal)b["Amount"];
                bill["FUrgent"] = (bool)b["Urgent"];
                bill["FNote"] = (string)b["Note"];
                // seq restarts at 1 for each bill. Lines must be present, even as an empty array,
                // because foreach over a missing token throws.
                int seq = 0;
                foreach (var l in b["Lines"])
                {
                    var line = Row(info.GetEntity("FSaleOrderEntry"), l, ++seq);
                    line["FMaterialId"] = Lookup("FMaterialId", l["Material"]);
                    line["FMaterialId_Id"] = (long)l["Material"]["Id"];
                    line["FQty"] = (decimal)l["Qty"];
                    line["FPrice"] = (decimal)l["Price"];
                    line["FEntryAmount"] = (decimal)l["Amount"];
                    // planSeq restarts for each line, so the second line's first delivery also
                    // gets Seq 1. Deliveries must be present, just as Lines must.
                    int planSeq = 0;
                    foreach (var p in l["Deliveries"])
                    {
                        var plan = Row(info.GetEntity("FDeliveryPlan"), p, ++planSeq);
                        plan["FPlanDate"] = (DateTime)p["Date"];
                        plan["FPlanQty"] = (decimal)p["Qty"];
                        ((DynamicObjectCollection)line["FDeliveryPlan"]).Add(plan);
                    }
                    ((DynamicObjectCollection)bill["FSaleOrderEntry"]).Add(line);
                }
                // Stored under the sales order form id, the key that HostService uses to find
                // bills by form.
                ctx.Store.AddBill(FormId, bill);
            }
        }
    }
}
