/*
 * Extension methods over NPOI sheets that keep merged regions, pictures, text boxes and page
 * breaks in step when rows are inserted, removed or copied, and that copy one sheet's content,
 * print settings, headers and footers and conditional formats into another. InsertRows and
 * RemoveRows snapshot or move merged regions, shift the rows, then move pictures, page breaks and
 * text boxes by the same span, and finally drop null merged-region entries; CopyRows builds on
 * InsertRows. Range filters all go through IsInternalOrIntersect, where a null bound means no
 * limit on that side. HSSF and XSSF sheets take separate paths for drawings, and text boxes and
 * ResetPicture act only on XSSF sheets. Several XSSF helpers read private NPOI fields by
 * reflection, and GetActualLastRowNum may create empty rows so that drawings fall inside
 * LastRowNum.
 */
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend.DataInfo;
using Kingdee.BOS.Util;
using NPOI;
using NPOI.HSSF.UserModel;
using NPOI.OpenXml4Net.OPC;
using NPOI.OpenXmlFormats.Dml;
using NPOI.SS;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using NPOI.XSSF.UserModel.Extensions;
using NPOI.XSSF.UserModel.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using CT_CfRule = NPOI.OpenXmlFormats.Spreadsheet.CT_CfRule;
using CT_Cfvo = NPOI.OpenXmlFormats.Spreadsheet.CT_Cfvo;
using CT_Col = NPOI.OpenXmlFormats.Spreadsheet.CT_Col;
using CT_Color = NPOI.OpenXmlFormats.Spreadsheet.CT_Color;
using CT_ColorScale = NPOI.OpenXmlFormats.Spreadsheet.CT_ColorScale;
using CT_ConditionalFormatting = NPOI.OpenXmlFormats.Spreadsheet.CT_ConditionalFormatting;
using CT_DataBar = NPOI.OpenXmlFormats.Spreadsheet.CT_DataBar;
using CT_Extension = NPOI.OpenXmlFormats.Spreadsheet.CT_Extension;
using CT_ExtensionList = NPOI.OpenXmlFormats.Spreadsheet.CT_ExtensionList;
using CT_IconSet = NPOI.OpenXmlFormats.Spreadsheet.CT_IconSet;
using CT_Row = NPOI.OpenXmlFormats.Spreadsheet.CT_Row;
using CT_Worksheet = NPOI.OpenXmlFormats.Spreadsheet.CT_Worksheet;
using CT_Drawing = NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_Drawing;
using CT_NonVisualDrawingProps = NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_NonVisualDrawingProps;
using CT_OneCellAnchor = NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_OneCellAnchor;
using CT_Shape = NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_Shape;
using CT_ShapeNonVisual = NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_ShapeNonVisual;
using CT_ShapeProperties = NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_ShapeProperties;
using CT_TextBody = NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_TextBody;
using CT_TwoCellAnchor = NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_TwoCellAnchor;
using IEG_Anchor = NPOI.OpenXmlFormats.Dml.Spreadsheet.IEG_Anchor;

namespace Kingdee.BOS.ExcelPrint.Core.NPOIExtend
{
	/// <summary>
	/// Holds no state; every method works only on the objects passed in.
	/// </summary>
	public static class SheetExtend
	{
		/// <summary>
		/// The three sections share one budget of 249 characters (255 - 6), filled left first, then
		/// center, then right. A section that overruns is cut, and every later section becomes
		/// empty. Example: a 200-character left and a 60-character center leave the center cut to
		/// 49 characters and the right set to an empty string. A null header or footer is ignored.
		/// </summary>
		public static void SetHFValue(this IHeaderFooter hf, string left, string center, string right)
		{
			if (hf != null)
			{
				int maxLen = 255 - 6;
				hf.Left = ValidateHeaderAndFooter(left, ref maxLen);
				hf.Center = ValidateHeaderAndFooter(center, ref maxLen);
				hf.Right = ValidateHeaderAndFooter(right, ref maxLen);
			}
		}

		/// <summary>
		/// Copies the source's three sections into dest through SetHFValue, so the same length
		/// budget applies. For an XSSF source whose raw Text does not begin with a &amp;L, &amp;C
		/// or &amp;R section code, the source's own sections are cleared first and the whole text
		/// is put into its center. Text with no section codes therefore ends up centered in dest. A
		/// null on either side makes the call do nothing.
		/// </summary>
		public static void Copy(this IHeaderFooter dest, IHeaderFooter source)
		{
			if (dest != null && source != null)
			{
				if (source is XSSFHeaderFooter)
				{
					string text = (source as XSSFHeaderFooter).Text;
					// A null Text skips this rewrite, and the sections are copied as they are.
					if (text != null && !text.StartsWith("&L", StringComparison.OrdinalIgnoreCase) && !text.StartsWith("&C", StringComparison.OrdinalIgnoreCase) && !text.StartsWith("&R", StringComparison.OrdinalIgnoreCase))
					{
						source.Left = string.Empty;
						source.Right = string.Empty;
						source.Center = string.Empty;
						source.Center = text;
					}
				}
				dest.SetHFValue(source.Left, source.Center, source.Right);
			}
		}

		/// <summary>
		/// Returns str cut to the remaining budget and lowers the budget by what was used. Once the
		/// budget is 0, every further call returns an empty string. Example: with a budget of 49, a
		/// 60-character string gives remaining -11, so the first 49 characters are returned and the
		/// budget drops to 0. With the same budget, a 30-character string is returned whole and
		/// leaves 19.
		/// </summary>
		private static string ValidateHeaderAndFooter(string str, ref int maxLen)
		{
			if (maxLen == 0)
			{
				return "";
			}
			int remaining = maxLen - str.Length;
			if (remaining < 0)
			{
				maxLen = 0;
				return str.Substring(0, str.Length + remaining);
			}
			maxLen = remaining;
			return str;
		}

		/// <summary>
		/// The default header and footer are always copied. For two XSSF sheets, the even-page pair
		/// is copied only when the source's XML sets differentOddEven, and the first-page pair only
		/// when it sets differentFirst. If the source has a header/footer VML drawing, the target's
		/// package part gets a new internal relationship to that same target URI. The target then
		/// points at the source's drawing part; no new part is created.
		/// </summary>
		public static void CopyHeaderFooter(this ISheet target, ISheet source)
		{
			target.Header.Copy(source.Header);
			target.Footer.Copy(source.Footer);
			if (target is XSSFSheet && source is XSSFSheet)
			{
				XSSFSheet sourceSheet = source as XSSFSheet;
				XSSFSheet targetSheet = target as XSSFSheet;
				bool isDifferentFirst = false;
				if (sourceSheet.IsDifferentOddEven(out isDifferentFirst))
				{
					targetSheet.EvenHeader.Copy(sourceSheet.EvenHeader);
					targetSheet.EvenFooter.Copy(sourceSheet.EvenFooter);
				}
				if (isDifferentFirst)
				{
					targetSheet.FirstHeader.Copy(sourceSheet.FirstHeader);
					targetSheet.FirstFooter.Copy(sourceSheet.FirstFooter);
				}
				PackageRelationship hfDrawingRelationship = sourceSheet.GetHFDrawingRelationship();
				if (hfDrawingRelationship != null)
				{
					targetSheet.GetPackagePart().AddRelationship(hfDrawingRelationship.TargetUri, TargetMode.Internal, hfDrawingRelationship.RelationshipType);
				}
			}
		}

		/// <summary>
		/// Reads the flags from the sheet's stored XML part, not from the in-memory sheet object.
		/// When the package part is not a ZipPackagePart, the whole workbook is saved to a buffer
		/// and reloaded through WorkbookExtend.LoadWorkbook. The sheet with the same name in that
		/// copy is read instead. Each such call therefore costs a full save and reload.
		/// </summary>
		public static bool IsDifferentOddEven(this XSSFSheet sheet, out bool isDifferentFirst)
		{
			bool isDifferentOddEven = false;
			isDifferentFirst = false;
			PackagePart packagePart = sheet.GetPackagePart();
			if (!(packagePart is ZipPackagePart))
			{
				byte[] buffer = sheet.Workbook.SaveToBuffer();
				XSSFWorkbook workbook = WorkbookExtend.LoadWorkbook(buffer) as XSSFWorkbook;
				packagePart = (workbook.GetSheet(sheet.SheetName) as XSSFSheet).GetPackagePart();
			}
			XmlDocument xmlDocument;
			using (System.IO.Stream partStream = packagePart.GetInputStream())
			{
				xmlDocument = POIXMLDocumentPart.ConvertStreamToXml(partStream);
			}
			// Only the first headerFooter element is examined. int.TryParse leaves 0 when parsing
			// fails, so a flag counts as set only when its value parses to 1. With no such
			// element, both results stay false.
			XmlNodeList headerFooterNodes = xmlDocument.GetElementsByTagName("headerFooter");
			if (headerFooterNodes != null && headerFooterNodes.Count > 0)
			{
				XmlNode headerFooterNode = headerFooterNodes[0];
				foreach (XmlAttribute attribute in headerFooterNode.Attributes)
				{
					if (attribute.Name.Equals("differentOddEven", StringComparison.OrdinalIgnoreCase))
					{
						int oddEvenValue = 0;
						int.TryParse(attribute.Value, out oddEvenValue);
						isDifferentOddEven = (oddEvenValue == 1);
					}
					else if (attribute.Name.Equals("differentFirst", StringComparison.OrdinalIgnoreCase))
					{
						int firstValue = 0;
						int.TryParse(attribute.Value, out firstValue);
						isDifferentFirst = (firstValue == 1);
					}
				}
			}
			return isDifferentOddEven;
		}

