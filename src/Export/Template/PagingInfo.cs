/*
 * Turns a field cell's paging parameters into settings: EachPage, Divider, DividerEmptyRowCount
 * and FillEmptyRow. The constructor starts from fixed defaults, then overrides each setting from
 * the first parameter that begins with its key, split on underscores. A parameter therefore reads
 * like key_value or key_value_count. Missing or unparsable values fall back to the defaults
 * instead of throwing.
 */
using Kingdee.BOS.Util;
using System;

namespace Kingdee.BOS.ExcelPrint.Core.Export.Template
{
    public class PagingInfo
    {
        private FieldCellInfo _cellInfo;

        public int EachPage { get; private set; }
        public PagingDivider Divider { get; private set; }
        public int DividerEmptyRowCount { get; set; }
        public bool FillEmptyRow { get; private set; }

        public PagingInfo(FieldCellInfo cellInfo)
        {
            _cellInfo = cellInfo;

            // These defaults stay when the cell has no parameters, or when a key is absent or has
            // nothing after the underscore: 5 per page, an EmptyRow divider with 0 extra rows, and
            // FillEmptyRow on.
            this.EachPage = 5;
            this.Divider = PagingDivider.EmptyRow;
            this.DividerEmptyRowCount = 0;
            this.FillEmptyRow = true;

            // Returning here keeps GetInnerParameters from ever running against a null parameter
            // list.
            if (_cellInfo == null || _cellInfo.Parameters == null || _cellInfo.Parameters.Count == 0)
            {
                return;
            }

            #region EachPage

            // For example "EachPage_10" splits to ["EachPage","10"] and sets 10. Both
            // "EachPage_abc" and "EachPage_0" parse to 0 and are reset to 5.
            string[] paramPage = this.GetInnerParameters("EachPage");
            if (paramPage != null && paramPage.Length > 1)
            {
                int page = 0;
                int.TryParse(paramPage[1], out page);
                if (page < 1)
                {
                    page = 5;
                }
                this.EachPage = page;
            }

            #endregion EachPage

            #region Divider

            string[] paramDivider = this.GetInnerParameters("Divider");
            if (paramDivider != null && paramDivider.Length > 1)
            {
                string divider = paramDivider[1];
                PagingDivider result = PagingDivider.EmptyRow;
                // Enum names match case-insensitively, so "Divider_emptyrow_2" gives EmptyRow with
                // 2 divider rows. The third segment is read only for EmptyRow, and a missing,
                // non-numeric or negative count becomes 0.
                if (Enum.TryParse(divider, true, out result))
                {
                    this.Divider = result;
                    if (result == PagingDivider.EmptyRow)
                    {
                        int nl = 0;
                        if (paramDivider.Length > 2)
                        {
                            int.TryParse(paramDivider[2], out nl);
                        }
                        if (nl < 0)
                        {
                            nl = 0;
                        }
                        this.DividerEmptyRowCount = nl;
                    }
                }
                else
                {
                    // An unrecognised divider name falls back to EmptyRow with no extra rows.
                    this.Divider = PagingDivider.EmptyRow;
                    this.DividerEmptyRowCount = 0;
                }
            }

            #endregion Divider

            #region FillEmptyRow

            string[] paramFillEmptyRow = this.GetInnerParameters("FillEmptyRow");
            if (paramFillEmptyRow != null && paramFillEmptyRow.Length > 1)
            {
                bool fillEmptyRow;
                // bool.TryParse accepts only true or false, in any letter case; anything else,
                // such as "1" or "yes", leaves the flag on.
                if (!bool.TryParse(paramFillEmptyRow[1], out fillEmptyRow))
                {
                    fillEmptyRow = true;
                }
                this.FillEmptyRow = fillEmptyRow;
            }

            #endregion FillEmptyRow
        }

        /// <summary>
        /// Returns the first parameter that starts with the key, ignoring case, split on '_', or
        /// null when none matches. Matching is by prefix, so any parameter whose text begins with
        /// the key is taken as that key's entry.
        /// </summary>
        private string[] GetInnerParameters(string pk)
        {
            string p = _cellInfo.Parameters.Find(f => f.StartsWith(pk, StringComparison.OrdinalIgnoreCase));
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(p))
            {
                return p.Split('_');
            }
            return null;
        }
    }
}
