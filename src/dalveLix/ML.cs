/*
 * Loads UI translations from langsets.xlsx next to the executing assembly. On the first sheet, row
 * 1 of columns 2 to 19 holds locale codes and row 2 their display names, while column 1 from row 3
 * down holds the keys. load collects every listed locale into _lang and fills the lookup tables
 * from the column of the requested locale; tr answers numeric-key lookups and getBaseFont picks a
 * font for the locale last matched. CMM.setDefLangUnit checks _lang, which stays empty until load
 * runs.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using System.Drawing;

namespace dalveLix
{
    public class ML
    {
        /// <summary>
        /// Locale code to display name; never cleared, so repeated loads only add locales and keep
        /// the first name seen.
        /// </summary>
        static public Dictionary<string, string> _lang = new Dictionary<string, string>();
        /// <summary>
        /// String-keyed and numeric-keyed translations from the matched column; both are replaced
        /// at the start of every load.
        /// </summary>
        static private Dictionary<string, string> _tr = new Dictionary<string, string>();
        static private Dictionary<int, string> _itr = new Dictionary<int, string>();

        /// <summary>
        /// Changed by load only when the requested locale is found; otherwise keeps its previous
        /// value.
        /// </summary>
        static string deflang = "en-US";

        /// <summary>
        /// Always returns true. An exception while opening or reading the workbook shows a message
        /// box, and entries read before it stay. If no column matches locale, _tr and _itr stay
        /// empty, so tr returns the caller's default.
        /// </summary>
        public static bool load(string locale)
        {
            _tr = new Dictionary<string, string>();
            _itr = new Dictionary<int, string>();

            string strKey;
            string strValue;
            string txtPath;

            try {
                txtPath = Path.Combine(Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location),
                    "langsets.xlsx");
                // langage sets
                var workbook = new XLWorkbook(txtPath);
                var worksheets = workbook.Worksheet(1);
                int iCol = 2;
                int iRow;
                int iEmpty;
                // A column counts only if both its code and name cells are non-blank.
                while (iCol < 20) {
                    iRow = 1;
                    string szKey = worksheets.Cell(iRow, iCol)?.Value.ToString();
                    iRow = 2;
                    string szName = worksheets.Cell(iRow, iCol)?.Value.ToString();
                    if (!string.IsNullOrWhiteSpace(szKey) && !string.IsNullOrWhiteSpace(szName)) {
                        if (!_lang.ContainsKey(szKey)) {
                            _lang.Add(szKey, szName);
                        }
                        if (szKey.Equals(locale)) {
                            deflang = locale;        // in lang sets
                            if (_tr.ContainsKey("lang")) {
                                _tr["_lang"] = locale;
                            } else {
                                _tr.Add("_lang", locale);
                            }
                            iRow = 3;
                            iEmpty = 0;
                            // Reads downward until 10 consecutive rows lack a key or a value, so
                            // gaps of up to 9 incomplete rows are skipped.
                            do {
                                strKey = worksheets.Cell(iRow, 1)?.Value.ToString();
                                strValue = worksheets.Cell(iRow, iCol)?.Value.ToString();
                                if (!string.IsNullOrEmpty(strKey) && !string.IsNullOrEmpty(strValue)) {
                                    int iTestKey;
                                    // Keys that parse as integers go to _itr for tr(int, ...); all
                                    // others go to _tr. The first occurrence of a key wins.
                                    if (int.TryParse(strKey, out iTestKey)) {
                                        if (!_itr.ContainsKey(iTestKey)) {
                                            _itr.Add(iTestKey, strValue);
                                        }
                                    } else {
                                        if (!_tr.ContainsKey(strKey)) {
                                            _tr.Add(strKey, strValue);
                                        }
                                    }
                                    iEmpty = 0;
                                } else
                                    iEmpty++;
                                iRow++;
                            } while (iEmpty < 10);
                        }
                    }
                    iCol++;
                }
                workbook.Dispose();
            } catch (Exception e) {
                MessageBox.Show($"langsets.xlsx open failed:{e.Message}");
            }

            return true;
        }

        /// <summary>
        /// Looks up only the numeric-key table filled by load.
        /// </summary>
        public static string tr(int code, string defaultStr)
        {
            if (_itr.ContainsKey(code))
                return _itr[code];

            return defaultStr;
        }
        /// <summary>
        /// Returns a new 14-pixel bold font whose family depends on deflang (zh-TW, zh-CN or
        /// anything else); each call creates a Font object.
        /// </summary>
        public static Font getBaseFont()
        {
            Font tr = null;
            switch (deflang) {
                case "zh-TW":
                    if (tr == null)
                        tr = new Font("微軟正黑體", 14, FontStyle.Bold, GraphicsUnit.Pixel);
                    if (tr == null)
                        tr = new Font("新細明體", 14, FontStyle.Bold, GraphicsUnit.Pixel);
                    break;
                case "zh-CN":
                    if (tr == null)
                        tr = new Font("宋體", 14, FontStyle.Bold, GraphicsUnit.Pixel);
                    if (tr == null)
                        tr = new Font("微軟雅黑體", 14, FontStyle.Bold, GraphicsUnit.Pixel);
                    break;
                default:
                    if (tr == null)
                        tr = new Font("Arial Black", 14, FontStyle.Bold, GraphicsUnit.Pixel);
                    break;
            };

            if (tr == null)
                tr = new Font("Arial Black", 14, FontStyle.Bold, GraphicsUnit.Pixel);
            return tr;
        }
    }
}
