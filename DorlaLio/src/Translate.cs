/*
 * Loads UI and message texts for one language from the first sheet of an XLS workbook, where the
 * header row names languages and each later row carries a numeric key, a type, a control name, a
 * note and one text per language. Load_Translate must run first, because it fills UiList and
 * MsgList and the lookups only search those lists. Translate_Ui walks a form's control tree and
 * sets texts either through GetText, when a control holds a key in Tag, or by matching control
 * names against UiList. GetText resolves a single key and also retitles DataGridView and
 * ListViewNf columns and rewrites date cells, moving onto the control's thread first when that is
 * needed. PC_Language picks the language name to load.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using DorlaLio;
using TelsaTec;

// ReSharper disable once CheckNamespace
namespace DorlaLio
{
    public static class Translate
    {
        private static readonly string FilePath = AppDomain.CurrentDomain.BaseDirectory + @"Files\Translate\Translate.xls";
        /// <summary>
        /// Holds the header names from the fifth column onward; the first four columns hold key,
        /// type, control name and note.
        /// </summary>
        public static List<string> TranslateAs_List = new List<string>();
        public static List<TranslateModel> MsgList = new List<TranslateModel>();
        public static List<TranslateModel> UiList = new List<TranslateModel>();
        /// <summary>
        /// Set by Load_Translate and copied into every model it builds.
        /// </summary>
        public static string ToolLanguageName = "";
        private static InvokeSet MyInvokeSet = new InvokeSet();

        /// <summary>
        /// All three lists are cleared first, so loading a second language replaces the texts
        /// instead of adding duplicates.
        /// </summary>
        public static void Load_Translate(string languageName)
        {
            ToolLanguageName = languageName;
            UiList.Clear();
            MsgList.Clear();
            TranslateAs_List.Clear();

            // The workbook is read whole, so the file is closed right after, also when that fails.
            HSSFWorkbook wk;
            using (var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read)) wk = new HSSFWorkbook(fs);
            var sheet = wk.GetSheetAt(0);
            var lastRowNum = sheet.LastRowNum;
            // Stays -1 when no header cell equals languageName; if the name appears twice, the
            // later column wins.
            var TranslateAs_Index = -1;
            var firstRow = sheet.GetRow(0);
            // NPOI's LastCellNum is one past the last cell index, so the loop visits every header
            // cell.
            var lastCellNum = firstRow.LastCellNum;
            for (var i = 0; i < lastCellNum; i++)
            {
                var cell = firstRow.GetCell(i);
                if (cell == null)
                    continue;

                var _lang = cell.ToString() ?? "";
                if (string.IsNullOrEmpty(_lang))
                    continue;

                if (_lang == ToolLanguageName)
                {
                    TranslateAs_Index = i;
                }
                // With a header of Key, Type, Control, Note, Chinese, English, TranslateAs_List
                // becomes Chinese and English.
                if (i > 3)
                {
                    TranslateAs_List.Add(_lang);
                }
            }

            for (var i = 1; i <= lastRowNum; i++)
            {
                var row = sheet.GetRow(i);
                if (row == null)
                    continue;
                // Rows whose first cell is blank or not a number are skipped, so the sheet can
                // hold heading or spacer rows.
                if (!double.TryParse(row.GetCell(0)?.ToString() ?? "", out var d))
                    continue;

                // A cell starting with "--" counts as empty, so "--x" in the language column gives
                // an empty Msg.
                var model = new TranslateModel
                {
                    TranslateAs = ToolLanguageName,
                    Key = d,
                    MsgType = row.GetCell(1)?.ToString() ?? "",
                    ControlFullName = (row.GetCell(2)?.ToString() ?? "").StartsWith("--") ? "" : (row.GetCell(2)?.ToString() ?? ""),
                    Note = (row.GetCell(3)?.ToString() ?? "").StartsWith("--") ? "" : (row.GetCell(3)?.ToString() ?? ""),
                    Msg = (row.GetCell(TranslateAs_Index)?.ToString() ?? "").StartsWith("--") ? "" : (row.GetCell(TranslateAs_Index)?.ToString() ?? "")
                };
                // Both checks are case-insensitive substring tests, so a type such as "UiMsg" puts
                // the same model in both lists, and a type containing neither is dropped.
                if (model.MsgType.ToLower().Contains("ui"))
                {
                    UiList.Add(model);
                }
                if (model.MsgType.ToLower().Contains("msg"))
                {
                    MsgList.Add(model);
                }
            }
        }

        /// <summary>
        /// Only MsgList is searched and note is ignored; a duplicated key returns the first row,
        /// and an absent key returns null.
        /// </summary>
        public static TranslateModel GetModel_ByKey(double key, string note = null)
        {
            return MsgList.Find(t => t.Key == key);
        }

        /// <summary>
        /// isInit is true only on the outer call, so the form title is set once and the recursive
        /// calls for child containers skip it.
        /// </summary>
        public static void Translate_Ui(Form atForm, Control.ControlCollection pageControls, bool isInit = true)
        {
            if (isInit)
            {
                var tm = Translate.UiList.Find(l => l.ControlFullName == (atForm.Name));
                if (tm != null)
                {
                    atForm.Text = tm.Msg;
                    if (tm.Key > 0)
                    {
                        atForm.Tag = tm.Key;
                    }
                }
            }

            foreach (Control c in pageControls)
            {
                // A Tag that is missing or not numeric gives key 0, which sends the control to the
                // name lookup.
                double.TryParse(c.Tag?.ToString() ?? "", out double _key);
                // After a name match stores the key in Tag, later runs, such as after reloading
                // another language, translate that control by key; grids and list views always go
                // to GetText for their columns.
                if (_key > 0 || c is DataGridView || c is ListViewNf)
                {
                    GetText(_key, "", c);
                }
                else
                {
                    // The form name prefix is removed before comparing, so with form FrmMain a row
                    // for "FrmMain.btnOk" matches the control btnOk, and an unprefixed name
                    // matches directly.
                    var tm = Translate.UiList.Find(l => l.ControlFullName.Replace(atForm.Name + ".", "") == (c.Name));
                    if (tm != null)
                    {
                        c.Text = tm.Msg;
                        if (tm.Key > 0)
                        {
                            c.Tag = tm.Key;
                        }
                    }
                }
                // Children are visited even when the parent was translated by key, so controls
                // inside panels and group boxes are reached.
                if (c.HasChildren)
                {
                    Translate_Ui(atForm, c.Controls, false);
                }
            }
        }

        public static string GetText(double key, string note = null, Control myControl = null)
        {
            // Invoke runs GetText on the control's thread and waits, so the caller still receives
            // the returned string.
            if (myControl != null && myControl.InvokeRequired)
            {
                GetText_CallBack d = GetText;
                return (string)myControl.Invoke(d, new object[] { key, note, myControl });
            }
            if (myControl is DataGridView)
            {

                DataGridView dgv = myControl as DataGridView;
                int columnCount = dgv.ColumnCount;
                for (int i = 0; i < columnCount; i++)
                {
                    // Columns without a positive numeric Tag keep their header.
                    if (!double.TryParse(dgv.Columns[i].Tag?.ToString() ?? "", out double lngKey) || lngKey <= 0)
                    {
                        continue;
                    }
                    TranslateModel msgTm = Translate.GetModel_ByKey(lngKey);
                    if (msgTm == null)
                    {
                        continue;
                    }

                    //保留数字
                    string columnOldHeaderText = dgv.Columns[i].HeaderText ?? "";
                    // The digits and everything after them are taken from the current header, so
                    // "Cell 12 V" with translation "Cell " becomes "Cell 12 V" again; re-running
                    // gives the same result.
                    dgv.Columns[i].HeaderText = msgTm.Msg;
                    Regex NumberReg = new Regex(@"\d+", RegexOptions.IgnoreCase);
                    String NumberStr = NumberReg.Match(columnOldHeaderText).ToString();
                    if (!string.IsNullOrEmpty(NumberStr))
                    {
                        string remainStr = columnOldHeaderText.Substring(columnOldHeaderText.IndexOf(NumberStr));
                        dgv.Columns[i].HeaderText += remainStr;
                    }
                    dgv.Columns[i].Tag = lngKey;
                }
                int rowCount = dgv.RowCount;
                for (int i = 0; i < rowCount; i++)
                {
                    DataGridViewRow row = dgv.Rows[i];
                    for (int j = 0; j < columnCount; j++)
                    {
                        // Only DateTime-typed cells are rewritten, and only when their Tag splits
                        // on '-' into exactly six parts, which fill placeholders {0} to {5} of the
                        // text stored under key 503.
                        bool isDateTime = row.Cells[j].ValueType == typeof(DateTime);
                        if (!isDateTime)
                            continue;

                        string[] strlist = (row.Cells[j].Tag + "").Split(new char[] { '-' });
                        if (strlist.Length != 6)
                            continue;

                        string strDateTime = string.Format(Translate.GetText(503), new object[] {
                          strlist[0],strlist[1],strlist[2],strlist[3],strlist[4],strlist[5]
                        });
                        row.Cells[j].Value = strDateTime;
                    }
                }
                return "";
            }
            else if (myControl is ListViewNf)
            {
                ListViewNf lver = myControl as ListViewNf;
                // The list view named Lw_data takes each column's text from GetText as it is, with
                // no digit carry-over, and returns before its rows are touched.
                if (myControl.Name == "Lw_data" && lver.Columns.Count > 0)
                {
                    int i = 0;
                    foreach (ColumnHeader col in lver.Columns)
                    {
                        double.TryParse(col.Tag?.ToString() ?? "", out double lngKey);
                        if (lngKey > 0)
                        {
                            string lngText = Translate.GetText(lngKey);
                            col.Text = lngText;
                            int width = Translate.MyInvokeSet.GetWidthOfWord(lngText, lver.Font);
                            // Widths are measured from the translated text with a floor of 100, so
                            // a measured 60 becomes 100; the first column keeps its width.
                            if (width < 100) width = 100;
                            if (i != 0)
                                col.Width = width;
                        }
                        i++;
                    }
                    return "";
                }

                // Other list views follow the same header rule as grids, plus the width step.
                int columnCount1 = lver.Columns.Count;
                for (int i = 0; i < columnCount1; i++)
                {
                    if (!double.TryParse(lver.Columns[i].Tag?.ToString() ?? "", out double lngKey) || lngKey <= 0)
                    {
                        continue;
                    }
                    TranslateModel msgTm = Translate.GetModel_ByKey(lngKey);
                    if (msgTm == null)
                    {
                        continue;
                    }
                    string columnOldText = lver.Columns[i].Text ?? "";
                    lver.Columns[i].Text = msgTm.Msg;
                    Regex NumberReg = new Regex(@"\d+", RegexOptions.IgnoreCase);
                    String NumberStr = NumberReg.Match(columnOldText).ToString();
                    if (!string.IsNullOrEmpty(NumberStr))
                    {
                        string remainStr = columnOldText.Substring(columnOldText.IndexOf(NumberStr));
                        lver.Columns[i].Text += remainStr;
                    }
                    lver.Columns[i].Tag = msgTm.Key;
                    int width = Translate.MyInvokeSet.GetWidthOfWord(lver.Columns[i].Text, lver.Font);
                    if (width < 100)
                        width = 100;
                    if (i != 0)
                        lver.Columns[i].Width = width;
                }
                int rowCount1 = lver.Items.Count;
                for (int i = 0; i < rowCount1; i++)
                {
                    ListViewItem row = lver.Items[i];
                    for (int j = 0; j < columnCount1 && j < row.SubItems.Count; j++)
                    {
                        // Subitems hold only text, so a date cell is recognised by parsing its
                        // text rather than by a value type.
                        bool isDateTime = DateTime.TryParse(row.SubItems[j].Text, out _);
                        if (!isDateTime)
                            continue;

                        string[] strlist = (row.SubItems[j].Tag + "").Split(new char[] { '-' });
                        if (strlist.Length != 6)
                            continue;

                        string strDateTime = string.Format(Translate.GetText(503), new object[] { strlist[0], strlist[1], strlist[2], strlist[3], strlist[4], strlist[5] });
                        row.SubItems[j].Text = strDateTime;
                    }
                }
                return "";
            }
            // A plain key lookup: with a control, both Text and Tag are set (a key that Translate_Ui
            // stored from a UI-only row is found in UiList), and an unknown key blanks Text and
            // clears Tag.
            TranslateModel tm = Translate.GetModel_ByKey(key) ?? (myControl != null ? UiList.Find(t => t.Key == key) : null);
            if (tm != null)
            {
                if (myControl == null)
                    return tm.Msg;

                myControl.Tag       = tm.Key;
                myControl.Text      = tm.Msg;

                return tm.Msg;
            }
            else
            {
                if (myControl == null)
                    return "";

                myControl.Tag  = null;
                myControl.Text = "";
                return "";
            }
        }

        /// <summary>
        /// Matches GetText's signature so that Control.Invoke can call it back on the UI thread.
        /// </summary>
        private delegate string GetText_CallBack(double key, string note = null, Control ctrl = null);

        //--------系统当前语言----
        public static string PC_Language
        {
            get
            {
                // A TranslateAs entry in the app settings wins; without one, the parent of the UI
                // culture is used, so en-US gives "English". That name must equal a header cell in
                // the workbook.
                var _lanInSetting = ConfigurationManager.AppSettings["TranslateAs"] ?? "";
                if (!string.IsNullOrEmpty(_lanInSetting)) return _lanInSetting;
                return Thread.CurrentThread.CurrentUICulture.Parent.NativeName;
            }
        }
    }
}