		/// <summary>
		/// Returns the first relationship of the sheet's package part whose target URI ends with
		/// vmlDrawing1.vml, ignoring case. Returns null for a null sheet or when nothing matches.
		/// </summary>
		public static PackageRelationship GetHFDrawingRelationship(this XSSFSheet sheet)
		{
			if (sheet != null)
			{
				PackageRelationshipCollection relationships = sheet.GetPackagePart().Relationships;
				foreach (PackageRelationship relationship in relationships)
				{
					if (relationship.TargetUri.ToString().EndsWith("vmlDrawing1.vml", StringComparison.OrdinalIgnoreCase))
					{
						return relationship;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Adds the region only when it intersects no existing merged region; otherwise the call
		/// does nothing and reports nothing. When the region is added, AddMergedRegion2 blanks
		/// every cell except the top-left one in rows that already exist.
		/// </summary>
		public static void AddMergedRegion(this ISheet sheet, MergedRegionInfo regionInfo)
		{
			CellRangeAddress cellAddress = new CellRangeAddress(regionInfo.FirstRow, regionInfo.LastRow, regionInfo.FirstCol, regionInfo.LastCol);
			bool intersects = IsIntersectMergedRegion(sheet, cellAddress);
			if (!intersects)
			{
				AddMergedRegion2(sheet, regionInfo, cellAddress);
			}
		}

		/// <summary>
		/// Collects every merged region that overlaps the requested box, with shared rows or
		/// columns counting. They are ordered highest index first, so removing by index never
		/// shifts a region still waiting to be removed. The box grows to the union of those
		/// regions; if it grew, the overlapping regions are removed and the union is added when it
		/// clashes with no remaining region. Example: a request for rows 2..3, cols 0..1 next to a
		/// region at rows 1..4, cols 1..2 becomes rows 1..4, cols 0..2 and replaces that region.
		/// </summary>
		public static void AddOrExpandMergedRegion(this ISheet sheet, int minRow, int maxRow, int minCol, int maxCol)
		{
			IOrderedEnumerable<MergedRegionInfo> regions = sheet.GetMergedRegionInfos(minRow, maxRow, minCol, maxCol, onlyInternal: false).OrderByDescending((MergedRegionInfo r) => r.Index);
			// With no overlapping region, the requested box is added directly through the
			// intersection-checked AddMergedRegion.
			if (regions == null || regions.Count() == 0)
			{
				AddMergedRegion(sheet, new MergedRegionInfo(minRow, maxRow, minCol, maxCol));
			}
			else
			{
				bool expanded = false;
				foreach (MergedRegionInfo region in regions)
				{
					if (region.FirstRow < minRow)
					{
						minRow = region.FirstRow;
						expanded = true;
					}
					if (region.LastRow > maxRow)
					{
						maxRow = region.LastRow;
						expanded = true;
					}
					if (region.FirstCol < minCol)
					{
						minCol = region.FirstCol;
						expanded = true;
					}
					if (region.LastCol > maxCol)
					{
						maxCol = region.LastCol;
						expanded = true;
					}
				}
				if (expanded)
				{
					foreach (MergedRegionInfo region in regions)
					{
						sheet.RemoveMergedRegion(region.Index);
					}
					CellRangeAddress cellAddress = new CellRangeAddress(minRow, maxRow, minCol, maxCol);
					bool intersects = IsIntersectMergedRegion(sheet, cellAddress);
					if (!intersects)
					{
						AddMergedRegion2(sheet, new MergedRegionInfo(minRow, maxRow, minCol, maxCol), cellAddress);
					}
					else
					{
						foreach (MergedRegionInfo region in regions)
						{
							AddMergedRegion(sheet, region);
						}
					}
				}
				// Runs after either branch, so regions left with identical bounds and null entries
				// are cleared.
				sheet.RemoveSameMergedRegion();
			}
		}

		public static void RemoveSameMergedRegion(this ISheet sheet)
		{
			List<MergedRegionInfo> mergedRegionInfos = sheet.GetMergedRegionInfos();
			// The key is built from the four bounds: rows 0..1 with cols 0..3 give "0-1-0-3". Only
			// keys shared by more than one region are treated as duplicates.
			IEnumerable<IGrouping<string, MergedRegionInfo>> duplicateGroups = from g in (from r in mergedRegionInfos
				group r by $"{r.FirstRow}-{r.LastRow}-{r.FirstCol}-{r.LastCol}").Where((IGrouping<string, MergedRegionInfo> g) => g.Count() > 1)
				select g;
			List<MergedRegionInfo> allDuplicates = new List<MergedRegionInfo>();
			foreach (IGrouping<string, MergedRegionInfo> group in duplicateGroups)
			{
				// In each group of identical ranges, the region with the lowest index is kept. The
				// others of all groups are removed highest index first so that the remaining
				// indexes stay valid.
				List<MergedRegionInfo> duplicates = group.OrderByDescending((MergedRegionInfo i) => i.Index).ToList();
				if (duplicates.Count > 0)
				{
					duplicates.Remove(duplicates.Last());
				}
				allDuplicates.AddRange(duplicates);
			}
			foreach (MergedRegionInfo duplicate in allDuplicates.OrderByDescending((MergedRegionInfo i) => i.Index))
			{
				sheet.RemoveMergedRegion(duplicate.Index);
			}
			// Null entries left in the merged-region list are cleared last.
			sheet.RemoveIllegalMergedRegion();
		}

		/// <summary>
		/// With no bounds, every non-null merged region matches.
		/// </summary>
		public static List<MergedRegionInfo> GetMergedRegionInfos(this ISheet sheet)
		{
			return sheet.GetMergedRegionInfos(null, null, null, null);
		}

		/// <summary>
		/// Unlike the overload with onlyInternal, this one keeps only regions lying wholly inside
		/// the bounds.
		/// </summary>
		public static List<MergedRegionInfo> GetMergedRegionInfos(this ISheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol)
		{
			return sheet.GetMergedRegionInfos(minRow, maxRow, minCol, maxCol, onlyInternal: true);
		}

		/// <summary>
		/// Returns a MergedRegionInfo for each non-null merged region that passes
		/// IsInternalOrIntersect. Each one carries the region's current index so callers can later
		/// remove it by index. These indexes hold only until the sheet's merged-region list
		/// changes, which is why removers sort them in descending order.
		/// </summary>
		public static List<MergedRegionInfo> GetMergedRegionInfos(this ISheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol, bool onlyInternal)
		{
			List<MergedRegionInfo> result = new List<MergedRegionInfo>();
			for (int i = 0; i < sheet.NumMergedRegions; i++)
			{
				CellRangeAddress mergedRegion = sheet.GetMergedRegion(i);
				if (mergedRegion != null && IsInternalOrIntersect(minRow, maxRow, minCol, maxCol, mergedRegion.FirstRow, mergedRegion.LastRow, mergedRegion.FirstColumn, mergedRegion.LastColumn, onlyInternal))
				{
					result.Add(new MergedRegionInfo(i, mergedRegion.FirstRow, mergedRegion.LastRow, mergedRegion.FirstColumn, mergedRegion.LastColumn));
				}
			}
			return result;
		}

		public static void RemoveMergedRegions(this ISheet sheet)
		{
			sheet.RemoveMergedRegions(null, null, null, null);
		}

		/// <summary>
		/// Each pass removes the matching regions from the highest index down, so the removals do
		/// not disturb indexes still to be used. Passes repeat until a fresh query finds no match.
		/// Only regions wholly inside the bounds are removed; regions that merely overlap stay.
		/// </summary>
		public static void RemoveMergedRegions(this ISheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol)
		{
			List<MergedRegionInfo> regions;
			do
			{
				regions = (from r in sheet.GetMergedRegionInfos(minRow, maxRow, minCol, maxCol)
					orderby r.Index descending
					select r).ToList();
				foreach (MergedRegionInfo region in regions)
				{
					sheet.RemoveMergedRegion(region.Index);
				}
			}
			while (regions.Count > 0);
		}

		public static void MoveMergedRegions(this ISheet sheet, int moveRowCount, int moveColCount = 0)
		{
			sheet.MoveMergedRegions(null, null, null, null, moveRowCount, moveColCount);
		}

		/// <summary>
		/// Adds the counts to the bounds of each region wholly inside the range. The change is made
		/// on the CellRangeAddress returned by GetMergedRegion. Negative counts move regions up or
		/// left.
		/// </summary>
		public static void MoveMergedRegions(this ISheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol, int moveRowCount, int moveColCount = 0)
		{
			for (int i = 0; i < sheet.NumMergedRegions; i++)
			{
				CellRangeAddress mergedRegion = sheet.GetMergedRegion(i);
				if (IsInternalOrIntersect(minRow, maxRow, minCol, maxCol, mergedRegion.FirstRow, mergedRegion.LastRow, mergedRegion.FirstColumn, mergedRegion.LastColumn, true))
				{
					mergedRegion.FirstRow += moveRowCount;
					mergedRegion.LastRow += moveRowCount;
					mergedRegion.FirstColumn += moveColCount;
					mergedRegion.LastColumn += moveColCount;
				}
			}
		}

		/// <summary>
		/// Removes null merged-region entries. After a removal, both i and the count step back, so
		/// the entry that moved into slot i is checked as well.
		/// </summary>
		private static void RemoveIllegalMergedRegion(this ISheet sheet)
		{
			int regionCount = sheet.NumMergedRegions;
			for (int i = 0; i < regionCount; i++)
			{
				if (sheet.GetMergedRegion(i) == null)
				{
					sheet.RemoveMergedRegion(i);
					i--;
					regionCount--;
				}
			}
		}

		/// <summary>
		/// Returns the top row of the chain of merged regions that row lRow belongs to. Each step
		/// takes the smallest FirstRow among regions touching the current row and repeats from
		/// there until the value stops changing. Example: with regions at rows 8..10 and 5..8,
		/// starting at 10 gives 8, then 5, then 5 again, so 5 is returned. Before each recursive
		/// call, the depth goes through RecursionLimitUtils.Run with a limit of 100.
		/// </summary>
		private static int GetMergedRegionStartRow(this ISheet sheet, int lRow, int depth = 1)
		{
			int num = lRow;
			List<MergedRegionInfo> mergedRegionInfos = sheet.GetMergedRegionInfos(num, num, null, null, onlyInternal: false);
			foreach (MergedRegionInfo item in mergedRegionInfos)
			{
				if (item.FirstRow < num)
				{
					num = item.FirstRow;
				}
			}
			if (num == lRow)
			{
				return num;
			}
			int depth2 = depth;
			RecursionLimitUtils.Run(ref depth2, 100, "SheetExtend.GetMergedRegionStartRow");
			return GetMergedRegionStartRow(sheet, num, depth2);
		}

		/// <summary>
		/// True when any merged region overlaps row rowIndex, even one that only passes through it.
		/// </summary>
		private static bool ContainMergedRegion(this ISheet sheet, int rowIndex)
		{
			List<MergedRegionInfo> mergedRegionInfos = sheet.GetMergedRegionInfos(rowIndex, rowIndex, null, null, onlyInternal: false);
			if (mergedRegionInfos == null)
			{
				return false;
			}
			return mergedRegionInfos.Count > 0;
		}

		/// <summary>
		/// Mirrors GetMergedRegionStartRow downward, following chains of merged regions through
		/// their largest LastRow. Example: regions at rows 3..6 and 6..9, starting from row 3, give
		/// 6, then 9.
		/// </summary>
		private static int GetMergedRegionEndRow(this ISheet sheet, int lRow, int depth = 1)
		{
			int num = lRow;
			List<MergedRegionInfo> mergedRegionInfos = sheet.GetMergedRegionInfos(num, num, null, null, onlyInternal: false);
			foreach (MergedRegionInfo item in mergedRegionInfos)
			{
				if (item.LastRow > num)
				{
					num = item.LastRow;
				}
			}
			if (num == lRow)
			{
				return num;
			}
			int depth2 = depth;
			RecursionLimitUtils.Run(ref depth2, 100, "SheetExtend.GetMergedRegionEndRow");
			return GetMergedRegionEndRow(sheet, num, depth2);
		}

		/// <summary>
		/// True when any existing merged region intersects cellAddress. A null MergedRegions list
		/// counts as no intersection.
		/// </summary>
		private static bool IsIntersectMergedRegion(ISheet sheet, CellRangeAddress cellAddress)
		{
			bool result = sheet.MergedRegions != null && sheet.MergedRegions.Any((CellRangeAddress x) => x.Intersects(cellAddress));
			return result;
		}

		/// <summary>
		/// Adds the region without any check, then sets every existing cell other than the top-left
		/// one to Blank, so only the top-left value remains in the merged area. Missing rows and
		/// cells are skipped, not created. Example: rows 3..4 with cols 1..2 blank cells (3,2),
		/// (4,1) and (4,2).
		/// </summary>
		private static void AddMergedRegion2(ISheet sheet, MergedRegionInfo regionInfo, CellRangeAddress cellAddress)
		{
			sheet.AddMergedRegion(cellAddress);
			for (int i = regionInfo.FirstRow; i <= regionInfo.LastRow; i++)
			{
				IRow row = sheet.GetRow(i);
				if (row == null)
				{
					continue;
				}
				for (int j = regionInfo.FirstCol; j <= regionInfo.LastCol; j++)
				{
					if (i != regionInfo.FirstRow || j != regionInfo.FirstCol)
					{
						ICell cell = row.GetCell(j);
						if (cell != null)
						{
							cell.SetCellType(CellType.Blank);
						}
					}
				}
			}
		}

		/// <summary>
		/// Stores the bytes in the workbook as a PNG picture, whatever their real format. The
		/// picture is anchored at the two cells and offsets in picInfo, with MoveDontResize. HSSF
		/// shapes get fill, line style, line colour and width from PicturesStyle, with LineWidth
		/// truncated to int; XSSF shapes get only IsNoFill.
		/// </summary>
		public static void AddPicture(this ISheet sheet, PictureInfo picInfo)
		{
			int pictureIdx = sheet.Workbook.AddPicture(picInfo.PictureData, PictureType.PNG);
			IClientAnchor clientAnchor = sheet.Workbook.GetCreationHelper().CreateClientAnchor();
			clientAnchor.Col1 = picInfo.Col1;
			clientAnchor.Col2 = picInfo.Col2;
			clientAnchor.Row1 = picInfo.Row1;
			clientAnchor.Row2 = picInfo.Row2;
			clientAnchor.Dx1 = picInfo.Dx1;
			clientAnchor.Dx2 = picInfo.Dx2;
			clientAnchor.Dy1 = picInfo.Dy1;
			clientAnchor.Dy2 = picInfo.Dy2;
			clientAnchor.AnchorType = AnchorType.MoveDontResize;
			IDrawing drawing = sheet.CreateDrawingPatriarch();
			IPicture picture = drawing.CreatePicture(clientAnchor, pictureIdx);
			if (sheet is HSSFSheet)
			{
				HSSFShape hssfShape = (HSSFShape)picture;
				hssfShape.FillColor = picInfo.PicturesStyle.FillColor;
				hssfShape.IsNoFill = picInfo.PicturesStyle.IsNoFill;
				hssfShape.LineStyle = picInfo.PicturesStyle.LineStyle;
				hssfShape.LineStyleColor = picInfo.PicturesStyle.LineStyleColor;
				hssfShape.LineWidth = (int)picInfo.PicturesStyle.LineWidth;
			}
			else if (sheet is XSSFSheet)
			{
				XSSFShape xssfShape = (XSSFShape)picture;
				xssfShape.IsNoFill = picInfo.PicturesStyle.IsNoFill;
			}
		}

		/// <summary>
		/// With no bounds, this returns every picture on an HSSF sheet and every two-cell-anchored
		/// picture on an XSSF sheet.
		/// </summary>
		public static List<PictureInfo> GetAllPictureInfos(this ISheet sheet)
		{
			return sheet.GetAllPictureInfos(null, null, null, null, onlyInternal: true);
		}

		/// <summary>
		/// Any sheet that is not an HSSFSheet is cast to XSSFSheet, so any other ISheet type makes
		/// the cast throw InvalidCastException.
		/// </summary>
		public static List<PictureInfo> GetAllPictureInfos(this ISheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol, bool onlyInternal = true)
		{
			if (sheet is HSSFSheet)
			{
				return GetAllPictureInfos((HSSFSheet)sheet, minRow, maxRow, minCol, maxCol, onlyInternal);
			}
			return GetAllPictureInfos((XSSFSheet)sheet, minRow, maxRow, minCol, maxCol, onlyInternal);
		}

		/// <summary>
		/// Removes every picture on the sheet, using the wholly-inside test with open bounds.
		/// </summary>
		public static void RemovePictures(this ISheet sheet)
		{
			sheet.RemovePictures(null, null, null, null);
		}

		public static void RemovePictures(this ISheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol, bool onlyInternal = true)
		{
			if (sheet is HSSFSheet)
			{
				RemovePictures((HSSFSheet)sheet, minRow, maxRow, minCol, maxCol, onlyInternal);
			}
			else
			{
				RemovePictures((XSSFSheet)sheet, minRow, maxRow, minCol, maxCol, onlyInternal);
			}
		}

		public static void MovePictures(this ISheet sheet, int moveRowCount = 0, int moveColCount = 0)
		{
			sheet.MovePictures(null, null, null, null, true, moveRowCount, moveColCount);
		}

		/// <summary>
		/// With onlyInternal true and a null maxRow, the upper bound defaults to each picture's own
		/// Row2. Every picture starting at or below minRow therefore matches. InsertRows and
		/// RemoveRows rely on this to move everything below the edited rows.
		/// </summary>
		public static void MovePictures(this ISheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol, bool onlyInternal = true, int moveRowCount = 0, int moveColCount = 0)
		{
			if (sheet is HSSFSheet)
			{
				MovePictures(sheet as HSSFSheet, minRow, maxRow, minCol, maxCol, onlyInternal, moveRowCount, moveColCount);
			}
			else
			{
				MovePictures(sheet as XSSFSheet, minRow, maxRow, minCol, maxCol, onlyInternal, moveRowCount, moveColCount);
			}
		}

		/// <summary>
		/// Walks the children of the HSSF patriarch and shifts every shape whose anchor is a client
		/// anchor, so non-picture shapes move too. Shapes nested inside groups are not visited. A
		/// sheet with no patriarch is left unchanged.
		/// </summary>
		private static void MovePictures(HSSFSheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol, bool onlyInternal, int moveRowCount, int moveColCount)
		{
			if (sheet.DrawingPatriarch is HSSFShapeContainer)
			{
				HSSFShapeContainer container = sheet.DrawingPatriarch as HSSFShapeContainer;
				IList<HSSFShape> children = container.Children;
				foreach (HSSFShape shape in children)
				{
					IClientAnchor clientAnchor = shape.Anchor as IClientAnchor;
					if (clientAnchor != null && IsInternalOrIntersect(minRow, maxRow, minCol, maxCol, clientAnchor.Row1, clientAnchor.Row2, clientAnchor.Col1, clientAnchor.Col2, onlyInternal))
					{
						clientAnchor.Row1 += moveRowCount;
						clientAnchor.Row2 += moveRowCount;
						clientAnchor.Col1 += moveColCount;
						clientAnchor.Col2 += moveColCount;
					}
				}
			}
		}

		/// <summary>
		/// Looks at every XSSFDrawing among the sheet's relations and shifts only XSSFPicture
		/// shapes whose anchors pass the range test.
		/// </summary>
		private static void MovePictures(XSSFSheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol, bool onlyInternal, int moveRowCount, int moveColCount)
		{
			IList<POIXMLDocumentPart> relations = sheet.GetRelations();
			foreach (POIXMLDocumentPart relation in relations)
			{
				if (relation is XSSFDrawing)
				{
					XSSFDrawing drawing = (XSSFDrawing)relation;
					List<XSSFShape> shapes = drawing.GetShapes();
					foreach (XSSFShape shape in shapes)
					{
						if (shape is XSSFPicture)
						{
							XSSFPicture picture = (XSSFPicture)shape;
							IClientAnchor clientAnchor = picture.ClientAnchor;
							if (IsInternalOrIntersect(minRow, maxRow, minCol, maxCol, clientAnchor.Row1, clientAnchor.Row2, clientAnchor.Col1, clientAnchor.Col2, onlyInternal))
							{
								clientAnchor.Row1 += moveRowCount;
								clientAnchor.Row2 += moveRowCount;
								clientAnchor.Col1 += moveColCount;
								clientAnchor.Col2 += moveColCount;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds a PictureInfo for every HSSF picture that has a client anchor and passes the
		/// range test. Each one holds the anchor cells, offsets, image bytes, and fill and line
		/// style, so AddPicture can recreate the picture elsewhere.
		/// </summary>
		private static List<PictureInfo> GetAllPictureInfos(HSSFSheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol, bool onlyInternal)
		{
			List<PictureInfo> result = new List<PictureInfo>();
			if (sheet.DrawingPatriarch is HSSFShapeContainer)
			{
				HSSFShapeContainer container = sheet.DrawingPatriarch as HSSFShapeContainer;
				IList<HSSFShape> children = container.Children;
				foreach (HSSFShape shape in children)
				{
					if (shape is HSSFPicture && shape.Anchor is HSSFClientAnchor)
					{
						HSSFPicture picture = (HSSFPicture)shape;
						HSSFClientAnchor clientAnchor = (HSSFClientAnchor)shape.Anchor;
						if (IsInternalOrIntersect(minRow, maxRow, minCol, maxCol, clientAnchor.Row1, clientAnchor.Row2, clientAnchor.Col1, clientAnchor.Col2, onlyInternal))
						{
							PictureStyle picStyle = new PictureStyle
							{
								IsNoFill = picture.IsNoFill,
								LineStyle = picture.LineStyle,
								LineStyleColor = picture.LineStyleColor,
								LineWidth = picture.LineWidth,
								FillColor = picture.FillColor
							};
							result.Add(new PictureInfo(sheet, clientAnchor.Row1, clientAnchor.Row2, clientAnchor.Col1, clientAnchor.Col2, clientAnchor.Dx1, clientAnchor.Dx2, clientAnchor.Dy1, clientAnchor.Dy2, picture.PictureData.Data, picStyle));
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// The XSSF variant returns only two-cell-anchored pictures, and their style carries just
		/// IsNoFill.
		/// </summary>
		private static List<PictureInfo> GetAllPictureInfos(XSSFSheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol, bool onlyInternal)
		{
			List<PictureInfo> result = new List<PictureInfo>();
			IList<POIXMLDocumentPart> relations = sheet.GetRelations();
			foreach (POIXMLDocumentPart relation in relations)
			{
				if (relation is XSSFDrawing)
				{
					XSSFDrawing drawing = (XSSFDrawing)relation;
					List<XSSFShape> shapes = drawing.GetShapes();
					foreach (XSSFShape shape in shapes)
					{
						if (shape is XSSFPicture)
						{
							XSSFPicture picture = (XSSFPicture)shape;
							IClientAnchor clientAnchor = picture.ClientAnchor;
							if (clientAnchor.IsTwoCellAnchor() && IsInternalOrIntersect(minRow, maxRow, minCol, maxCol, clientAnchor.Row1, clientAnchor.Row2, clientAnchor.Col1, clientAnchor.Col2, onlyInternal))
							{
								PictureStyle picStyle = new PictureStyle
								{
									IsNoFill = picture.IsNoFill
								};
								result.Add(new PictureInfo(sheet, clientAnchor.Row1, clientAnchor.Row2, clientAnchor.Col1, clientAnchor.Col2, clientAnchor.Dx1, clientAnchor.Dx2, clientAnchor.Dy1, clientAnchor.Dy2, picture.PictureData.Data, picStyle));
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// The anchor counts as two-cell when reading Col2 succeeds, and as not two-cell when the
		/// read throws. The discard assignment is there only to force the read.
		/// </summary>
		public static bool IsTwoCellAnchor(this IClientAnchor anchor)
		{
			try
			{
				_ = anchor.Col2;
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Removes HSSF pictures that have a client anchor and pass the range test; all other
		/// shapes stay.
		/// </summary>
		private static void RemovePictures(HSSFSheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol, bool onlyInternal)
		{
			if (sheet.DrawingPatriarch is HSSFShapeContainer)
			{
				HSSFShapeContainer container = sheet.DrawingPatriarch as HSSFShapeContainer;
				IList<HSSFShape> children = container.Children;
				// Walking backwards keeps the index right when a shape is removed.
				for (int i = children.Count - 1; i >= 0; i--)
				{
					HSSFShape shape = children[i];
					if (shape is HSSFPicture && shape.Anchor is HSSFClientAnchor)
					{
						HSSFClientAnchor clientAnchor = (HSSFClientAnchor)shape.Anchor;
						if (IsInternalOrIntersect(minRow, maxRow, minCol, maxCol, clientAnchor.Row1, clientAnchor.Row2, clientAnchor.Col1, clientAnchor.Col2, onlyInternal))
						{
							container.RemoveShape(shape);
						}
					}
				}
			}
		}

		/// <summary>
		/// Each matching picture's anchor is set to null rather than removed, so position i keeps
		/// lining up between the shape list and CellAnchors during the loop. The list is compacted
		/// afterwards. This assumes the i-th shape from GetShapes belongs to the i-th cell anchor.
		/// </summary>
		private static void RemovePictures(XSSFSheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol, bool onlyInternal)
		{
			IList<POIXMLDocumentPart> relations = sheet.GetRelations();
			foreach (POIXMLDocumentPart relation in relations)
			{
				if (relation is XSSFDrawing)
				{
					XSSFDrawing drawing = (XSSFDrawing)relation;
					List<XSSFShape> shapes = drawing.GetShapes();
					for (int i = 0; i < shapes.Count; i++)
					{
						XSSFShape shape = shapes[i];
						if (shape is XSSFPicture)
						{
							XSSFPicture picture = (XSSFPicture)shape;
							IClientAnchor clientAnchor = picture.ClientAnchor;
							if (IsInternalOrIntersect(minRow, maxRow, minCol, maxCol, clientAnchor.Row1, clientAnchor.Row2, clientAnchor.Col1, clientAnchor.Col2, onlyInternal))
							{
								drawing.GetCTDrawing().CellAnchors[i] = null;
							}
						}
					}
					drawing.GetCTDrawing().CellAnchors = drawing.GetCTDrawing().CellAnchors.FindAll((IEG_Anchor o) => o != null);
				}
			}
		}

		/// <summary>
		/// Does nothing for HSSF sheets.
		/// </summary>
		public static void ResetPicture(this ISheet sheet, PictureInfo pictureInfo, int? minRow, int? maxRow)
		{
			if (!(sheet is HSSFSheet))
			{
				ResetPicture(sheet as XSSFSheet, pictureInfo, minRow, maxRow);
			}
		}

		/// <summary>
		/// Finds pictures whose bytes equal pictureInfo.PictureData and whose two-cell anchor
		/// overlaps rows minRow..maxRow. For each, it recomputes where the picture ends from
		/// pictureInfo.Height, which is compared against row heights in EMU. The start cell and Dy1
		/// stay as they are; Row2 and Dy2 are set so the picture spans exactly Height below its top
		/// edge.
		/// </summary>
		private static void ResetPicture(XSSFSheet sheet, PictureInfo pictureInfo, int? minRow, int? maxRow)
		{
			IList<POIXMLDocumentPart> relations = sheet.GetRelations();
			foreach (POIXMLDocumentPart relation in relations)
			{
				if (relation is XSSFDrawing)
				{
					XSSFDrawing drawing = (XSSFDrawing)relation;
					List<XSSFShape> shapes = drawing.GetShapes();
					foreach (XSSFShape shape in shapes)
					{
						if (!(shape is XSSFPicture))
						{
							continue;
						}
						XSSFPicture picture = (XSSFPicture)shape;
						if (picture.PictureData.Data.SequenceEqual(pictureInfo.PictureData))
						{
							IClientAnchor clientAnchor = picture.ClientAnchor;
							if (clientAnchor.IsTwoCellAnchor() && IsInternalOrIntersect(minRow, maxRow, null, null, clientAnchor.Row1, clientAnchor.Row2, clientAnchor.Col1, clientAnchor.Col2, onlyInternal: false))
							{
								int height = pictureInfo.Height;
								int row = clientAnchor.Row1;
								int dy = clientAnchor.Dy1;
								// If the height fits in what is left of the first row below Dy1,
								// the picture ends in that same row.
								if (height <= (int)sheet.GetRowHeightInEMU(row) - dy)
								{
									clientAnchor.Row2 = row;
									clientAnchor.Dy2 = dy + height;
									continue;
								}
								// Otherwise rows are consumed one at a time. Example with 15-point
								// rows (190500 EMU), Dy1 of 0 and a Height of 500000: 309500
								// remain after the first row and 119000 after the next. That is
								// less than a row, so Row2 becomes Row1 + 2 and Dy2 becomes
								// 119000.
								int endRow = row;
								height -= (int)sheet.GetRowHeightInEMU(endRow) - dy;
								endRow++;
								while (height - (int)sheet.GetRowHeightInEMU(endRow) > 0)
								{
									height -= (int)sheet.GetRowHeightInEMU(endRow);
									endRow++;
								}
								clientAnchor.Row2 = endRow;
								clientAnchor.Dy2 = height;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Only XSSF sheets take text boxes; on any other sheet the call does nothing.
		/// </summary>
		public static void AddTextBoxs(this ISheet sheet, List<TextBoxInfo> tbInfos)
		{
			if (sheet is XSSFSheet)
			{
				AddTextBoxs(sheet as XSSFSheet, tbInfos);
			}
		}

		/// <summary>
		/// Appends each info's BaseAnchor to the drawing's anchor list as it is, creating the
		/// drawing patriarch when the sheet has none. Every entry is cast to XSSFTextBoxInfo, so
		/// callers pass anchors meant for this sheet, such as the copies made in CopyRows.
		/// </summary>
		public static void AddTextBoxs(XSSFSheet sheet, List<TextBoxInfo> tbInfos)
		{
			XSSFDrawing drawing = sheet.GetDrawingPatriarch();
			if (drawing == null)
			{
				drawing = (sheet.CreateDrawingPatriarch() as XSSFDrawing);
			}
			CT_Drawing ctDrawing = drawing.GetCTDrawing();
			foreach (TextBoxInfo tbInfo in tbInfos)
			{
				XSSFTextBoxInfo textBoxInfo = tbInfo as XSSFTextBoxInfo;
				ctDrawing.CellAnchors.Add(textBoxInfo.BaseAnchor);
			}
		}

		public static List<TextBoxInfo> GetAllTextBoxInofs(this ISheet sheet)
		{
			return sheet.GetAllTextBoxInofs(null, null, null, null, onlyInternal: true);
		}

		/// <summary>
		/// Non-XSSF sheets get an empty list.
		/// </summary>
		public static List<TextBoxInfo> GetAllTextBoxInofs(this ISheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol, bool onlyInternal = true)
		{
			if (sheet is XSSFSheet)
			{
				return GetAllTextBoxInofs(sheet as XSSFSheet, minRow, maxRow, minCol, maxCol, onlyInternal);
			}
			return new List<TextBoxInfo>();
		}

		/// <summary>
		/// Wraps each cell anchor whose shape has a text body in a OneCellTextBox or a
		/// TwoCellTextBox. Only wrappers lying wholly inside the range are kept, because the range
		/// test always uses the wholly-inside form. The wrappers hold the sheet's own anchor
		/// objects, and MoveTextBoxs moves boxes only through these wrappers.
		/// </summary>
		public static List<TextBoxInfo> GetAllTextBoxInofs(XSSFSheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol, bool onlyInternal = true)
		{
			List<TextBoxInfo> result = new List<TextBoxInfo>();
			XSSFDrawing drawingPatriarch = sheet.GetDrawingPatriarch();
			if (drawingPatriarch != null)
			{
				CT_Drawing ctDrawing = drawingPatriarch.GetCTDrawing();
				if (ctDrawing != null && ctDrawing.CellAnchors != null)
				{
					foreach (IEG_Anchor cellAnchor in ctDrawing.CellAnchors)
					{
						if (cellAnchor.sp != null && cellAnchor.sp.txBody != null)
						{
							TextBoxInfo textBoxInfo = (cellAnchor is CT_OneCellAnchor) ? ((TextBoxInfo)new OneCellTextBox(cellAnchor as CT_OneCellAnchor)) : ((TextBoxInfo)new TwoCellTextBox(cellAnchor as CT_TwoCellAnchor));
							if (IsInternalOrIntersect(minRow, maxRow, minCol, maxCol, textBoxInfo.FirstRow, textBoxInfo.LastRow, textBoxInfo.FirstCol, textBoxInfo.LastCol, onlyInternal: true))
							{
								result.Add(textBoxInfo);
							}
						}
					}
				}
			}
			return result;
		}

		public static void MoveTextBoxs(this ISheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol, bool onlyInternal = true, int moveRowCount = 0, int moveColCount = 0)
		{
			if (sheet is XSSFSheet)
			{
				MoveTextBoxs(sheet as XSSFSheet, minRow, maxRow, minCol, maxCol, onlyInternal, moveRowCount, moveColCount);
			}
		}

		/// <summary>
		/// Shifts the rows and columns of each matching text box through its TextBoxInfo wrapper.
		/// </summary>
		private static void MoveTextBoxs(XSSFSheet sheet, int? minRow, int? maxRow, int? minCol, int? maxCol, bool onlyInternal, int moveRowCount, int moveColCount)
		{
			List<TextBoxInfo> textBoxInfos = ((ISheet)sheet).GetAllTextBoxInofs(minRow, maxRow, minCol, maxCol, onlyInternal);
			foreach (TextBoxInfo textBoxInfo in textBoxInfos)
			{
				textBoxInfo.FirstRow += moveRowCount;
				textBoxInfo.LastRow += moveRowCount;
				textBoxInfo.FirstCol += moveColCount;
				textBoxInfo.LastCol += moveColCount;
			}
		}

		/// <summary>
		/// Creates a text box on the sheet's drawing patriarch and fills in the shape XML it needs.
		/// That includes non-visual properties with id 1 and name "Shape 1" on every box, a
		/// zero-size rectangle transform, and a top-anchored body. The body holds one left-aligned
		/// paragraph whose end-run properties carry en-US, size 1100 (11 points, since DrawingML
		/// sizes are in hundredths of a point) and a zeroed three-byte sRGB fill. The anchor passed
		/// in has its type changed to DontMoveAndResize, and the caller sees that change.
		/// </summary>
		public static XSSFTextBox CreateTextbox(this XSSFSheet sheet, IClientAnchor anchor)
		{
			XSSFDrawing drawing = sheet.CreateDrawingPatriarch() as XSSFDrawing;
			anchor.AnchorType = AnchorType.DontMoveAndResize;
			XSSFTextBox textBox = drawing.CreateTextbox(anchor);
			CT_Shape ctShape = textBox.GetCTShape();
			CT_ShapeNonVisual shapeNonVisual = ctShape.AddNewNvSpPr();
			CT_NonVisualDrawingProps drawingProps = shapeNonVisual.AddNewCNvPr();
			drawingProps.id = 1u;
			drawingProps.name = "Shape 1";
			shapeNonVisual.AddNewCNvSpPr();
			CT_ShapeProperties shapeProperties = ctShape.AddNewSpPr();
			CT_Transform2D transform = shapeProperties.AddNewXfrm();
			CT_PositiveSize2D extent = transform.AddNewExt();
			extent.cx = 0L;
			extent.cy = 0L;
			CT_Point2D offset = transform.AddNewOff();
			offset.x = 0L;
			offset.y = 0L;
			CT_PresetGeometry2D presetGeometry = shapeProperties.AddNewPrstGeom();
			presetGeometry.prst = ST_ShapeType.rect;
			presetGeometry.AddNewAvLst();
			CT_TextBody textBody = ctShape.AddNewTxBody();
			CT_TextBodyProperties bodyProperties = textBody.AddNewBodyPr();
			bodyProperties.anchor = ST_TextAnchoringType.t;
			bodyProperties.rtlCol = false;
			CT_TextParagraph paragraph = textBody.AddNewP();
			CT_TextParagraphProperties paragraphProperties = paragraph.AddNewPPr();
			paragraphProperties.algn = ST_TextAlignType.l;
			CT_TextCharacterProperties characterProperties = paragraph.AddNewEndParaRPr();
			characterProperties.lang = "en-US";
			characterProperties.sz = 1100;
			CT_SolidColorFillProperties solidFill = characterProperties.AddNewSolidFill();
			CT_SRgbColor rgbColor = solidFill.AddNewSrgbClr();
			byte[] colorValue = new byte[3];
			rgbColor.val = colorValue;
			textBody.AddNewLstStyle();
			return textBox;
		}

		/// <summary>
		/// Inserts a single row and returns the new row object.
		/// </summary>
		public static IRow InsertRow(this ISheet sheet, int rowIndex)
		{
			return sheet.InsertRows(rowIndex, 1)[0];
		}

		/// <summary>
		/// Opens rowsCount empty rows at rowIndex. When rowIndex is within the sheet, merged
		/// regions in the destination window are snapshotted, the rows from rowIndex to the last
		/// row are shifted down with their heights, and the snapshots are added back afterwards.
		/// The new rows are then created, and pictures, page breaks and text boxes at or below
		/// rowIndex move down by the same count. Example: rowIndex 5 with rowsCount 2, on a sheet
		/// whose last row is 20, shifts rows 5..20 to 7..22 and creates rows 5 and 6.
		/// </summary>
		public static IRow[] InsertRows(this ISheet sheet, int rowIndex, int rowsCount)
		{
			if (rowIndex <= sheet.LastRowNum)
			{
				int startRowIndex = rowIndex;
				int endRowIndex = sheet.LastRowNum;
				List<CellRangeAddress> beforeShiftMergedRegions = sheet.GetBeforeShiftMergedRegions(startRowIndex, endRowIndex, rowsCount);
				sheet.ShiftRows(rowIndex, sheet.LastRowNum, rowsCount, copyRowHeight: true, resetOriginalRowHeight: false);
				sheet.AfterShiftRowAddRegions(beforeShiftMergedRegions, startRowIndex, endRowIndex, rowsCount);
			}
			List<IRow> rows = new List<IRow>();
			for (int i = 0; i < rowsCount; i++)
			{
				IRow row = sheet.CreateRow(rowIndex + i);
				rows.Add(row);
			}
			sheet.MovePictures(rowIndex, null, null, null, true, rowsCount, 0);
			sheet.MoveRowBreaks(rowIndex, rowsCount);
			// GetActualLastRowNum may create rows so that text boxes lying below the data still
			// fall inside the move range.
			sheet.MoveTextBoxs(rowIndex, sheet.GetActualLastRowNum(), null, null, true, rowsCount, 0);
			sheet.RemoveIllegalMergedRegion();
			return rows.ToArray();
		}

		/// <summary>
		/// With a positive span, page breaks at or after firstRow move by span; with zero or a
		/// negative span, breaks strictly after firstRow move. Breaks are processed from the far
		/// end first: descending for a downward move and ascending for an upward one. This way a
		/// moved break never lands on a break not yet processed and gets moved twice. Example: span
		/// 2 with breaks at 5 and 7 moves 7 to 9 first, then 5 to 7.
		/// </summary>
		public static void MoveRowBreaks(this ISheet sheet, int firstRow, int span)
		{
			int[] rowBreaks = sheet.RowBreaks;
			rowBreaks = ((span <= 0) ? (from i in rowBreaks
				orderby i
				select i).ToArray() : (from i in rowBreaks
				orderby i descending
				select i).ToArray());
			foreach (int rowBreak in rowBreaks)
			{
				if (span > 0)
				{
					if (rowBreak >= firstRow)
					{
						sheet.RemoveRowBreak(rowBreak);
						sheet.SetRowBreak(rowBreak + span);
					}
				}
				else if (rowBreak > firstRow)
				{
					sheet.RemoveRowBreak(rowBreak);
					sheet.SetRowBreak(rowBreak + span);
				}
			}
		}

		/// <summary>
		/// Removes one row, widened to its whole merged block, and returns how many rows were
		/// removed.
		/// </summary>
		public static int RemoveRow(this ISheet sheet, int rowIndex)
		{
			return sheet.RemoveRows(rowIndex, rowIndex);
		}

		/// <summary>
		/// Widens startRowIndex and endRowIndex to whole merged blocks, then removes the merged
		/// regions and pictures lying wholly inside and deletes the rows from the bottom up. The
		/// rows below are shifted up by the removed count, and pictures, page breaks and text boxes
		/// move up to match. Returns the removed count. Example: removing row 6 where rows 5..7 are
		/// merged removes rows 5..7, returns 3, and old row 8 becomes row 5.
		/// </summary>
		public static int RemoveRows(this ISheet sheet, int startRowIndex, int endRowIndex)
		{
			startRowIndex = sheet.GetMergedRegionStartRow(startRowIndex);
			endRowIndex = sheet.GetMergedRegionEndRow(endRowIndex);
			int removedCount = endRowIndex - startRowIndex + 1;
			sheet.RemoveMergedRegions(startRowIndex, endRowIndex, null, null);
			sheet.RemovePictures(startRowIndex, endRowIndex, null, null);
			for (int rowNum = endRowIndex; rowNum >= startRowIndex; rowNum--)
			{
				IRow row = sheet.GetRow(rowNum);
				if (row != null)
				{
					sheet.RemoveRow(row);
				}
			}
			// Rows are shifted only when some remain below the removed block.
			if (endRowIndex + 1 <= sheet.LastRowNum)
			{
				int shiftStartRowIndex = endRowIndex + 1;
				int shiftEndRowIndex = sheet.LastRowNum;
				List<CellRangeAddress> beforeShiftMergedRegions = sheet.GetBeforeShiftMergedRegions(shiftStartRowIndex, shiftEndRowIndex, -removedCount);
				sheet.ShiftRows(endRowIndex + 1, sheet.LastRowNum, -removedCount, copyRowHeight: true, resetOriginalRowHeight: false);
				sheet.AfterShiftRowAddRegions(beforeShiftMergedRegions, shiftStartRowIndex, shiftEndRowIndex, -removedCount);
			}
			sheet.MovePictures(endRowIndex + 1, null, null, null, true, -removedCount, 0);
			// endRowIndex is passed as the threshold, so breaks after the last removed row move up
			// while a break at endRowIndex itself stays.
			sheet.MoveRowBreaks(endRowIndex, -removedCount);
			sheet.MoveTextBoxs(endRowIndex + 1, sheet.GetActualLastRowNum(), null, null, true, -removedCount, 0);
			sheet.RemoveIllegalMergedRegion();
			return removedCount;
		}

		/// <summary>
		/// Duplicates one row, with its merged block, directly below it.
		/// </summary>
		public static int CopyRow(this ISheet sheet, int rowIndex)
		{
			return sheet.CopyRows(rowIndex, rowIndex);
		}

		public static int CopyRows(this ISheet sheet, int startRowIndex, int endRowIndex)
		{
			return CopyRows(sheet, sheet, startRowIndex, endRowIndex, 0);
		}

		/// <summary>
		/// On the same sheet, the block is widened to whole merged regions, the same number of rows
		/// is inserted right after it, and each row i is copied to i + offset; the block length is
		/// returned. Across sheets, the default column width is taken over, rows are inserted at
		/// targetStartRowIndex, and offset becomes targetStartRowIndex - startRowIndex, which is
		/// returned. Example: same-sheet rows 3..4 insert two rows at 5, copy into 5 and 6, and
		/// return 2. Source rows 10..12 copied to target row 0 insert three rows at 0 and copy with
		/// offset -10.
		/// </summary>
		public static int CopyRows(ISheet sourceSheet, ISheet targetSheet, int startRowIndex, int endRowIndex, int targetStartRowIndex = 0)
		{
			int offset = endRowIndex - startRowIndex + 1;
			bool sameSheet = sourceSheet.Equals(targetSheet);
			if (sameSheet)
			{
				startRowIndex = targetSheet.GetMergedRegionStartRow(startRowIndex);
				endRowIndex = targetSheet.GetMergedRegionEndRow(endRowIndex);
				offset = endRowIndex - startRowIndex + 1;
				targetSheet.InsertRows(startRowIndex + offset, offset);
			}
			else
			{
				targetSheet.DefaultColumnWidth = sourceSheet.DefaultColumnWidth;
				targetSheet.InsertRows(targetStartRowIndex, offset);
				offset = targetStartRowIndex - startRowIndex;
			}
			for (int i = startRowIndex; i <= endRowIndex; i++)
			{
				IRow sourceRow = sourceSheet.GetRow(i);
				if (sourceRow != null)
				{
					IRow targetRow = targetSheet.GetRow(i + offset);
					if (targetRow == null)
					{
						targetRow = targetSheet.CreateRow(i + offset);
					}
					// Each cell is copied with Copy(sourceCell, offset). The source row's height
					// and hidden flag are then taken over only when the row has no wrap-text cell,
					// or it touches a merged region, or it has zero height, or it is hidden.
					bool hasWrapText = false;
					foreach (ICell sourceCell in sourceRow.Cells)
					{
						ICell targetCell = targetRow.GetCell(sourceCell.ColumnIndex);
						if (targetCell == null)
						{
							targetCell = targetRow.CreateCell(sourceCell.ColumnIndex);
						}
						targetCell.Copy(sourceCell, offset);
						if (targetCell.CellStyle != null && targetCell.CellStyle.WrapText)
						{
							hasWrapText = true;
						}
					}
					if (!hasWrapText || sourceSheet.ContainMergedRegion(sourceRow.RowNum) || sourceRow.HeightInPoints == 0f || sourceRow.ZeroHeight)
					{
						targetRow.HeightInPoints = sourceRow.HeightInPoints;
						targetRow.ZeroHeight = sourceRow.ZeroHeight;
					}
					// An XSSF source row whose XML marks a custom height passes its height on,
					// regardless of the wrap-text rule above.
					if (sourceRow is XSSFRow)
					{
						CT_Row ctRow = (sourceRow as XSSFRow).GetCTRow();
						if (ctRow != null && ctRow.IsSetCustomHeight())
						{
							targetRow.HeightInPoints = sourceRow.HeightInPoints;
						}
					}
				}
			}
			// Merged regions overlapping the block, not only those inside it, are shifted by
			// offset and added through AddMergedRegion. That call skips any region that would
			// intersect one already in the target.
			List<MergedRegionInfo> mergedRegionInfos = sourceSheet.GetMergedRegionInfos(startRowIndex, endRowIndex, null, null, onlyInternal: false);
			foreach (MergedRegionInfo regionInfo in mergedRegionInfos)
			{
				regionInfo.FirstRow += offset;
				regionInfo.LastRow += offset;
				targetSheet.AddMergedRegion(regionInfo);
			}
			// The upper bound is endRowIndex + 1, so a picture whose Row2 is the row just after
			// the block still counts as inside it.
			List<PictureInfo> pictureInfos = sourceSheet.GetAllPictureInfos(startRowIndex, endRowIndex + 1, null, null, onlyInternal: true);
			foreach (PictureInfo pictureInfo in pictureInfos)
			{
				pictureInfo.Row2 += offset;
				pictureInfo.Row1 += offset;
				targetSheet.AddPicture(pictureInfo);
			}
			// Page breaks strictly after startRowIndex and up to endRowIndex are repeated at the
			// copied position.
			int[] rowBreaks = sourceSheet.RowBreaks;
			foreach (int rowBreak in rowBreaks)
			{
				if (rowBreak > startRowIndex && rowBreak <= endRowIndex)
				{
					targetSheet.SetRowBreak(rowBreak + offset);
				}
			}
			if (offset != 1)
			{
				List<TextBoxInfo> textBoxInfos = sourceSheet.GetAllTextBoxInofs(startRowIndex, endRowIndex, null, null, onlyInternal: true);
				if (sourceSheet is XSSFSheet)
				{
					// Each text box is duplicated with CreateCopy before being shifted, so the
					// source sheet's own text boxes stay where they are.
					textBoxInfos = (from t in textBoxInfos
						select (t as XSSFTextBoxInfo).CreateCopy()).ToList();
					foreach (TextBoxInfo textBoxInfo in textBoxInfos)
					{
						textBoxInfo.FirstRow += offset;
						textBoxInfo.LastRow += offset;
					}
					targetSheet.AddTextBoxs(textBoxInfos);
				}
			}
			return offset;
		}

		/// <summary>
		/// Turns each formula cell whose formula is a single cell reference, such as B3 or a
		/// sheet-qualified one, into a plain value taken from the referenced cell, together with
		/// that cell's data format. Any failure, such as CellReference rejecting the formula or the
		/// referenced row being missing, is swallowed for that cell, and the scan goes on.
		/// </summary>
		public static void ReplaceEqualCells(this ISheet sheet)
		{
			for (int i = 0; i <= sheet.LastRowNum; i++)
			{
				IRow row = sheet.GetRow(i);
				if (row == null || row.Cells == null)
				{
					continue;
				}
				foreach (ICell cell in row.Cells)
				{
					try
					{
						if (cell != null && cell.CellType == CellType.Formula && cell.CellFormula != "")
						{
							CellReference cellReference = new CellReference(cell.CellFormula);
							ISheet sourceSheet = cellReference.SheetName == null ? sheet : sheet.Workbook.GetSheet(cellReference.SheetName);
							ICell sourceCell = sourceSheet.GetRow(cellReference.Row).GetCell((int)cellReference.Col);
							if (sourceCell == null)
							{
								continue;
							}
							// Setting String first turns the formula cell into a plain cell before
							// it takes the referenced cell's type.
							cell.SetCellType(CellType.String);
							cell.SetCellType(sourceCell.CellType);
							if (sourceCell.CellStyle != null)
							{
								if (cell.CellStyle == null)
								{
									// A cell with no style gets a newly created workbook style. An
									// existing style object is changed in place, so every cell
									// sharing it picks up the new data format.
									cell.CellStyle = cell.Sheet.Workbook.CreateCellStyle();
								}
								cell.CellStyle.DataFormat = sourceCell.CellStyle.DataFormat;
							}
							switch (cell.CellType)
							{
							case CellType.Numeric:
								cell.SetCellValue(sourceCell.NumericCellValue);
								break;
							case CellType.String:
								cell.SetCellValue(sourceCell.RichStringCellValue);
								break;
							case CellType.Boolean:
								cell.SetCellValue(sourceCell.BooleanCellValue);
								break;
							case CellType.Error:
								cell.SetCellErrorValue(sourceCell.ErrorCellValue);
								break;
							}
						}
					}
					catch
					{
					}
				}
			}
		}

		public static IRow GetOrCreateRow(this ISheet sheet, int rowIndex)
		{
			IRow row = sheet.GetRow(rowIndex);
			if (row == null)
			{
				row = sheet.CreateRow(rowIndex);
			}
			return row;
		}

		/// <summary>
		/// This is the range test behind every filter here. Null bounds are replaced by the item's
		/// own bounds, so an open side always passes. With onlyInternal, the item must lie wholly
		/// inside the range; otherwise rows and columns must each share at least one index, tested
		/// as the sum of both lengths being at least the gap between the two sums of ends. Example:
		/// range rows 5..10 with item rows 10..12 give 5 + 2 &gt;= |15 - 22| = 7, a match; item
		/// rows 11..12 give 5 + 1 &gt;= |15 - 23| = 8, no match.
		/// </summary>
		private static bool IsInternalOrIntersect(int? rangeMinRow, int? rangeMaxRow, int? rangeMinCol, int? rangeMaxCol, int fromRow, int toRow, int fromCol, int toCol, bool onlyInternal)
		{
			int minRow = rangeMinRow ?? fromRow;
			int maxRow = rangeMaxRow ?? toRow;
			int minCol = rangeMinCol ?? fromCol;
			int maxCol = rangeMaxCol ?? toCol;
			if (onlyInternal)
			{
				return minRow <= fromRow && maxRow >= toRow && minCol <= fromCol && maxCol >= toCol;
			}
			return Math.Abs(maxRow - minRow) + Math.Abs(toRow - fromRow) >= Math.Abs(maxRow + minRow - toRow - fromRow) && Math.Abs(maxCol - minCol) + Math.Abs(toCol - fromCol) >= Math.Abs(maxCol + minCol - toCol - fromCol);
		}

		/// <summary>
		/// First copies by reflection every public property of the target print setup's runtime
		/// type from the source, silently skipping any property that cannot be read from the source
		/// or written to the target. Scale, fit-to-page and the fit sizes are then set explicitly.
		/// Centring, gridline printing, all six margins and the repeating rows and columns follow.
		/// </summary>
		public static void ClonePrintSetup(this ISheet target, ISheet source)
		{
			IPrintSetup sourcePrintSetup = source.PrintSetup;
			IPrintSetup targetPrintSetup = target.PrintSetup;
			PropertyInfo[] properties = targetPrintSetup.GetType().GetProperties();
			foreach (PropertyInfo propertyInfo in properties)
			{
				try
				{
					object value = propertyInfo.GetValue(sourcePrintSetup, null);
					propertyInfo.SetValue(targetPrintSetup, value, null);
				}
				catch (Exception)
				{
				}
			}
			if (sourcePrintSetup != null && targetPrintSetup != null)
			{
				target.PrintSetup.Scale = source.PrintSetup.Scale;
				target.FitToPage = source.FitToPage;
				target.PrintSetup.FitWidth = source.PrintSetup.FitWidth;
				target.PrintSetup.FitHeight = source.PrintSetup.FitHeight;
			}
			target.HorizontallyCenter = source.HorizontallyCenter;
			target.VerticallyCenter = source.VerticallyCenter;
			target.IsPrintGridlines = source.IsPrintGridlines;
			target.SetMargin(MarginType.TopMargin, source.GetMargin(MarginType.TopMargin));
			target.SetMargin(MarginType.BottomMargin, source.GetMargin(MarginType.BottomMargin));
			target.SetMargin(MarginType.LeftMargin, source.GetMargin(MarginType.LeftMargin));
			target.SetMargin(MarginType.RightMargin, source.GetMargin(MarginType.RightMargin));
			target.SetMargin(MarginType.HeaderMargin, source.GetMargin(MarginType.HeaderMargin));
			target.SetMargin(MarginType.FooterMargin, source.GetMargin(MarginType.FooterMargin));
			target.SetRepeatingColumns(source.RepeatingColumns);
			target.SetRepeatingRows(source.RepeatingRows);
		}

		public static void SetRepeatingColumns(this ISheet sheet, CellRangeAddress reptCol)
		{
			sheet.SetRepeating(reptCol, isRow: false);
		}

		public static void SetRepeatingRows(this ISheet sheet, CellRangeAddress reptRow)
		{
			sheet.SetRepeating(reptRow, isRow: true);
		}

		/// <summary>
		/// Does nothing for a null sheet or range. Repeating rows keep only their row bounds, with
		/// both column bounds set to -1. Repeating columns keep only their column bounds, with both
		/// row bounds set to -1.
		/// </summary>
		private static void SetRepeating(this ISheet sheet, CellRangeAddress rept, bool isRow)
		{
			if (sheet != null && rept != null)
			{
				if (isRow)
				{
					sheet.RepeatingRows = new CellRangeAddress(rept.FirstRow, rept.LastRow, -1, -1);
				}
				else
				{
					sheet.RepeatingColumns = new CellRangeAddress(-1, -1, rept.FirstColumn, rept.LastColumn);
				}
			}
		}

		/// <summary>
		/// Sets the default row height first, then copies all rows into the target from row 0,
		/// together with their merged regions, pictures, page breaks and text boxes. Print setup,
		/// headers and footers, and gridline display follow, and the target is flagged for formula
		/// recalculation. Column widths, hidden flags and conditional formats are copied only
		/// between two XSSF sheets.
		/// </summary>
		public static void Copy(this ISheet target, ISheet source)
		{
			target.DefaultRowHeightInPoints = source.DefaultRowHeightInPoints;
			// GetActualLastRowNum may add empty rows to the source so that its pictures and text
			// boxes fall inside the copied range.
			CopyRows(source, target, 0, source.GetActualLastRowNum(), 0);
			target.ClonePrintSetup(source);
			target.CopyHeaderFooter(source);
			target.DisplayGridlines = source.DisplayGridlines;
			target.ForceFormulaRecalculation = true;
			if (target is XSSFSheet && source is XSSFSheet)
			{
				(target as XSSFSheet).CopyColumnAttributes(source as XSSFSheet);
				(target as XSSFSheet).CopyConditionalFormattingRules(source as XSSFSheet);
			}
		}

		/// <summary>
		/// For each source rule, creates a target rule with the fullest NPOI overload the rule's
		/// data allows: operator with two formulas, operator with one formula, one formula alone,
		/// or a bare rule. The target rule's XML is then overwritten with a copy of the source
		/// rule's XML and added under the source's ranges through AddConditionalFormatting2. Each
		/// rule becomes its own conditional-formatting block in the target, even when the source
		/// grouped several rules together.
		/// </summary>
		public static void CopyConditionalFormattingRules(this XSSFSheet target, XSSFSheet source)
		{
			List<IConditionalFormatting> conditionalFormatting = source.GetConditionalFormatting();
			XSSFSheetConditionalFormatting sheetConditionalFormatting = (XSSFSheetConditionalFormatting)target.SheetConditionalFormatting;
			foreach (IConditionalFormatting formatting in conditionalFormatting)
			{
				CellRangeAddress[] formattingRanges = formatting.GetFormattingRanges();
				for (int i = 0; i < formatting.NumberOfRules; i++)
				{
					XSSFConditionalFormattingRule sourceRule = (XSSFConditionalFormattingRule)formatting.GetRule(i);
					XSSFConditionalFormattingRule targetRule;
					if (sourceRule.ComparisonOperation != ComparisonOperator.NoComparison && sourceRule.Formula1 != null && sourceRule.Formula2 != null)
					{
						targetRule = (XSSFConditionalFormattingRule)sheetConditionalFormatting.CreateConditionalFormattingRule(sourceRule.ComparisonOperation, sourceRule.Formula1, sourceRule.Formula2);
					}
					else if (sourceRule.ComparisonOperation != ComparisonOperator.NoComparison && sourceRule.Formula1 != null)
					{
						targetRule = (XSSFConditionalFormattingRule)sheetConditionalFormatting.CreateConditionalFormattingRule(sourceRule.ComparisonOperation, sourceRule.Formula1);
					}
					else if (sourceRule.Formula1 != null)
					{
						targetRule = (XSSFConditionalFormattingRule)sheetConditionalFormatting.CreateConditionalFormattingRule(sourceRule.Formula1);
					}
					else
					{
						targetRule = new XSSFConditionalFormattingRule(target);
					}
					// CopyRule also copies priority, but AddConditionalFormatting2 assigns a fresh
					// priority afterwards.
					CopyRule(GetCTCfRule(sourceRule), GetCTCfRule(targetRule));
					sheetConditionalFormatting.AddConditionalFormatting2(target, formattingRanges, targetRule);
				}
			}
		}

		/// <summary>
		/// Reads NPOI's private _cfRule field by reflection. If no field has that name, GetField
		/// returns null and the call throws NullReferenceException.
		/// </summary>
		public static CT_CfRule GetCTCfRule(XSSFConditionalFormattingRule cfr)
		{
			Type type = cfr.GetType();
			FieldInfo field = type.GetField("_cfRule", BindingFlags.Instance | BindingFlags.NonPublic);
			return (CT_CfRule)field.GetValue(cfr);
		}

		/// <summary>
		/// Reads NPOI's private worksheet field by reflection, with the same dependence on the
		/// field's name as GetCTCfRule.
		/// </summary>
		public static CT_Worksheet GetCTWorksheet(XSSFSheet sheet)
		{
			Type type = sheet.GetType();
			FieldInfo field = type.GetField("worksheet", BindingFlags.Instance | BindingFlags.NonPublic);
			return (CT_Worksheet)field.GetValue(sheet);
		}

		/// <summary>
		/// Reads NPOI's private _cf field by reflection, with the same dependence on the field's
		/// name as GetCTCfRule.
		/// </summary>
		public static CT_ConditionalFormatting GetCTCf(this XSSFConditionalFormatting cf)
		{
			Type type = cf.GetType();
			FieldInfo field = type.GetField("_cf", BindingFlags.Instance | BindingFlags.NonPublic);
			return (CT_ConditionalFormatting)field.GetValue(cf);
		}

		/// <summary>
		/// Assigns each property of srcS directly onto srcT. Unlike CopyRule, it builds no new
		/// formula lists or colour-scale, data-bar, icon-set or extension objects.
		/// </summary>
		private static void Set2(this CT_CfRule srcT, CT_CfRule srcS)
		{
			srcT.formula = srcS.formula;
			srcT.stopIfTrue = srcS.stopIfTrue;
			srcT.bottom = srcS.bottom;
			srcT.percent = srcS.percent;
			srcT.dxfId = srcS.dxfId;
			srcT.priority = srcS.priority;
			srcT.@operator = srcS.@operator;
			srcT.type = srcS.type;
			srcT.equalAverage = srcS.equalAverage;
			srcT.aboveAverage = srcS.aboveAverage;
			srcT.colorScale = srcS.colorScale;
			srcT.dataBar = srcS.dataBar;
			srcT.iconSet = srcS.iconSet;
			srcT.extLst = srcS.extLst;
			srcT.rank = srcS.rank;
			srcT.stdDev = srcS.stdDev;
			srcT.text = srcS.text;
			srcT.timePeriod = srcS.timePeriod;
		}

		/// <summary>
		/// Adds one new conditionalFormatting element to the sheet's XML, holding a copy of rule1,
		/// after validating the ranges against the Excel 2007 limits. The ranges are merged where
		/// possible and written as a space-separated sqref, such as "A1:B2 D4". The rule's priority
		/// is one more than the number of rules already on the sheet: with existing blocks of 2
		/// rules and 1 rule, it gets 4. The priority is also written into rule1's own XML before
		/// the copy is made.
		/// </summary>
		private static void AddConditionalFormatting2(this XSSFSheetConditionalFormatting scf, XSSFSheet sheet, CellRangeAddress[] regions, IConditionalFormattingRule rule1)
		{
			XSSFConditionalFormattingRule[] cfRules = ((rule1 == null) ? null : new XSSFConditionalFormattingRule[1] { (XSSFConditionalFormattingRule)rule1 });
			if (regions == null)
			{
				throw new ArgumentException("regions must not be null");
			}
			for (int i = 0; i < regions.Length; i++)
			{
				regions[i].Validate(SpreadsheetVersion.EXCEL2007);
			}
			if (cfRules == null)
			{
				throw new ArgumentException("cfRules must not be null");
			}
			if (cfRules.Length == 0)
			{
				throw new ArgumentException("cfRules must not be empty");
			}
			if (cfRules.Length > 3)
			{
				throw new ArgumentException("Number of rules must not exceed 3");
			}
			CellRangeAddress[] mergedRanges = CellRangeUtil.MergeCellRanges(regions);
			CT_ConditionalFormatting ctFormatting = GetCTWorksheet(sheet).AddNewConditionalFormatting();
			string sqref = string.Empty;
			foreach (CellRangeAddress cellRangeAddress in mergedRanges)
			{
				if (sqref.Length == 0)
				{
					sqref = cellRangeAddress.FormatAsString();
					continue;
				}
				sqref = sqref + " " + cellRangeAddress.FormatAsString();
			}
			ctFormatting.sqref = sqref;
			// The element added above has no rules yet, so it adds nothing to this count.
			int priority = 1;
			foreach (CT_ConditionalFormatting conditionalFormatting in GetCTWorksheet(sheet).conditionalFormatting)
			{
				priority += conditionalFormatting.sizeOfCfRuleArray();
			}
			foreach (XSSFConditionalFormattingRule rule in cfRules)
			{
				GetCTCfRule(rule).priority = priority++;
				ctFormatting.AddNewCfRule().Set2(GetCTCfRule(rule));
			}
		}

		/// <summary>
		/// Returns the sheet's conditional formattings as a list, in index order.
		/// </summary>
		public static List<IConditionalFormatting> GetConditionalFormatting(this ISheet sheet)
		{
			List<IConditionalFormatting> result = new List<IConditionalFormatting>();
			ISheetConditionalFormatting sheetConditionalFormatting = sheet.SheetConditionalFormatting;
			for (int i = 0; i < sheetConditionalFormatting.NumConditionalFormattings; i++)
			{
				IConditionalFormatting conditionalFormatting = sheetConditionalFormatting.GetConditionalFormattingAt(i);
				result.Add(conditionalFormatting);
			}
			return result;
		}

		/// <summary>
		/// Copies a rule's XML: scalar attributes directly, formulas into a new list, and the
		/// colour scale's colours and cfvo values into new objects. The data bar and icon set are
		/// copied only when the target already has them, because those helpers return early on a
		/// null target. Extensions are appended to the target's existing extension list.
		/// </summary>
		public static void CopyRule(CT_CfRule source, CT_CfRule target)
		{
			target.stopIfTrue = source.stopIfTrue;
			target.bottom = source.bottom;
			target.percent = source.percent;
			target.dxfId = source.dxfId;
			target.priority = source.priority;
			target.@operator = source.@operator;
			target.type = source.type;
			target.equalAverage = source.equalAverage;
			target.aboveAverage = source.aboveAverage;
			target.stdDev = source.stdDev;
			target.text = source.text;
			target.timePeriod = source.timePeriod;
			target.rank = source.rank;
			if (source.formula != null)
			{
				target.formula = new List<string>();
				foreach (string formula in source.formula)
				{
					target.formula.Add(formula);
				}
			}
			if (source.colorScale != null)
			{
				target.colorScale = new CT_ColorScale();
				if (source.colorScale.color != null)
				{
					foreach (CT_Color sourceColor in source.colorScale.color)
					{
						CT_Color targetColor = new CT_Color();
						CopyColor(sourceColor, targetColor);
						target.colorScale.color.Add(targetColor);
					}
				}
				if (source.colorScale.cfvo != null)
				{
					foreach (CT_Cfvo sourceCfvo in source.colorScale.cfvo)
					{
						CT_Cfvo targetCfvo = new CT_Cfvo();
						CopyCfvo(sourceCfvo, targetCfvo);
						target.colorScale.cfvo.Add(targetCfvo);
					}
				}
			}
			CopyDataBar(source.dataBar, target.dataBar);
			CoypIconSet(source.iconSet, target.iconSet);
			if (source.extLst != null && source.extLst.ext != null)
			{
				foreach (CT_Extension sourceExtension in source.extLst.ext)
				{
					CT_Extension targetExtension = new CT_Extension();
					CopyExtension(sourceExtension, targetExtension);
					target.extLst.ext.Add(targetExtension);
				}
			}
		}

		/// <summary>
		/// Copies each colour attribute together with its Specified flag, so attributes unset in
		/// the source stay unset in the copy. A null on either side does nothing.
		/// </summary>
		public static void CopyColor(CT_Color source, CT_Color target)
		{
			if (source == null || target == null)
			{
				return;
			}
			target.auto = source.auto;
			target.autoSpecified = source.autoSpecified;
			target.indexed = source.indexed;
			target.indexedSpecified = source.indexedSpecified;
			target.theme = source.theme;
			target.themeSpecified = source.themeSpecified;
			target.tint = source.tint;
			target.tintSpecified = source.tintSpecified;
			target.rgb = source.rgb;
			target.rgbSpecified = source.rgbSpecified;
		}

		/// <summary>
		/// Copies the value, type and gte flag, then always gives the target a new, empty extension
		/// list. That list is filled with copies of the source's extensions when there are any.
		/// </summary>
		public static void CopyCfvo(CT_Cfvo source, CT_Cfvo target)
		{
			if (source == null || target == null)
			{
				return;
			}
			target.gte = source.gte;
			target.type = source.type;
			target.val = source.val;
			target.extLst = new CT_ExtensionList();
			if (source.extLst == null || source.extLst.ext == null)
			{
				return;
			}
			foreach (CT_Extension sourceExtension in source.extLst.ext)
			{
				CT_Extension targetExtension = new CT_Extension();
				CopyExtension(sourceExtension, targetExtension);
				target.extLst.ext.Add(targetExtension);
			}
		}

		/// <summary>
		/// Copies uri and Any; a null on either side does nothing.
		/// </summary>
		public static void CopyExtension(CT_Extension source, CT_Extension target)
		{
			if (source == null || target == null)
			{
				return;
			}
			target.Any = source.Any;
			target.uri = source.uri;
		}

		/// <summary>
		/// Replaces the target's cfvo list and colour with new copies of the source's. The length
		/// limits and showValue are taken over as they are.
		/// </summary>
		public static void CopyDataBar(CT_DataBar source, CT_DataBar target)
		{
			if (source == null || target == null)
			{
				return;
			}
			target.maxLength = source.maxLength;
			target.minLength = source.minLength;
			target.showValue = source.showValue;
			target.cfvo = new List<CT_Cfvo>();
			foreach (CT_Cfvo sourceCfvo in source.cfvo)
			{
				CT_Cfvo targetCfvo = new CT_Cfvo();
				CopyCfvo(sourceCfvo, targetCfvo);
				target.cfvo.Add(targetCfvo);
			}
			target.color = new CT_Color();
			CopyColor(source.color, target.color);
		}

		/// <summary>
		/// Does for an icon set what CopyDataBar does for a data bar. The icon kind, percent,
		/// reverse and showValue are taken over, and the cfvo list is rebuilt from copies.
		/// </summary>
		public static void CoypIconSet(CT_IconSet source, CT_IconSet target)
		{
			if (source != null && target != null)
			{
				target.iconSet = source.iconSet;
				target.percent = source.percent;
				target.reverse = source.reverse;
				target.showValue = source.showValue;
				target.cfvo = new List<CT_Cfvo>();
				foreach (CT_Cfvo sourceCfvo in source.cfvo)
				{
					CT_Cfvo targetCfvo = new CT_Cfvo();
					CopyCfvo(sourceCfvo, targetCfvo);
					target.cfvo.Add(targetCfvo);
				}
			}
		}

		/// <summary>
		/// Copies the width and hidden flag of columns 0 to 49. Copying stops at the first column
		/// for which the source has no CT_Col entry, so columns after such a gap are not copied.
		/// </summary>
		public static void CopyColumnAttributes(this XSSFSheet target, XSSFSheet source)
		{
			ColumnHelper sourceColumnHelper = source.GetColumnHelper();
			ColumnHelper targetColumnHelper = target.GetColumnHelper();
			for (int i = 0; i < 50; i++)
			{
				CT_Col column = sourceColumnHelper.GetColumn(i, true);
				if (column == null)
				{
					break;
				}
				targetColumnHelper.SetColWidth(i, column.width);
				targetColumnHelper.SetColHidden(i, column.IsSetHidden());
			}
		}

		/// <summary>
		/// Makes LastRowNum reach every picture's Row2 and every text box's LastRow by creating
		/// empty rows at any of those rows lying below the current last row. Any exception is
		/// swallowed, leaving the sheet as far as the loop got.
		/// </summary>
		public static void ResetLastRow(this ISheet sheet)
		{
			try
			{
				List<PictureInfo> pictureInfos = sheet.GetAllPictureInfos();
				if (pictureInfos != null && pictureInfos.Count > 0)
				{
					foreach (PictureInfo pictureInfo in pictureInfos)
					{
						if (pictureInfo.Row2 > sheet.LastRowNum)
						{
							sheet.CreateRow(pictureInfo.Row2);
						}
					}
				}
				List<TextBoxInfo> textBoxInfos = sheet.GetAllTextBoxInofs();
				if (textBoxInfos == null || textBoxInfos.Count <= 0)
				{
					return;
				}
				foreach (TextBoxInfo textBoxInfo in textBoxInfos)
				{
					if (textBoxInfo.LastRow > sheet.LastRowNum)
					{
						sheet.CreateRow(textBoxInfo.LastRow);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// This call has a side effect: it runs ResetLastRow first, which may add rows, so the
		/// returned LastRowNum also covers pictures and text boxes.
		/// </summary>
		public static int GetActualLastRowNum(this ISheet sheet)
		{
			sheet.ResetLastRow();
			return sheet.LastRowNum;
		}

		/// <summary>
		/// Converts the row height from points to pixels at 96 per inch (points / 72 * 96). A
		/// missing row uses the sheet's default height. Example: 15 points give 20 pixels.
		/// </summary>
		public static double GetRowHeightInPixel(this XSSFSheet sheet, int rowIndex)
		{
			IRow row = sheet.GetRow(rowIndex);
			double heightInPoints = 0.0;
			heightInPoints = ((row != null) ? ((double)row.HeightInPoints) : ((double)sheet.DefaultRowHeightInPoints));
			return heightInPoints / 72.0 * 96.0;
		}

		/// <summary>
		/// Uses the column's own width when its CT_Col sets one, otherwise DefaultColumnWidth, and
		/// scales it by 2044 / 254.88. Example: a width of 10 gives about 80.2.
		/// </summary>
		public static double GetColumnWidthInPixel(this XSSFSheet sheet, int colIndex)
		{
			CT_Col column = sheet.GetColumnHelper().GetColumn(colIndex, false);
			double width = (column == null || !column.IsSetWidth()) ? ((double)sheet.DefaultColumnWidth) : column.width;
			return width * 2044.0 / 254.88;
		}

		public static int GetColumnWidthPixels(this XSSFSheet sheet, int colIndex)
		{
			return (int)Math.Floor(sheet.GetColumnWidthInPixel(colIndex));
		}

		/// <summary>
		/// The height sums every row from 0 to the actual last row, counting missing rows at the
		/// default height. The width sums columns from 0 up to the largest GetLastNotEmptyCellNum
		/// over all rows, used as an exclusive end. The result is returned as (width, height).
		/// </summary>
		public static Tuple<double, double> GetPrintAreaInPixel(this XSSFSheet sheet)
		{
			int actualLastRowNum = sheet.GetActualLastRowNum();
			int rowCount = actualLastRowNum + 1;
			double totalHeight = 0.0;
			int columnCount = 0;
			for (int i = 0; i < rowCount; i++)
			{
				totalHeight += sheet.GetRowHeightInPixel(i);
				IRow row = sheet.GetRow(i);
				if (row != null && row.LastCellNum > columnCount)
				{
					columnCount = Math.Max(columnCount, row.GetLastNotEmptyCellNum());
				}
			}
			double totalWidth = 0.0;
			for (int j = 0; j < columnCount; j++)
			{
				totalWidth += sheet.GetColumnWidthInPixel(j);
			}
			return Tuple.Create(totalWidth, totalHeight);
		}

		/// <summary>
		/// Works like GetPrintAreaInPixel, except that hidden columns at the right end are dropped
		/// before widths are summed. It also returns the last row index and the last column index,
		/// which is the count minus one, or 0 when no column counts. Example: if the rows reach a
		/// column count of 5 and column 4 is hidden, widths of columns 0..3 are summed and 3 is
		/// returned.
		/// </summary>
		public static Tuple<double, double, int, int> GetPrintAreaInPixel2(this XSSFSheet sheet)
		{
			int actualLastRowNum = sheet.GetActualLastRowNum();
			int rowCount = actualLastRowNum + 1;
			double totalHeight = 0.0;
			int columnCount = 0;
			for (int i = 0; i < rowCount; i++)
			{
				totalHeight += sheet.GetRowHeightInPixel(i);
				IRow row = sheet.GetRow(i);
				if (row != null && row.LastCellNum > columnCount)
				{
					int lastNotEmptyCellNum = row.GetLastNotEmptyCellNum();
					if (lastNotEmptyCellNum > columnCount)
					{
						columnCount = lastNotEmptyCellNum;
					}
				}
			}
			while (columnCount > 0 && sheet.IsColumnHidden(columnCount - 1))
			{
				columnCount--;
			}
			double totalWidth = 0.0;
			for (int j = 0; j < columnCount; j++)
			{
				totalWidth += sheet.GetColumnWidthInPixel(j);
			}
			if (columnCount > 0)
			{
				columnCount--;
			}
			return Tuple.Create(totalWidth, totalHeight, actualLastRowNum, columnCount);
		}

		/// <summary>
		/// Creates a new sheet in the same workbook and copies this sheet into it with Copy;
		/// returns null for a null sheet.
		/// </summary>
		public static ISheet CreateNewOne(this ISheet sheet)
		{
			if (sheet != null)
			{
				ISheet newSheet = sheet.Workbook.CreateSheet();
				newSheet.Copy(sheet);
				return newSheet;
			}
			return null;
		}

		/// <summary>
		/// Returns an empty string for a null sheet, a null reference or a missing row.
		/// </summary>
		public static string GetCellStringValue(this ISheet sheet, CellReference cr)
		{
			if (sheet != null && cr != null)
			{
				IRow row = sheet.GetRow(cr.Row);
				if (row != null)
				{
					return row.GetCell((int)cr.Col).GetStringValue();
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Returns null when the sheet, the reference or the row is missing.
		/// </summary>
		public static ICell GetCell(this ISheet sheet, CellReference cr)
		{
			if (sheet != null && cr != null)
			{
				IRow row = sheet.GetRow(cr.Row);
				if (row != null)
				{
					return row.GetCell((int)cr.Col);
				}
			}
			return null;
		}

		/// <summary>
		/// Takes a comma-separated list such as "B2:D5,F:F" and returns the existing cells in the
		/// bounding box of each part. Within a part, every run of letters followed by digits is a
		/// reference. If any run has no digits, the whole part is read as columns only and spans
		/// rows 0 to LastRowNum. A part containing no letters ends the scan and returns what has
		/// been gathered so far.
		/// </summary>
		public static List<ICell> GetRangCells(this ISheet sheet, string rang)
		{
			List<ICell> result = new List<ICell>();
			string[] parts = rang.Split(',');
			Regex regex = new Regex("([A-Za-z]+)(\\d*)");
			foreach (string part in parts)
			{
				MatchCollection matchCollection = regex.Matches(part);
				if (matchCollection.Count == 0)
				{
					return result;
				}
				Match[] matches = new Match[matchCollection.Count];
				matchCollection.CopyTo(matches, 0);
				bool getFullCol = matches.Any((Match m) => m.Groups.Count == 3 && string.IsNullOrWhiteSpace(m.Groups[2].Value));
				HashSet<string> cellRefs = new HashSet<string>();
				foreach (Match match in matches)
				{
					if (getFullCol)
					{
						cellRefs.Add(match.Groups[1].Value);
					}
					else
					{
						cellRefs.Add(match.Groups[0].Value);
					}
				}
				result.AddRange(sheet.GetRangCells(cellRefs, getFullCol));
			}
			return result;
		}

		/// <summary>
		/// Turns each reference into a CellReference, appending row 1 to column-only ones, and
		/// skips any that CreateCellReference rejects. It then takes the smallest and largest
		/// column and row over all of them. Example: {"C3", "A7"} gives columns A..C and rows 3..7
		/// in one-based terms. With getFullCol, the row range runs to LastRowNum. When no reference
		/// is valid, the result is an empty list.
		/// </summary>
		public static List<ICell> GetRangCells(this ISheet sheet, HashSet<string> cellRefs, bool getFullCol = false)
		{
			List<ICell> result = new List<ICell>();
			List<int> minCols = new List<int>();
			List<int> minRows = new List<int>();
			List<int> maxCols = new List<int>();
			List<int> maxRows = new List<int>();
			foreach (string cellRef in cellRefs)
			{
				CellReference cellReference = getFullCol ? CreateCellReference(cellRef + "1") : CreateCellReference(cellRef);
				if (cellReference != null)
				{
					minCols.Add((int)cellReference.Col);
					minRows.Add(cellReference.Row);
					maxCols.Add((int)cellReference.Col);
					maxRows.Add(cellReference.Row);
				}
			}
			minCols.Sort();
			minRows.Sort();
			maxCols.Sort();
			maxRows.Sort();
			minCols = minCols.Distinct().ToList();
			minRows = minRows.Distinct().ToList();
			maxCols = maxCols.Distinct().ToList();
			maxRows = maxRows.Distinct().ToList();
			if (minCols.Count > 0 && minRows.Count > 0 && maxCols.Count > 0 && maxRows.Count > 0)
			{
				int miniCol = minCols.First();
				int miniRow = minRows.First();
				int maxCol = maxCols.Last();
				int maxRow = maxRows.Last();
				if (getFullCol)
				{
					maxRow = sheet.LastRowNum;
				}
				return sheet.GetRangCells(miniCol, miniRow, maxCol, maxRow);
			}
			return result;
		}

		/// <summary>
		/// Returns the cells that exist in the inclusive box, row by row; missing rows and cells
		/// are skipped, never created.
		/// </summary>
		public static List<ICell> GetRangCells(this ISheet sheet, int miniCol, int miniRow, int maxCol, int maxRow)
		{
			List<ICell> result = new List<ICell>();
			if (sheet != null)
			{
				for (int i = miniRow; i <= maxRow; i++)
				{
					IRow row = sheet.GetRow(i);
					if (row != null)
					{
						for (int j = miniCol; j <= maxCol; j++)
						{
							ICell cell = row.GetCell(j);
							if (cell != null)
							{
								result.Add(cell);
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Accepts only a single A1-style reference, with an optional $ before the letters or
		/// before the digits, such as "B12" or "$B$12". Sheet-qualified names, ranges, anything
		/// CellReference throws on, and negative rows or columns all return null.
		/// </summary>
		public static CellReference CreateCellReference(string cellRef)
		{
			try
			{
				Regex regex = new Regex("^[$]?[A-Za-z]+[$]?\\d+$");
				MatchCollection matchCollection = regex.Matches(cellRef);
				if (matchCollection.Count == 0)
				{
					return null;
				}
				CellReference cellReference = new CellReference(cellRef);
				if (cellReference.Col > -1 && cellReference.Row > -1)
				{
					return cellReference;
				}
				return null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Renames the sheet through the workbook. The repeating rows and columns are read
		/// beforehand and set again afterwards. A null sheet or a blank name does nothing.
		/// </summary>
		public static void ReName(this ISheet sheet, string newName)
		{
			if (sheet != null && !string.IsNullOrWhiteSpace(newName))
			{
				CellRangeAddress repeatingColumns = sheet.RepeatingColumns;
				CellRangeAddress repeatingRows = sheet.RepeatingRows;
				sheet.Workbook.SetSheetName(sheet.Workbook.GetSheetIndex(sheet), newName);
				sheet.SetRepeatingColumns(repeatingColumns);
				sheet.SetRepeatingRows(repeatingRows);
			}
		}

		/// <summary>
		/// Gives the row height in EMU at 12700 per point, using the sheet's default height for a
		/// missing row. Example: 15 points give 190500.
		/// </summary>
		public static float GetRowHeightInEMU(this ISheet sheet, int rowIndex)
		{
			float heightInPoints = sheet.DefaultRowHeightInPoints;
			IRow row = sheet.GetRow(rowIndex);
			if (row != null)
			{
				heightInPoints = row.HeightInPoints;
			}
			return heightInPoints * 12700f;
		}

		/// <summary>
		/// Takes copies of the merged regions lying wholly in the window from startRowIndex + span
		/// to endRowIndex + span, which is where the shifted block will sit.
		/// AfterShiftRowAddRegions can then add back any copy that no longer intersects a region
		/// after the shift. Example: shifting rows 5..20 by 2 copies the regions within rows 7..22.
		/// </summary>
		private static List<CellRangeAddress> GetBeforeShiftMergedRegions(this ISheet thisSheet, int startRowIndex, int endRowIndex, int span)
		{
			List<CellRangeAddress> result = new List<CellRangeAddress>();
			if (thisSheet == null)
			{
				return result;
			}
			for (int i = 0; i < thisSheet.NumMergedRegions; i++)
			{
				CellRangeAddress mergedRegion = thisSheet.GetMergedRegion(i);
				if (mergedRegion != null)
				{
					int firstRow = mergedRegion.FirstRow;
					int lastRow = mergedRegion.LastRow;
					if (startRowIndex + span <= firstRow && endRowIndex + span >= lastRow)
					{
						CellRangeAddress regionCopy = mergedRegion.Copy();
						result.Add(regionCopy);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Each snapshot that overlaps rows startRowIndex..endRowIndex, and covers neither the row
		/// just above nor the row just below, is moved by span. It is then added back when it
		/// intersects no current merged region; the rest are dropped. All additions happen after
		/// the loop, so every intersection check sees the sheet as the shift left it.
		/// </summary>
		private static void AfterShiftRowAddRegions(this ISheet thisSheet, List<CellRangeAddress> beforeMergedRegions, int startRowIndex, int endRowIndex, int span)
		{
			if (thisSheet == null || ListUtils.IsEmpty(beforeMergedRegions))
			{
				return;
			}
			List<CellRangeAddress> regionsToAdd = new List<CellRangeAddress>();
			foreach (CellRangeAddress beforeMergedRegion in beforeMergedRegions)
			{
				int firstRow = beforeMergedRegion.FirstRow;
				int lastRow = beforeMergedRegion.LastRow;
				bool afterStart = firstRow >= startRowIndex || lastRow >= startRowIndex;
				bool beforeEnd = firstRow <= endRowIndex || lastRow <= endRowIndex;
				if (afterStart && beforeEnd && !beforeMergedRegion.ContainsRow(startRowIndex - 1) && !beforeMergedRegion.ContainsRow(endRowIndex + 1))
				{
					beforeMergedRegion.FirstRow += span;
					beforeMergedRegion.LastRow += span;
				}
				if (!((thisSheet.MergedRegions != null) ? thisSheet.MergedRegions.Any((CellRangeAddress x) => x.Intersects(beforeMergedRegion)) : false))
				{
					regionsToAdd.Add(beforeMergedRegion);
				}
			}
			foreach (CellRangeAddress region in regionsToAdd)
			{
				thisSheet.AddMergedRegion(region);
			}
		}
	}
}
