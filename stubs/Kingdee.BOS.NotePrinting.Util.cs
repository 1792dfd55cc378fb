// Stand-in for the host platform's workflow print data (Kingdee.BOS.NotePrinting.Util): approval
// records, discussion and nodes come from the Context's HostStore. Not the host's code.
using System;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.NotePrinting.Util
{
    public static class ExcelPrintExtUtils
    {
        /// <summary>The bill's workflow node records whose NodeKey is the node asked.</summary>
        public static DynamicObjectCollection GetNodeData(Context ctx, FormMetadata meta, string billId, string nodeKey)
        {
            ctx.Store.WorkflowNodes.TryGetValue(billId ?? "", out var table);
            return ToCollection(table, table == null ? null : string.Format("NodeKey = '{0}'", (nodeKey ?? "").Replace("'", "''")));
        }

        /// <summary>
        /// The bill's approval records that the filter (a DataTable expression over their columns)
        /// keeps; after a ";" the directive Node-LastApproveRecord keeps each node's last record.
        /// </summary>
        public static DynamicObjectCollection GetApproveLineData(Context ctx, FormMetadata meta, string billId, string filter)
        {
            ctx.Store.ApproveLines.TryGetValue(billId ?? "", out var table);
            var parts = (filter ?? "").Split(';');
            var records = ToCollection(table, parts[0]);
            if (records != null && parts.Skip(1).Any(d => d.Trim().Equals("Node-LastApproveRecord", StringComparison.OrdinalIgnoreCase)))
            {
                var last = records.GroupBy(r => Convert.ToString(r["ac_approve_FActivityName"]))
                    .Select(g => g.OrderBy(r => r["ac_approve_FCompletedTime"] as DateTime? ?? DateTime.MinValue).Last()).ToList();
                records.Clear();
                foreach (var record in last) records.Add(record);
            }
            return records;
        }

        public static DynamicObjectCollection GetDiscussData(Context ctx, FormMetadata meta, string billId)
        {
            ctx.Store.Discussions.TryGetValue(billId ?? "", out var table);
            return ToCollection(table, null);
        }

        private static DynamicObjectCollection ToCollection(DataTable table, string filter)
        {
            if (table == null) return null;
            var type = new DynamicObjectType(table.TableName);
            foreach (DataColumn column in table.Columns) type.RegisterSimpleProperty(column.ColumnName, column.DataType);
            var result = new DynamicObjectCollection(type, null);
            foreach (var row in string.IsNullOrWhiteSpace(filter) ? table.Select() : table.Select(filter))
            {
                var item = new DynamicObject(type);
                foreach (DataColumn column in table.Columns) item[column.ColumnName] = row.IsNull(column) ? null : row[column];
                result.Add(item);
            }
            return result;
        }
    }
}
