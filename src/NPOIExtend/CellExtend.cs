/*
 * Extension methods on NPOI cells that write report values, copy template cells and read results
 * back. SetValue is the entry point for writing: it blanks the cell for a missing value, embeds
 * pictures from ImageValueInfo or raw byte arrays, replaces a placeholder inside the existing
 * text, or writes typed text, dates, booleans and numbers. Copy moves style, comment, hyperlink,
 * column width and value from a source cell and shifts formula row numbers by an offset. It also
 * widens the sheet's conditional formatting so the target cell gets the same rules as the source.
 * Pictures use GetSpan to find the merged block that starts at the cell. ProcessFormula and
 * GetNumericCellValue turn a formula into a stored value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.OpenXmlFormats.Dml.Spreadsheet;
using NPOI.OpenXmlFormats.Spreadsheet;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Kingdee.BOS.ExcelPrint.Core.Helper;
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend.DataInfo;
using Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo;
using NPOI.Util;

namespace Kingdee.BOS.ExcelPrint.Core.NPOIExtend
{
	/// <summary>
	/// 单元格扩展类
	/// </summary>
	public static class CellExtend
	{
		#region 设值

		/// <summary>
		/// 为单元格赋值
		/// </summary>
		/// <param name="cell"></param>
		/// <param name="info"></param>
		public static void SetValue(this ICell cell, CellValueInfo info)
		{
			// A null cell is ignored. A null info or null value instead blanks an existing cell.
			if (cell == null)
			{
				return;
			}
			//赋值为空
			if (info == null || info.Value == null)
			{
				cell.SetCellType(CellType.Blank);
				return;
			}
			//赋值为图片
			if (info is ImageValueInfo)
			{
				SetImageValue(cell, info as ImageValueInfo);
				return;
			}
			//兼容历史，赋值为图片
			if (info.Value.GetType().FullName.Equals("System.Byte[]"))
			{
				// Older callers pass raw bytes, and for them DataFormat carries the compress flag
				// as text that Convert.ToBoolean must accept.
				var compress = Convert.ToBoolean(info.DataFormat);
				SetImageValue(cell, (byte[])info.Value, compress);
				return;
			}

			// Placeholder mode: the cell already holds template text, and only the FullKey part is
			// replaced with the value's string form. The rest of the text stays.
			if (info.CellInfo != null && info.CellInfo.FormatByReplaceKey)
			{
				if (cell.RichStringCellValue != null && cell.RichStringCellValue is XSSFRichTextString)
				{
					XSSFRichTextString XSSFRichTextSource = cell.RichStringCellValue as XSSFRichTextString;
					// When the XSSF rich string has runs, each run is rebuilt with its own run
					// properties (rPr) and its text replaced. The formatting of every run
					// therefore survives the replacement.
					if (XSSFRichTextSource.GetCTRst().r != null)
					{
						XSSFRichTextString XSSFRichTextTarget = new XSSFRichTextString();
						XSSFRichTextTarget.GetCTRst().t = XSSFRichTextSource.GetCTRst().t == null ? null : XSSFRichTextSource.GetCTRst().t.Replace(info.CellInfo.FullKey, info.GetStringValue());
						foreach (var item in XSSFRichTextSource.GetCTRst().r)
						{
							CT_RElt cT_RElt = XSSFRichTextTarget.GetCTRst().AddNewR();
							cT_RElt.rPr = item.rPr;
							cT_RElt.t = item.t.Replace(info.CellInfo.FullKey, info.GetStringValue());
						}
						cell.SetCellValue(XSSFRichTextTarget);
					}
					else
					{
						// A rich string without runs is handled as plain text, so any mixed
						// formatting is lost.
						var reallyValue = cell.StringCellValue.Replace(info.CellInfo.FullKey, info.GetStringValue());
						cell.SetCellValue(reallyValue);
					}
				}
				else
				{
					var reallyValue = cell.StringCellValue.Replace(info.CellInfo.FullKey, info.GetStringValue());
					cell.SetCellValue(reallyValue);
				}
				return;
			}

			cell.SetCellValue(info);
		}

		/// <summary>
		/// 为单元格赋值
		/// </summary>
		/// <param name="cell"></param>
		/// <param name="info"></param>
		private static void SetCellValue(this ICell cell, CellValueInfo info)
		{
			// A format is applied only when DataFormat is not blank and either the cell has no
			// style or its template format id is 0. A style that already carries a format is kept.
			if ((cell.CellStyle == null || (info.CellInfo != null && info.CellInfo.DataFormatId == 0)) && !string.IsNullOrWhiteSpace(info.DataFormat))
			{
				try
				{
					//新建format - 否则改变整个字段
					var cellStyle = cell.Row.Sheet.Workbook.CreateCellStyle();
					// The style is copied, not changed in place, because one style object can be
					// shared by many cells and changing it would reformat all of them.
					cellStyle.CloneStyleFrom(cell.CellStyle);
					var dataFormat = cell.Row.Sheet.Workbook.CreateDataFormat();
					cellStyle.DataFormat = dataFormat.GetFormat(info.DataFormat);
					cell.CellStyle = cellStyle;
				}
				catch
				{
					// ignored
					//是个错误对值赋格式 ，不处理
				}

			}
			// The branch is chosen by the runtime TypeCode of the value. For example, an int, a
			// float or a decimal 12.5m all become the double 12.5. A char or any other object
			// falls to the default and writes an empty string.
			var vObj = info.Value == null ? "" : info.Value;
			var tc = Type.GetTypeCode(vObj.GetType());
			switch (tc)
			{
				case TypeCode.String:
					// ExcelPrintCellHelper.SetTextCellValue writes the text. When there is no line
					// break the method returns at once, so only multi-line text gets a style copy.
					var tvalue = Convert.ToString(vObj);
					ExcelPrintCellHelper.SetTextCellValue(cell, tvalue);
					// Only text that contains a line break turns on wrapping. The style may be
					// shared with other cells, so the wrapping goes on a copy of it.
					if (!tvalue.Contains('\n')) return;
					var wrapStyle = cell.Row.Sheet.Workbook.CreateCellStyle();
					if (cell.CellStyle != null)
					{
						wrapStyle.CloneStyleFrom(cell.CellStyle);
					}
					wrapStyle.WrapText = true;
					cell.CellStyle = wrapStyle;
					break;
				case TypeCode.DateTime:
					var dtValue = Convert.ToDateTime(vObj);
					cell.SetCellValue(dtValue);
					break;
				case TypeCode.Boolean:
					var bValue = Convert.ToBoolean(vObj);
					cell.SetCellValue(bValue);
					break;
				case TypeCode.Byte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
					var nValue = Convert.ToDouble(vObj);
					cell.SetCellValue(nValue);
					break;
				default:
					cell.SetCellValue(string.Empty);
					break;
			}//switch end
		}

		/// <summary>
		/// 为单元格赋值，值为图片
		/// </summary>
		/// <param name="cell"></param>
		/// <param name="value"></param>
		/// <param name="compress">是否压缩图片</param>
		private static void SetImageValue(this ICell cell, byte[] value, bool compress)
		{
			// Wraps the legacy byte array in an ImageValueInfo so that both picture paths share
			// the same sizing and anchoring code.
			SetImageValue(cell, new ImageValueInfo()
			{
				Value = value,
				Compress = compress
			});
		}

		/// <summary>
		/// 为单元格赋值，值为图片
		/// </summary>
		/// <param name="cell"></param>
		/// <param name="valueInfo"></param>
		private static void SetImageValue(this ICell cell, ImageValueInfo valueInfo)
		{
			// The cell text is cleared first, so a failed or empty picture still leaves a blank
			// cell rather than the old template text.
			cell.SetCellValue(string.Empty);

			if (valueInfo == null)
			{
				return;
			}
			var value = valueInfo.GetValue();
			if (value == null || value.Length == 0)
			{
				return;
			}
			try
			{
				var compress = valueInfo.Compress;
				var fillCell = valueInfo.FillCell;
				// Pictures are placed only on XSSF sheets, because column widths in pixels are
				// read through XSSFSheet. On other sheets the cell is only cleared.
				XSSFSheet xssfSheet = cell.Sheet as XSSFSheet;
				if (xssfSheet == null)
				{
					return;
				}

				double imgHeight = 0;
				double imgWidth = 0;
				// The bytes are decoded with System.Drawing only to read the pixel width and
				// height. Data that cannot be decoded throws here and is swallowed by the catch
				// below.
				using (MemoryStream ms = new MemoryStream(value))
				{
					using (System.Drawing.Image img = System.Drawing.Image.FromStream(ms, true))
					{
						imgHeight = img.Height;
						imgWidth = img.Width;
					}
				}

				// Offsets are in pixels. They start as a 2-pixel inset at the top-left and a -1
				// offset at the bottom-right, and are converted to EMU for the anchor later.
				var ch = 0;//最终图片高度
				var cw = 0;//最终图片宽度
				var cordX = 2;//X起点坐标偏移量
				var cordY = 2;//Y起点坐标偏移量
				var cordX2 = -1;//X终点坐标偏移量
				var cordY2 = -1;//Y终点坐标偏移量

				var totalCellHeight = 0;
				var totalCellWidth = 0;
				//获取合并行数与列数
				var rowSpan = cell.GetSpan().RowSpan;
				var colSpan = cell.GetSpan().ColSpan;
				for (var i = 0; i < rowSpan; i++)
				{
					totalCellHeight += cell.Sheet.GetRow(cell.RowIndex + i).GetRowHeightPixels();
				}

				for (var i = 0; i < colSpan; i++)
				{
					totalCellWidth += xssfSheet.GetColumnWidthPixels(cell.ColumnIndex + i);
				}
				//放大倍数
				double cellScaleW = Math.Floor((double)totalCellWidth / imgWidth * 100) / 100;
				double cellScaleH = Math.Floor((double)totalCellHeight / imgHeight * 100) / 100;

				if (cellScaleW < cellScaleH)
				{
					cw = totalCellWidth;
					ch = (int)Math.Ceiling(imgHeight * cellScaleW);
					// Very small scales could round the height to 0, so it is held at a minimum of
					// 1 pixel.
					ch = ch > 0 ? ch : 1;
					if (!fillCell)
					{
						cordY = (int)Math.Floor((totalCellHeight - ch) * 1.0 / 2);
						cordY2 = -cordY;
					}
				}
				else if (cellScaleW > cellScaleH)
				{
					ch = totalCellHeight;
					cw = (int)Math.Ceiling(imgWidth * cellScaleH);
					cw = cw > 0 ? cw : 1;
					if (!fillCell)
					{
						cordX = (int)Math.Floor((totalCellWidth - cw) * 1.0 / 2);
						cordX2 = -cordX;
					}
				}
				else
				{
					// With equal scales the picture takes the whole area and keeps the default
					// insets.
					ch = totalCellHeight;
					cw = totalCellWidth;
				}

				if (compress)
				{
					// The target size takes the offsets into account. In the example above it is
					// 199×50 pixels. A result that is no smaller than the input is dropped, and
					// the original bytes are used.
					byte[] compressImg = CompressImage(value, cw - cordX - cordX2, ch - cordY - cordY2);
					if (compressImg.Length >= value.Length)
					{
						compress = false;
					}
					else
					{
						value = compressImg;
					}
				}

				// JPEG bytes (those of a compressed picture among them) are registered as JPEG, and
				// every other picture as PNG.
				var isJpeg = value.Length > 1 && value[0] == 0xFF && value[1] == 0xD8;
				var pictureIdx = cell.Sheet.Workbook.AddPicture(value, isJpeg ? NPOI.SS.UserModel.PictureType.JPEG : NPOI.SS.UserModel.PictureType.PNG);

				IClientAnchor anchor = cell.Sheet.Workbook.GetCreationHelper().CreateClientAnchor();
				// MoveDontResize lets the picture move with its cells when rows or columns shift,
				// while keeping its size.
				anchor.AnchorType = AnchorType.MoveDontResize;
				anchor.Col1 = cell.ColumnIndex;
				// Col2 and Row2 point one past the last spanned column and row. The Dx2 and Dy2
				// offsets are measured from there.
				anchor.Col2 = cell.ColumnIndex + colSpan;
				anchor.Row1 = cell.RowIndex;
				anchor.Row2 = cell.RowIndex + rowSpan;
				anchor.Dx1 = Convert.ToInt32(cordX * NPOI.Util.Units.EMU_PER_PIXEL);
				anchor.Dy1 = Convert.ToInt32(cordY * NPOI.Util.Units.EMU_PER_PIXEL);
				anchor.Dx2 = Convert.ToInt32(cordX2 * NPOI.Util.Units.EMU_PER_PIXEL);
				anchor.Dy2 = Convert.ToInt32(cordY2 * NPOI.Util.Units.EMU_PER_PIXEL);

				// CreateDrawingPatriarch is called for every picture, and each call adds one
				// picture shape to the sheet drawing.
				IDrawing patriarch = cell.Sheet.CreateDrawingPatriarch();
				patriarch.CreatePicture(anchor, pictureIdx);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Redraws the picture at the given pixel size on a white background and encodes it with
		/// the codec from GetCodeInfo. Input under 10 KB (10 240 bytes) is returned unchanged. Any
		/// exception, such as a width or height that Bitmap rejects, also returns the original
		/// bytes.
		/// </summary>
		private static byte[] CompressImage(byte[] value, int width, int height)
		{
			try
			{
				var compressSize = 10;//压缩阀值，10kb时不压缩
				if (value.Length < 1024 * compressSize)
				{
					return value;
				}
				using (MemoryStream inputStream = new MemoryStream(value))
				using (Image img = Image.FromStream(inputStream))
				using (Bitmap bmp = new Bitmap(width, height))
				using (Graphics g = Graphics.FromImage(bmp))
				{
					g.Clear(Color.White);
					g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
					g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
					g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
					g.DrawImage(img, 0, 0, bmp.Width, bmp.Height);
					using (MemoryStream os = new MemoryStream())
					{
						bmp.Save(os, GetCodeInfo(img.RawFormat), null);
						return os.ToArray();
					}
				}
			}
			catch
			{
				return value;
			}
		}

		/// <summary>
		/// Searches the installed encoders for the one whose FormatDescription is "JPEG" and
		/// returns null if none is found. This is why compressed output is JPEG.
		/// </summary>
		private static System.Drawing.Imaging.ImageCodecInfo GetCodeInfo(System.Drawing.Imaging.ImageFormat format)
		{
			foreach (System.Drawing.Imaging.ImageCodecInfo codec in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
			{
				if (codec.FormatDescription.Equals("JPEG"))
				{
					return codec;
				}
			}
			return null;
		}
		#endregion

		#region 单元格合并

		/// <summary>
		/// 获得合并信息
		/// </summary>
		/// <param name="cell"></param>
		/// <returns></returns>
		public static CellSpan GetSpan(this ICell cell)
		{
			// The default span is 1×1. Only a merged region whose top-left corner is this cell
			// changes it. A cell inside a merged block but not at its corner still reports 1×1.
			CellSpan span = new CellSpan(1, 1);
			if (cell.IsMergedCell)
			{
				var mergeNum = cell.Sheet.NumMergedRegions;
				for (int i = 0; i < mergeNum; i++)
				{
					var range = cell.Sheet.GetMergedRegion(i);
					if (range.FirstRow == cell.RowIndex && range.FirstColumn == cell.ColumnIndex)
					{
						span.RowSpan = range.LastRow - range.FirstRow + 1;
						span.ColSpan = range.LastColumn - range.FirstColumn + 1;
						break;
					}
				}
			}
			return span;
		}

		/// <summary>
		/// 复制合并区域
		/// </summary>
		/// <param name="cell"></param>
		/// <param name="sourceRegion"></param>
		/// <returns></returns>
		public static void CopyMergedRegion(this ICell cell, MergedRegionInfo sourceRegion)
		{
			if (sourceRegion != null)
			{
				// colSpan is the column difference, not the count. A region from column 2 to
				// column 4 gives 2, and the new region covers the target column plus two more.
				var colSpan = sourceRegion.LastCol - sourceRegion.FirstCol;

				// The merge keeps the source rows and moves only the columns, so that the block
				// lands at the target cell's column.
				cell.Sheet.AddOrExpandMergedRegion(sourceRegion.FirstRow, sourceRegion.LastRow, cell.ColumnIndex, cell.ColumnIndex + colSpan);

				for (int i = sourceRegion.FirstRow; i <= sourceRegion.LastRow; i++)
				{
					var targetRow = cell.Sheet.GetRow(i);
					if (targetRow != null)
					{
						// For each row that exists in the region, column widths and styles are
						// copied cell by cell. Missing rows and missing source cells are skipped,
						// and target cells are created on demand.
						for (int j = 0; j <= sourceRegion.LastCol - sourceRegion.FirstCol; j++)
						{
							var sourceCell = targetRow.GetCell(sourceRegion.FirstCol + j);
							if (sourceCell != null)
							{
								var targetCell = targetRow.GetOrCreateCell(cell.ColumnIndex + j);
								targetCell.Sheet.SetColumnWidth(targetCell.ColumnIndex, sourceCell.Sheet.GetColumnWidth(sourceCell.ColumnIndex));
								if (sourceCell.CellStyle != null)
								{
									targetCell.CellStyle = sourceCell.CellStyle;
								}
							}
						}

					}
				}
			}
		}
		#endregion

		#region 复制单元格

		/// <summary>
		/// 复制单元格
		/// </summary>
		/// <param name="targetCell"></param>
		/// <param name="sourceCell"></param>
		public static void Copy(this ICell targetCell, ICell sourceCell)
		{
			// An offset of 0 leaves formula row numbers unchanged.
			targetCell.Copy(sourceCell, 0);

		}

		/// <summary>
		/// 复制单元格
		/// </summary>
		/// <param name="targetCell">目标单元格</param>
		/// <param name="sourceCell">源单元格</param>
		/// <param name="rowIndexOffSet">行偏移量</param>
		public static void Copy(this ICell targetCell, ICell sourceCell, int rowIndexOffSet)
		{
			if (sourceCell == null)
			{
				return;
			}
			// Within one workbook the style object is shared directly. Across workbooks it is
			// cloned into a new style, because a style belongs to its workbook.
			bool isSameSheet = sourceCell.Sheet.Equals(targetCell.Sheet);
			bool isSameWorkBook = sourceCell.Sheet.Workbook.Equals(targetCell.Sheet.Workbook);
			if (sourceCell.CellStyle != null)
			{
				if (isSameSheet || isSameWorkBook)
					//如果是同一个sheet或同一个工作簿
					targetCell.CellStyle = sourceCell.CellStyle;
				else
				{
					targetCell.CellStyle = targetCell.Sheet.Workbook.CreateCellStyle();
					targetCell.CellStyle.CloneStyleFrom(sourceCell.CellStyle);
				}
			}
			if (sourceCell.CellComment != null)
			{
				targetCell.CellComment = sourceCell.CellComment;
			}
			if (sourceCell.Hyperlink != null)
			{
				targetCell.Hyperlink = sourceCell.Hyperlink;
			}
			// The target column takes the source column's width. Copying several cells into one
			// column therefore leaves the width of the last one copied.
			targetCell.Sheet.SetColumnWidth(targetCell.ColumnIndex, sourceCell.Sheet.GetColumnWidth(sourceCell.ColumnIndex));
			//赋值条件格式
			targetCell.ChangeSheetConditionalFormatterRang(sourceCell);
			// The cell type is set before the value, so that each case below writes into a cell of
			// the matching type. Blank and other types get only the type.
			targetCell.SetCellType(sourceCell.CellType);
			switch (sourceCell.CellType)
			{
				case CellType.Numeric:
					targetCell.SetCellValue(sourceCell.NumericCellValue);
					break;
				case CellType.String:
					targetCell.SetCellValue(sourceCell.RichStringCellValue);
					break;
				case CellType.Formula:
					// Formula text is stored with its row numbers shifted by rowIndexOffSet and is
					// not evaluated here.
					targetCell.CellFormula = GetTargetCellFormula(sourceCell.CellFormula, rowIndexOffSet);
					break;
				case CellType.Boolean:
					targetCell.SetCellValue(sourceCell.BooleanCellValue);
					break;
				case CellType.Error:
					targetCell.SetCellErrorValue(sourceCell.ErrorCellValue);
					break;
			}
		}

		/// <summary>
		/// 按行偏移量调整公式中的行号
		/// </summary>
		/// <param name="sourceCellFormula"></param>
		/// <param name="rowIndexOffSet"></param>
		/// <returns></returns>
		private static string GetTargetCellFormula(string sourceCellFormula, int rowIndexOffSet)
		{
			if (string.IsNullOrEmpty(sourceCellFormula))
			{
				return "";
			}
			// Matches letter-then-digit tokens such as D3. Group 1 captures only the last letter
			// of the repetition, so AB3 is recorded under the key B with row 3.
			System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"([A-Za-z])+([0-9]\d*)");
			System.Text.RegularExpressions.MatchCollection matches = regex.Matches(sourceCellFormula);
			if (matches.Count == 0)
			{ //如果没有找到列名如D3，就不替换
				return sourceCellFormula;
			}
			var dict = new Dictionary<string, List<int>>();
			foreach (System.Text.RegularExpressions.Match match in matches)
			{
				if (match.Groups.Count == 3)
				{
					var reg = match.Groups[1].Value; //匹配 D
					//原值中获取到
					List<int> rows = new List<int>();
					if (dict.ContainsKey(reg))
					{
						rows = dict[reg];
					}
					int rowIndex = Convert.ToInt32(match.Groups[2].Value); // 匹配 3
					//当前值中回去
					var sheetRow = rowIndex + rowIndexOffSet;
					if (!rows.Contains(sheetRow))
						rows.Add(sheetRow);
					dict[reg] = rows;
				}
			}

			foreach (var item in dict)
			{
				var key = item.Key;
				var value = item.Value;
				//当前行与原始行有偏差，处理sheetRow
				if (rowIndexOffSet > 0)
					value.Sort((x, y) => { return y - x; });
				else
				{
					value.Sort();
				}

				foreach (var sheetRow in value)
				{
					// A reference followed by a further digit is another row, so D1 does not touch
					// D10.
					sourceCellFormula = System.Text.RegularExpressions.Regex.Replace(sourceCellFormula, key + (sheetRow - rowIndexOffSet).ToString() + "(?![0-9])", key + sheetRow.ToString());
				}
			}
			return sourceCellFormula;
		}

		/// <summary>
		/// 克隆样式
		/// </summary>
		/// <param name="cell"></param>
		/// <param name="source"></param>
		public static void CloneStyleFrom(this ICell cell, ICell source)
		{
			if (source.CellStyle != null)
			{
				// A new style is always created here, even within one workbook, so later changes
				// to this cell's style do not affect the source.
				var style = cell.Sheet.Workbook.CreateCellStyle();
				style.CloneStyleFrom(source.CellStyle);
				cell.CellStyle = style;
			}
		}
		#endregion

		#region 计算

		/// <summary>
		/// 计算单元格公式
		/// </summary>
		public static void ProcessFormula(this ICell cell)
		{
			//单元格不为空and是函数
			if (cell != null && cell.CellType.Equals(CellType.Formula))
			{
				// CellFormula.Create and Calculate do the evaluation. A null result leaves the
				// cell unchanged.
				var formula = (CellFormula.Create(cell, cell.CellFormula, FormulaType.Default));
				string result;
				FormulaValueType type;
				formula.Calculate(out result, out type);

				if (result == null)
				{
					return;
				}

				//判断类型【value=value type=type】
				if (type.Equals(FormulaValueType.Formula))
				{
					// A result that is itself a formula is written back as the cell's formula. A
					// blank result is ignored.
					if (!string.IsNullOrWhiteSpace(result))
					{
						//设置公式可能会修复计算公式结果
						cell.SetCellFormula(result);
					}
				}
				else if (type.Equals(FormulaValueType.String))
				{
					//将值转变为对应类型
					cell.SetCellType(CellType.String);
					double vDouble;
					// The parse order decides the type. "12" becomes a number before a date parse
					// is tried, "true" becomes a boolean, a parsable date becomes a date, and any
					// other text stays a string.
					if (double.TryParse(result, out vDouble))
					{
						cell.SetCellValue(vDouble);
						return;
					}
					bool vBoolean;
					if (bool.TryParse(result, out vBoolean))
					{
						cell.SetCellValue(vBoolean);
						return;
					}
					DateTime vDateTime;
					if (DateTime.TryParse(result, out vDateTime))
					{
						cell.SetCellValue(vDateTime);
						return;
					}
					cell.SetCellValue(result);
				}
			}
		}

		/// <summary>
		/// 获取单元格值，全转为字符串
		/// </summary>
		/// <param name="cell"></param>
		/// <returns></returns>
		public static string GetStringValue(this ICell cell)
		{
			if (cell != null)
			{
				switch (cell.CellType)
				{
					case CellType.Numeric:
						{
							// Formula cells return the formula text, not a computed value. Blank
							// and error cells fall through to an empty string.
							return cell.NumericCellValue.ToString();
						}
					case CellType.String:
						{
							return cell.StringCellValue;
						}
					case CellType.Boolean:
						{
							return cell.BooleanCellValue.ToString();
						}
					case CellType.Formula:
						{
							return cell.CellFormula;
						}
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// 获取单元格值，转为数字
		/// </summary>
		/// <param name="cell"></param>
		/// <param name="processFormula"></param>
		/// <returns></returns>
		public static double GetNumericCellValue(this ICell cell, bool processFormula = true)
		{
			if (cell != null)
			{
				switch (cell.CellType)
				{
					case CellType.Numeric:
						{
							return cell.NumericCellValue;
						}
					case CellType.Formula:
						{
							// ProcessFormula stores the result in the cell, so the type is checked
							// again afterwards. Only a numeric result is returned and anything
							// else gives 0. With processFormula false a formula gives 0, as do
							// strings, booleans, blanks and a null cell.
							if (processFormula)
							{
								ProcessFormula(cell);
								return cell.CellType == CellType.Numeric ? cell.NumericCellValue : 0;
							}
							return 0;
						}
				}
			}
			return 0;
		}
		#endregion

		#region 条件格式

		/// <summary>
		/// 单元格设置条件格式
		/// </summary>
		/// <param name="cell"></param>
		/// <param name="cfrs"></param>
		public static void AddConditionalFormattingRules(this ICell cell, IConditionalFormattingRule[] cfrs)
		{
			// Adds a new conditional formatting entry covering only this cell, even where an
			// existing entry already carries the same rules.
			var regions = new[]{
				new CellRangeAddress(cell.RowIndex, cell.RowIndex, cell.ColumnIndex, cell.ColumnIndex)
			};
			cell.Sheet.SheetConditionalFormatting.AddConditionalFormatting(regions, cfrs);
		}

		/// <summary>
		/// 获取单元格条件格式规则
		/// </summary>
		/// <param name="cell"></param>
		public static IConditionalFormattingRule[] GetConditionalFormattingRules(this ICell cell)
		{
			var list = new List<IConditionalFormattingRule>();
			var sheetCF = cell.Sheet.SheetConditionalFormatting;
			// Collects the rules of every entry whose ranges include the cell. A rule reached
			// through several entries appears once for each of them.
			for (int i = 0; i < sheetCF.NumConditionalFormattings; i++)
			{
				var cf = sheetCF.GetConditionalFormattingAt(i);
				if (cell.ExistConditionalFormatting(cf))
				{
					for (var r = 0; r < cf.NumberOfRules; r++)
					{
						list.Add(cf.GetRule(r));
					}

				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// 判断单元格是否位于条件格式范围内
		/// </summary>
		private static bool ExistConditionalFormatting(this ICell cell, IConditionalFormatting cf)
		{
			var ranges = cf.GetFormattingRanges();
			foreach (var range in ranges)
			{
				if (cell.RowIndex >= range.FirstRow && cell.RowIndex <= range.LastRow
					&& cell.ColumnIndex >= range.FirstColumn && cell.ColumnIndex <= range.LastColumn)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// 修改单元格sheet条件格式范围，扩大区域
		/// </summary>
		/// <param name="targetCell"></param>
		/// <param name="sourceCell"></param>
		public static void ChangeSheetConditionalFormatterRang(this ICell targetCell, ICell sourceCell)
		{
			//复制条件格式
			var sheetCF = sourceCell.Sheet.SheetConditionalFormatting;
			if (sheetCF != null)
			{
				// Reads the source sheet's conditional formatting. For every range that contains
				// the source cell but not the target, a copy shifted by the row difference is
				// added, with the columns unchanged. Example: a range over rows 2–2 with source
				// row 2 and target row 5 adds rows 5–5.
				for (int c = 0, count = sheetCF.NumConditionalFormattings; c < count; c++)
				{
					var cf = sheetCF.GetConditionalFormattingAt(c);
					var ranges = cf.GetFormattingRanges();
					var rangesAdd = new List<CellRangeAddress>();
					rangesAdd.AddRange(ranges);
					//条件格式
					var rules = new IConditionalFormattingRule[cf.NumberOfRules];
					for (int r = 0; r < cf.NumberOfRules; r++)
					{
						rules[r] = cf.GetRule(r);
					}
					foreach (var range in ranges)
					{
						if (sourceCell.IsCellInRang(range) && !targetCell.IsCellInRang(range))
						{
							var newRange = range.Copy();
							newRange.FirstRow += targetCell.RowIndex - sourceCell.RowIndex;
							newRange.LastRow += targetCell.RowIndex - sourceCell.RowIndex;
							rangesAdd.Add(newRange);
						}
					}
					// A formatting entry is removed and re-added with the extra ranges and the
					// same rules only when something was actually added. Untouched entries keep
					// their position. A re-added entry goes to the end and is not read again, and
					// the next entry moves into index c, so c is read again.
					if (rangesAdd.Count > ranges.Length)
					{
						sheetCF.RemoveConditionalFormatting(c);
						sheetCF.AddConditionalFormatting(rangesAdd.ToArray(), rules);
						c--;
						count--;
					}
				}
			}
		}

		/// <summary>
		/// 判断单元格是否在范围内
		/// </summary>
		private static bool IsCellInRang(this ICell cell, CellRangeAddress rang)
		{
			// Bounds are inclusive on both rows and columns, as in ExistConditionalFormatting.
			if (cell.ColumnIndex >= rang.FirstColumn && cell.ColumnIndex <= rang.LastColumn
				&& cell.RowIndex >= rang.FirstRow && cell.RowIndex <= rang.LastRow)
			{
				return true;
			}
			return false;
		}
		#endregion
	}

}
