/*
 * Builds bill value structures for Excel print export from a DataSet whose tables are named by
 * entity key plus a bill number. Each list table becomes one bill that holds its matching head row
 * and its list rows as entries; the field definitions are split into head and list groups by
 * entity key. When merging, all bills collapse into the first, and configured head fields are
 * joined across bills. CreateValueInfo matches cells to columns the same way
 * DataHandleHelper.ParseRowData does.
 */
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.ExcelPrint.Core.Export.DataHandler
{
	public class DataSetHandler
	{
		public Context CTX { get; set; }

		public FormMetadata Metadata { get; set; }

		/// <summary>
		/// Both arguments are accepted but not stored, so CTX and Metadata stay unset after
		/// construction.
		/// </summary>
		public DataSetHandler(Context ctx, FormMetadata meta)
		{
		}

		public List<BillEntryValueInfo> LoadCellValueInfos(List<FieldCellInfo> fieldInfos, DataSet ds, bool merge)
		{
			List<BillEntryValueInfo> list = new List<BillEntryValueInfo>();
			List<DataTable> allTables = ds.Tables.Cast<DataTable>().ToList();
			string headKey = "fbillhead";
			string listKey = "flist";
			// Tables whose names start with "flist" are grouped by the number after that prefix
			// and processed in ascending order; for example, "FList2" lower-cases to "flist2" and
			// yields key 2.
			List<IGrouping<int, DataTable>> list2 = (from g in allTables.FindAll((DataTable t) => t.TableName.StartsWith(listKey, StringComparison.OrdinalIgnoreCase))
													 group g by g.TableName.ToLower().Replace(listKey, "").Object2Int() into g
													 orderby g.Key
													 select g).ToList();
			Dictionary<string, List<FieldCellInfo>> dictionary = (from f in fieldInfos
																  where !f.EntityKey.IsNullOrEmptyOrWhiteSpace()
																  select f).GroupBy((FieldCellInfo f) => f.EntityKey.ToLower()).ToDictionary((IGrouping<string, FieldCellInfo> g) => g.Key, (IGrouping<string, FieldCellInfo> g) => g.ToList(), StringComparer.OrdinalIgnoreCase);
			dictionary.TryGetValue(headKey, out var value);
			dictionary.TryGetValue(listKey, out var value2);
			if (list2.Count > 0)
			{
				foreach (IGrouping<int, DataTable> item in list2)
				{
					string text = item.Key.ToString();
					// When several tables share one number, only the first is read.
					DataTable dataTable = item.First();
					DataRowCollection rows = dataTable.Rows;
					BillEntryValueInfo entity = new BillEntryValueInfo(text)
					{
						Number = text
					};
					// A numbered head table such as "fbillhead2" is preferred, and the shared
					// "fbillhead" table is the fallback; the DataSet table indexer yields null for
					// absent names.
					DataTable dataTable2 = ds.Tables[headKey + text];
					if (dataTable2 == null)
					{
						dataTable2 = ds.Tables[headKey];
					}
					if (dataTable2 != null && dataTable2.Rows.Count > 0)
					{
						entity.Head.AddRange(CreateValueInfo(dataTable2.Rows[0], value));
					}
					// Every list row becomes a child bill whose id is its row index and whose
					// cells are in Head.
					entity.Entry[listKey] = new List<BillEntryValueInfo>();
					for (int i = 0; i < rows.Count; i++)
					{
						DataRow row = rows[i];
						BillEntryValueInfo billEntryValueInfo = new BillEntryValueInfo(i.ToString());
						billEntryValueInfo.Head.AddRange(CreateValueInfo(row, value2));
						entity.Entry[listKey].Add(billEntryValueInfo);
					}
					list.Add(entity);
				}
			}
			// A DataSet with no list tables still yields one empty placeholder bill.
			if (list.Count == 0)
			{
				BillEntryValueInfo billEntryValueInfo2 = new BillEntryValueInfo("");
				List<SimpleCellValueInfo> item2 = new List<SimpleCellValueInfo>();
				billEntryValueInfo2.Head.AddRange(item2);
				list.Add(billEntryValueInfo2);
			}
			if (merge)
			{
				// The backup includes the first bill, so its own head values take part in the
				// join.
				List<BillEntryValueInfo> bakAllDatas = new List<BillEntryValueInfo>();
				bakAllDatas.AddRange(list);
				BillEntryValueInfo first = list.First();
				list.Remove(first);
				foreach (BillEntryValueInfo item2 in list)
				{
					// Concatenates every other bill's list rows onto the first bill in bill-number
					// order.
					first.Entry[listKey].AddRange(item2.Entry[listKey]);
				}
				List<FieldCellInfo> headFields = (from f in fieldInfos
												  where StringUtils.EqualsIgnoreCase(f.EntityKey, headKey)
												  where f.JoinStringWhenMergePrint
												  select f).ToList();
				JoinStringForMerge(first, bakAllDatas, headFields);
				List<BillEntryValueInfo> list3 = new List<BillEntryValueInfo>();
				list3.Add(first);
				return list3;
			}
			return list;
		}

		/// <summary>
		/// Joins each flagged head field's values from every bill with the field's JoinSeparator
		/// and writes the result into the first bill's cell; bills without the cell contribute
		/// empty strings.
		/// </summary>
		private void JoinStringForMerge(BillEntryValueInfo first, List<BillEntryValueInfo> bakAllDatas, List<FieldCellInfo> headFields)
		{
			if (headFields != null && headFields.Count > 0)
			{
				foreach (FieldCellInfo field in headFields)
				{
					CellValueInfo cvi = first.GetCellValueInfo(field);
					if (cvi != null)
					{
						string value = string.Join(separator: field.JoinSeparator, values: from v in from d in bakAllDatas
																							select d.GetCellValueInfo(field)
															select (v != null) ? v.GetStringValueWithoutTH() : "");
						cvi.Value = value;
					}
				}
			}
		}

		/// <summary>
		/// Returns one cell per field, in fieldInfos order; columns are matched to FieldKey
		/// case-insensitively, unmatched fields keep an unset Value, and DateTime columns get a
		/// fixed date-time format.
		/// </summary>
		private List<SimpleCellValueInfo> CreateValueInfo(DataRow row, List<FieldCellInfo> fieldInfos)
		{
			List<SimpleCellValueInfo> list = new List<SimpleCellValueInfo>();
			if (fieldInfos == null || fieldInfos.Count == 0)
			{
				return list;
			}
			List<DataColumn> dataCols = row.Table.Columns.Cast<DataColumn>().ToList();
			foreach (FieldCellInfo field in fieldInfos)
			{
				CellValueInfo cellValueInfo = new CellValueInfo();
				cellValueInfo.CellInfo = field;
				DataColumn dataColumn = dataCols.FirstOrDefault((DataColumn c) => StringUtils.EqualsIgnoreCase(c.ColumnName, field.FieldKey));
				if (dataColumn != null)
				{
					cellValueInfo.Value = row[dataColumn];
					if (dataColumn.DataType == typeof(DateTime))
					{
						cellValueInfo.DataFormat = "yyyy/MM/dd HH:mm:ss";
					}
				}
				FormDataHandler.HandleParameter(cellValueInfo);
				SimpleCellValueInfo item = new SimpleCellValueInfo(cellValueInfo);
				list.Add(item);
			}
			return list;
		}
	}
}
