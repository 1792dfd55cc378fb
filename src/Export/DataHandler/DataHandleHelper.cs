/*
 * Turns report data tables into the bill and cell value structures used for Excel print export.
 * ParseRowData does the core work: ParsePageDataTable applies it to every row of a page table, and
 * ParsePageHeadTable applies it to the first row of a head table. GetSchemeCellInfo splits field
 * definitions into the head and list groups that these parse calls take. FormatTable can first run
 * a source table through report formatting, and ParseResult folds per-bill results into one bill
 * when merge printing.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo;
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.ExcelPrint.Core.Export.DataHandler
{
	public class DataHandleHelper
	{
		/// <summary>
		/// Entity key of head fields, compared case-insensitively against FieldCellInfo.EntityKey.
		/// </summary>
		public readonly string ExcelHeadEntityKey = "fbillhead";

		/// <summary>
		/// Entity key of list fields and also the key of the Entry collection that ParseResult
		/// concatenates.
		/// </summary>
		public readonly string ExcelListEntityKey = "flist";

		/// <summary>
		/// Returns null for null input; otherwise the list is modified in place, and with merge it
		/// is replaced by a one-element list.
		/// </summary>
		public List<BillEntryValueInfo> ParseResult(List<BillEntryValueInfo> ret, List<FieldCellInfo> fieldInfos, bool merge)
		{
			if (ret == null)
			{
				return null;
			}
			// An empty list gets one placeholder bill with an empty id so callers always receive
			// at least one bill.
			if (ret.Count == 0)
			{
				BillEntryValueInfo billEntryValueInfo = new BillEntryValueInfo("");
				List<SimpleCellValueInfo> item = new List<SimpleCellValueInfo>();
				billEntryValueInfo.Head.AddRange(item);
				ret.Add(billEntryValueInfo);
			}
			if (merge)
			{
				// The copy keeps every bill, including the first, so JoinStringForMerge can read
				// all original head values after the first one is removed from ret.
				List<BillEntryValueInfo> toBakList = new List<BillEntryValueInfo>();
				toBakList.AddRange(ret);
				BillEntryValueInfo billEntryValueInfo2 = ret.First();
				ret.Remove(billEntryValueInfo2);
				// Appends every other bill's list rows after the first bill's rows, in list order.
				foreach (BillEntryValueInfo item2 in ret)
				{
					billEntryValueInfo2.Entry[ExcelListEntityKey].AddRange(item2.Entry[ExcelListEntityKey]);
				}
				// Only head fields flagged JoinStringWhenMergePrint are combined; other head
				// fields keep the first bill's value.
				List<FieldCellInfo> headFields = (from f in fieldInfos
												  where StringUtils.EqualsIgnoreCase(f.EntityKey, ExcelHeadEntityKey)
												  where f.JoinStringWhenMergePrint
												  select f).ToList();
				JoinStringForMerge(billEntryValueInfo2, toBakList, headFields);
				ret = new List<BillEntryValueInfo>
				{
					billEntryValueInfo2
				};
			}
			return ret;
		}

		/// <summary>
		/// Each table row becomes its own bill, whose id is the row index ("0", "1", ...) and whose
		/// cells sit in Head; an empty field list, null table or empty table gives an empty list.
		/// </summary>
		public List<BillEntryValueInfo> ParsePageDataTable(List<FieldCellInfo> ListCellInfos, DataTable pageDataTable)
		{
			List<BillEntryValueInfo> list = new List<BillEntryValueInfo>();
			if (ListCellInfos.IsEmpty() || pageDataTable == null || pageDataTable.Rows.Count == 0)
			{
				return list;
			}
			DataRowCollection rows = pageDataTable.Rows;
			for (int i = 0; i < rows.Count; i++)
			{
				BillEntryValueInfo billEntryValueInfo = new BillEntryValueInfo(i.ToString());
				List<SimpleCellValueInfo> list2 = ParseRowData(rows[i], ListCellInfos);
				billEntryValueInfo.Head.AddRange(list2);
				list.Add(billEntryValueInfo);
			}
			return list;
		}

		/// <summary>
		/// Only the first row is read; any further head rows are ignored.
		/// </summary>
		public List<SimpleCellValueInfo> ParsePageHeadTable(List<FieldCellInfo> headCellInfos, DataTable headTable)
		{
			List<SimpleCellValueInfo> list = new List<SimpleCellValueInfo>();
			if (headCellInfos.IsEmpty() || headTable == null || headTable.Rows.Count == 0)
			{
				return list;
			}
			list = ParseRowData(headTable.Rows[0], headCellInfos);
			return list;
		}

		/// <summary>
		/// Produces one cell per field, in fieldInfos order, including fields with no matching
		/// column, which keep an unset Value but still pass through HandleParameter.
		/// </summary>
		public List<SimpleCellValueInfo> ParseRowData(DataRow row, List<FieldCellInfo> fieldInfos)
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
				// Column names are matched to FieldKey case-insensitively, and the first match
				// wins.
				DataColumn dataColumn = dataCols.FirstOrDefault((DataColumn c) => StringUtils.EqualsIgnoreCase(c.ColumnName, field.FieldKey));
				if (dataColumn != null)
				{
					cellValueInfo.Value = row[dataColumn];
					if (dataColumn.DataType == typeof(DateTime))
					{
						// DateTime columns get a fixed date-time display format on the cell.
						cellValueInfo.DataFormat = "yyyy/MM/dd HH:mm:ss";
					}
				}
				FormDataHandler.HandleParameter(cellValueInfo);
				SimpleCellValueInfo item = new SimpleCellValueInfo(cellValueInfo);
				list.Add(item);
			}
			return list;
		}

		public Tuple<List<FieldCellInfo>, List<FieldCellInfo>> GetSchemeCellInfo(List<FieldCellInfo> fieldInfos)
		{
			// Grouping on the lower-cased key plus an ignore-case dictionary means "FBillHead" and
			// "fbillhead" land in one group with no duplicate key.
			Dictionary<string, List<FieldCellInfo>> dictionary = (from f in fieldInfos
																  where !f.EntityKey.IsNullOrEmptyOrWhiteSpace()
																  select f).GroupBy((FieldCellInfo f) => f.EntityKey.ToLower()).ToDictionary((IGrouping<string, FieldCellInfo> g) => g.Key, (IGrouping<string, FieldCellInfo> g) => g.ToList(), StringComparer.OrdinalIgnoreCase);
			dictionary.TryGetValue(ExcelHeadEntityKey, out var value);
			dictionary.TryGetValue(ExcelListEntityKey, out var value2);
			// Either element is null when no field has that entity key.
			return Tuple.Create(value, value2);
		}

		/// <summary>
		/// The source table is returned unchanged when an argument is null, the table has no rows,
		/// the platform parameter FExcelPrintReplaceColumn is true, or formatting throws.
		/// </summary>
		public DataTable FormatTable(ISysReportViewService view, Context ctx, DataTable srcTable)
		{
			if (view == null || ctx == null || srcTable == null || srcTable.Rows.Count == 0)
			{
				return srcTable;
			}
			try
			{
				ISystemParameterService systemParameterService = ServiceFactory.GetSystemParameterService(ctx);
				object paramter = systemParameterService.GetParamter(ctx, 0L, 0L, "BOS_PlatformConfig", "FExcelPrintReplaceColumn", 0L);
				if (ObjectUtils.Object2Bool(paramter))
				{
					return srcTable;
				}
				ReportData reportData = new ReportData
				{
					DataSource = srcTable
				};
				ReportFormatParameter reportFormatParameter = new ReportFormatParameter
				{
					ReportData = reportData,
					FormmatType = FormatType.GeneralReport,
					IsExport = false,
					IsPrint = true
				};
				DataTable dataTable = view.FormatTableWithParameter(reportFormatParameter);
				return dataTable;
			}
			catch (Exception ex)
			{
				// Failures are logged and swallowed, so printing continues with the unformatted
				// table.
				LoggerWithContext.Error(ctx, "DataHandle-FormatTableWithParameter", ex.Message, ex);
				return srcTable;
			}
		}

		/// <summary>
		/// For each flagged head field, replaces the first bill's value with all bills' values
		/// joined by the field's JoinSeparator; a bill lacking the cell contributes an empty
		/// string, so values A, missing, C with separator "," give "A,,C".
		/// </summary>
		private void JoinStringForMerge(BillEntryValueInfo first, List<BillEntryValueInfo> bakAllDatas, List<FieldCellInfo> headFields)
		{
			if (headFields.IsEmpty())
			{
				return;
			}
			foreach (FieldCellInfo field in headFields)
			{
				CellValueInfo cvi = first.GetCellValueInfo(field);
				// A field whose cell the first bill lacks is skipped, even if other bills have it.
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
}
