/*
 * Handlers for the main form's data page: they fill the history grid one row at a time, save that
 * grid or a list view as an .xls sheet with NPOI, save and load the parameter text boxes as XML,
 * open or close the serial port, and send single-frame commands to the device at Display_addr.
 * Each file dialog runs on the UI thread first, and only then does a worker thread or thread-pool
 * item do the work with the chosen file name. Workers report progress through MsgFrmShow and end
 * with MsgFrmClose. Frame-sending handlers return at once while IsBtnRequesting is set, and hand
 * the frame to SendCmd_ByBtn or ControllerSendCmd on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.IO.Compression;
using System.Data;
using SH_Entities;
using TelsaTec;
using SqlHelperLB;
using DevComponents.DotNetBar.Controls;
using System.Drawing;
using System.Net.Sockets;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.HSSF.Util;
using System.Security.Cryptography;
using NPOI.HPSF;
using NPOI.POIFS.FileSystem;
using System.IO.Ports;
using System.Data.Common;
using System.Xml;
using System.Data.SqlClient;
using Microsoft.CSharp;
using System.CodeDom.Compiler;

#region 命名空间
namespace DorlaLio
{
    public partial class FrmMain : Form
    {
        /// <summary>
        /// Appends one record to dataGridView1 in a fixed column layout: 0 time, 1 current, 2 pack
        /// voltage, 3 remaining capacity, 4 full capacity, 5 maximum cell, 6 minimum cell, 7 alarm,
        /// 8 protection, 9 fault, then cell voltages from column 10. The grid needs enough columns
        /// for every value written, because cellIndex only moves forward.
        /// </summary>
        private void DataGridViewAddRow(string time, List<ushort> cells, ushort maxCell, ushort minCell, List<ushort> temps, double current, double packVoltage, ulong spareCapacity, ulong fullCapacity, string protection, string fault, string alarm)
        {
            // Running column position; each write uses it and then moves it one column to the
            // right.
            var cellIndex = 0;
            var index = dataGridView1.Rows.Add();
            // Column 0 gets a new text cell in place of the one Rows.Add created. Its ValueType is
            // DateTime while its Value is the time string as passed.
            dataGridView1.Rows[index].Cells[cellIndex++] = new DataGridViewTextBoxCell { ValueType = typeof(DateTime), Value = time };
            dataGridView1.Rows[index].Cells[cellIndex++].Value = current.ToString("f3");
            dataGridView1.Rows[index].Cells[cellIndex++].Value = packVoltage.ToString("f3");
            // Capacities are divided by 1000 and shown with three decimals, so 12345 becomes
            // "12.345" and 500 becomes "0.500".
            dataGridView1.Rows[index].Cells[cellIndex++].Value = (spareCapacity / 1000.0).ToString("f3");
            dataGridView1.Rows[index].Cells[cellIndex++].Value = (fullCapacity / 1000.0).ToString("f3");
            dataGridView1.Rows[index].Cells[cellIndex++].Value = maxCell;
            dataGridView1.Rows[index].Cells[cellIndex++].Value = minCell;
            dataGridView1.Rows[index].Cells[cellIndex++].Value = alarm;
            dataGridView1.Rows[index].Cells[cellIndex++].Value = protection;
            dataGridView1.Rows[index].Cells[cellIndex++].Value = fault;
            // Cell voltages go into columns 10 onward, one per list entry, as the raw ushort
            // values.
            foreach (var cellVoltage in cells)
            {
                dataGridView1.Rows[index].Cells[cellIndex++].Value = cellVoltage;//电芯数据
            }
            // Skips the unused voltage slots so temperatures always start at column 26 when there
            // are 16 cells or fewer. For example, 13 cells fill columns 10–22, cellIndex jumps
            // from 23 to 26, and columns 23–25 stay empty. With more than 16 cells, temperatures
            // begin right after the last cell.
            if (cells.Count < 16) cellIndex += (16 - cells.Count);
            foreach (var tempValue in temps)
            {
                // The raw value has 2730 subtracted and is then divided by 10 with one decimal:
                // 2980 gives "25.0", and 2630 gives "-10.0".
                dataGridView1.Rows[index].Cells[cellIndex++].Value = ((tempValue - 2730) / 10.0).ToString("f1");//温度
            }
            // Makes the new row current and selected, and scrolls so that it is the first row
            // shown.
            dataGridView1.CurrentCell = dataGridView1.Rows[index].Cells[0];
            dataGridView1.Rows[index].Selected = true;
            dataGridView1.FirstDisplayedScrollingRowIndex = index;  //滚动条滚到最下面
        }
        //删除数据
        private void RemoveRecord_Click(object sender, EventArgs e)
        {
            // Ignored while another button request is still waiting for its reply.
            if (IsBtnRequesting) return;
            if (MySerialPort.IsOpen)
            {
                FrmAsk frmAsk = new FrmAsk(MyInvokeSet)
                {
                    Msg = Translate.GetText(303.1, "数据删除后将无法恢复，确定要删除吗？")
                };
                // Nothing is sent unless the user confirms the irreversible delete.
                var result = frmAsk.ShowDialog(this);
                if (result != DialogResult.OK) return;
                // The delete frame carries two zero bytes with CID2 162. It is a Set request sent
                // on a pool thread by SendCmd_ByBtn, which gets the clicked button as well.
                var data = new byte[2];
                var fmInfo = new FrameInfo
                {
                    Reading_Type = EnumObj.ReadingType.ByBtn,
                    GetOrSet = EnumObj.Get_or_Set.Set,
                    Info_Send = data,
                    Adr = Display_addr,
                    CID2 = 162
                };
                ThreadPool.QueueUserWorkItem(_ => SendCmd_ByBtn(((Button)sender), fmInfo, true));
                Thread.Sleep(1);
            }
            else
            {
                // With the port closed, only a warning is shown, and the form is activated again
                // so focus comes back after the popup.
                MsgFrmShowAndCloseByThread(EnumObj.ImageName.Warning, Translate.GetText(30, "请先打开串口"), 1900);
                MyInvokeSet.FormActivate(this);
            }
        }
        private void button26_Click(object sender, EventArgs e)
        {

            // Exports only when the grid has at least one column and one row. Otherwise a warning
            // is shown and no file dialog opens.
            if (dataGridView1.ColumnCount < 1 || dataGridView1.RowCount < 1)
            {
                MsgFrmShowAndCloseByThread(EnumObj.ImageName.Warning, Translate.GetText(660, "没有可保存的数据。"), 1900);
            }
            else DataToExcel(dataGridView1);
        }
        #region excel 保存数据

        /// <summary>
        /// Writes every column header and cell of the grid as text into a single-sheet .xls file
        /// chosen by the user. After the dialog, the work runs on a new thread that shows a loading
        /// popup, builds the workbook, writes it, and then shows a success popup. A cancelled
        /// dialog returns before any thread starts.
        /// </summary>
        public void DataToExcel(DataGridView mDataView)
        {
            var sdf = new SaveFileDialog
            {
                Title = Translate.GetText(37, "保存EXECL文件"),
                Filter = string.Format("{0}(*.xls) |*.xls", Translate.GetText(38, "EXECL文件")),
                FilterIndex = 1
            };
            var result = sdf.ShowDialog();
            if (result != DialogResult.OK) return;
            string FileName = sdf.FileName;
            // File.OpenWrite does not truncate, so an older, longer file must be removed first or
            // its tail bytes would remain after the new workbook.
            if (File.Exists(FileName)) File.Delete(FileName);
            // The sheet is named after the file name without folder and ".xls", for example
            // "C:\data\pack1.xls" gives "pack1"; characters a sheet name may not hold, such as
            // "[", become spaces, and it is cut to 31 characters.
            string sheetName = WorkbookUtil.CreateSafeSheetName(Path.GetFileNameWithoutExtension(FileName));
            var td = new Thread(_ =>
            {
                var loading = Translate.GetText(592, "正在执行中，请稍候...");
                MsgFrmShow(EnumObj.ImageName.Loading, loading);
                Thread.Sleep(500);
                // HSSFWorkbook produces the binary .xls format, which matches the dialog filter.
                IWorkbook workbook = new HSSFWorkbook();
                // cellStyle1 is the bold, left-aligned style used only for the header row.
                ICellStyle cellStyle1 = workbook.CreateCellStyle();
                cellStyle1.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Left;
                cellStyle1.VerticalAlignment = VerticalAlignment.Center;
                IFont ifont = workbook.CreateFont();
                ifont.Boldweight = 700;
                cellStyle1.SetFont(ifont);
                ISheet sheet = workbook.CreateSheet(sheetName);
                // Sets an initial width for each column from its header. The header text is
                // counted as ASCII bytes, so every non-ASCII character counts as one byte, and
                // anything under 5 counts as 5. NPOI widths are in 1/256 of a character. For
                // example, "Current" has 7 bytes, and with an English UI (ratio 1.5) it gets
                // 290*7*1.5 = 3045.
                for (int i = 0; i < mDataView.ColumnCount; i++)
                {
                    var headerRatio = Translate.ToolLanguageName.Contains("中文") ? 2f : 1.5f;
                    int headerLength = Encoding.ASCII.GetBytes(mDataView.Columns[i].HeaderText ?? "").Length;
                    headerLength = headerLength > 5 ? headerLength : 5;
                    sheet.SetColumnWidth(i, (int)(290 * headerLength * headerRatio));
                }

                var tableRow = sheet.CreateRow(0);
                for (int i = 0; i < mDataView.ColumnCount; i++)
                {
                    var headerCell = tableRow.CreateCell(i);
                    headerCell.SetCellValue(mDataView.Columns[i].HeaderText ?? "");
                    headerCell.CellStyle = cellStyle1;
                }
                // Freezes the first row, so headers stay visible while scrolling through the data.
                sheet.CreateFreezePane(0, 1, 0, 1);
                // One shared style for all data cells. Creating a style per cell would add a style
                // record to the workbook for every cell.
                var cs = workbook.CreateCellStyle();
                cs.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Left;
                cs.VerticalAlignment = VerticalAlignment.Center;
                cs.FillBackgroundColor = HSSFColor.Red.Index;

                for (int i = 0; i < mDataView.RowCount; i++)
                {
                    // Each data row goes right below the last one. After the header row,
                    // LastRowNum is 0, so grid row 0 becomes sheet row 1.
                    int intRow = sheet.LastRowNum;
                    var dataRow = sheet.CreateRow(intRow + 1);
                    for (int j = 0; j < mDataView.Columns.Count; j++)
                    {
                        var cell = dataRow.CreateCell(j);
                        cell.CellStyle = cs;
                        cell.SetCellType(CellType.String);

                        // A null cell value is written as an empty string. Every value is stored
                        // as text, including numbers.
                        string str_value = mDataView.Rows[i].Cells[j].Value?.ToString() ?? "";
                        // Columns 7–9 are the alarm, protection and fault text in the layout that
                        // DataGridViewAddRow fills. With a Chinese UI they get a 2.5 ratio for
                        // their wider characters.
                        var ratio = (Translate.ToolLanguageName.Contains("中文") && j > 6 && j < 10 ? 2.5f : 1f);
                        int length = Encoding.ASCII.GetBytes(str_value).Length;
                        length = length > 5 ? length : 5;
                        // Column 0 gets 10 extra units for the time text. For example, a
                        // 19-character time gives (19+10)*290 = 8410.
                        if (j == 0) length += 10;
                        var width = (int)(290 * length * ratio);
                        var tmpWidth = sheet.GetColumnWidth(j);
                        // Widths only grow, so each column ends up as wide as its widest value or
                        // its header, whichever is larger. A value of "12.345" (6 bytes, ratio 1)
                        // asks for 1740, which changes nothing once the header has set 3045.
                        if (width > tmpWidth)
                        {
                            sheet.SetColumnWidth(j, width);
                        }
                        cell.SetCellValue(str_value);
                    }
                }
                // Writes the finished workbook in one pass. The loading popup is replaced by the
                // success message, which is then closed after a delay of 300.
                var fileStream = File.OpenWrite(FileName);
                workbook.Write(fileStream);
                fileStream.Close();
                fileStream.Dispose();
                MsgFrmShow(EnumObj.ImageName.OK, Translate.GetText(39.1, "保存EXCEL成功"));
                MsgFrmClose(300);
            });
            td.Start();

        }
        /// <summary>
        /// Same export as DataToExcel, for a ListViewNf. Headers come from column Text, and cells
        /// from each item's SubItems in column order. Each item needs at least as many subitems as
        /// there are columns, or the indexer throws.
        /// </summary>
        public void ExportToExcel(ListViewNf mDataView)
        {
            var sdf = new SaveFileDialog
            {
                Title = Translate.GetText(37, "保存EXECL文件"),
                Filter = string.Format("{0}(*.xls) |*.xls", Translate.GetText(38, "EXECL文件")),
                FilterIndex = 1
            };
            var result = sdf.ShowDialog();
            if (result != DialogResult.OK) return;
            string FileName = sdf.FileName;
            if (File.Exists(FileName)) File.Delete(FileName);
            // The sheet name is the text after the last backslash with ".xls" removed, then made a
            // valid sheet name.
            string sheetName = WorkbookUtil.CreateSafeSheetName(FileName.Substring(FileName.LastIndexOf("\\") + 1).Replace(".xls", ""));
            var td = new Thread(_ =>
            {
                var loading = Translate.GetText(592, "正在执行中，请稍候...");
                MsgFrmShow(EnumObj.ImageName.Loading, loading);
                Thread.Sleep(500);
                IWorkbook workbook = new HSSFWorkbook();
                ICellStyle cellStyle1 = workbook.CreateCellStyle();
                cellStyle1.VerticalAlignment = VerticalAlignment.Center;
                cellStyle1.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Left;

                IFont ifont = workbook.CreateFont();
                ifont.Boldweight = 700;
                cellStyle1.SetFont(ifont);
                ISheet sheet = workbook.CreateSheet(sheetName);
                for (int i = 0; i < mDataView.Columns.Count; i++)
                {
                    // Here the Chinese header ratio is 2.1, not the 2.0 used in DataToExcel;
                    // otherwise the width rule is the same.
                    var headerRatio = Translate.ToolLanguageName.Contains("中文") ? 2.1f : 1.5f;
                    int headerLength = Encoding.ASCII.GetBytes(mDataView.Columns[i].Text ?? "").Length;
                    headerLength = headerLength > 5 ? headerLength : 5;
                    sheet.SetColumnWidth(i, (int)(290 * headerLength * headerRatio));
                }
                var tableRow = sheet.CreateRow(0);
                for (int i = 0; i < mDataView.Columns.Count; i++)
                {
                    var headerCell = tableRow.CreateCell(i);
                    headerCell.SetCellValue(mDataView.Columns[i].Text ?? "");
                    headerCell.CellStyle = cellStyle1;
                }
                sheet.CreateFreezePane(0, 1, 0, 1);
                ICellStyle cs = workbook.CreateCellStyle();
                cs.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Left;
                cs.VerticalAlignment = VerticalAlignment.Center;
                cs.FillBackgroundColor = HSSFColor.Red.Index;

                for (int i = 0; i < mDataView.Items.Count; i++)
                {
                    int intRow = sheet.LastRowNum;
                    var dataRow = sheet.CreateRow(intRow + 1);
                    for (int j = 0; j < mDataView.Columns.Count; j++)
                    {
                        var cell = dataRow.CreateCell(j);
                        cell.CellStyle = cs;
                        cell.SetCellType(CellType.String);


                        string str_value = mDataView.Items[i].SubItems[j].Text ?? "";
                        var ratio = (Translate.ToolLanguageName.Contains("中文") && j > 6 && j < 10 ? 2.5f : 1f);
                        int length = Encoding.ASCII.GetBytes(str_value).Length;
                        length = length > 5 ? length : 5;
                        if (j == 0) length += 10;
                        var width = (int)(290 * length * ratio);
                        var tmpWidth = sheet.GetColumnWidth(j);
                        if (width > tmpWidth)
                        {
                            sheet.SetColumnWidth(j, width);
                        }
                        cell.SetCellValue(str_value);
                    }


                }
                var fileStream = File.OpenWrite(FileName);
                workbook.Write(fileStream);
                fileStream.Close();
                fileStream.Dispose();
                MsgFrmShow(EnumObj.ImageName.OK, Translate.GetText(39.1, "保存EXCEL成功"));
                MsgFrmClose(300);
            });
            td.Start();

        }
        #endregion
        /// <summary>
        /// Pairs each parameter text box with its caption label, in the on-screen order, not in
        /// numeric order: 32–37 come before 26–29, for example. The 44 base pairs are always
        /// returned. Three more (44–46) are added when tableLayoutPanel24 is visible, and six more
        /// (47–52) when tableLayoutPanel26 is visible too, for at most 53. Control.Visible is false
        /// while a parent is hidden, so the result depends on what is shown at the time of the
        /// call.
        /// </summary>
        private List<ParamsControlGroup> ParamsControlGroup_Init()
        {
            var list = new List<ParamsControlGroup>();
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_1, Param_Label = label93 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_2, Param_Label = label94 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_3, Param_Label = label95 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_4, Param_Label = label187 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_5, Param_Label = label189 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_6, Param_Label = label190 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_7, Param_Label = label191 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_8, Param_Label = label188 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_9, Param_Label = label193 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_10, Param_Label = label194 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_11, Param_Label = label195 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_12, Param_Label = label192 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_13, Param_Label = label197 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_14, Param_Label = label198 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_15, Param_Label = label199 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_16, Param_Label = label196 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_17, Param_Label = label109 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_18, Param_Label = label110 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_19, Param_Label = label111 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_20, Param_Label = label105 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_21, Param_Label = label106 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_22, Param_Label = label107 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_23, Param_Label = label104 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_24, Param_Label = label96 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_25, Param_Label = label97 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_32, Param_Label = label108 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_33, Param_Label = label112 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_34, Param_Label = label113 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_35, Param_Label = label114 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_36, Param_Label = label115 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_37, Param_Label = label116 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_26, Param_Label = label99 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_27, Param_Label = label98 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_28, Param_Label = label101 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_29, Param_Label = label100 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_38, Param_Label = label120 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_39, Param_Label = label121 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_40, Param_Label = label122 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_41, Param_Label = label117 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_42, Param_Label = label118 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_43, Param_Label = label119 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_30, Param_Label = label103 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_31, Param_Label = label102 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_53, Param_Label = label214 });
            // tableLayoutPanel26 is checked only when tableLayoutPanel24 is visible, so the 47–52
            // group never appears without 44–46.
            if (!tableLayoutPanel24.Visible) return list;
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_44, Param_Label = label206 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_45, Param_Label = label207 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_46, Param_Label = label208 });
            if (!tableLayoutPanel26.Visible) return list;
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_47, Param_Label = label137 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_48, Param_Label = label138 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_49, Param_Label = label139 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_50, Param_Label = label135 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_51, Param_Label = label136 });
            list.Add(new ParamsControlGroup { Param_TextBoxX = parameterText_52, Param_Label = label141 });
            return list;
        }
        //导出参数设置
        private void ExportParams(object sender, EventArgs e)
        {
            // Saves the SysParams text boxes as XML: a DocumentElement root with one Param element
            // per box. Each element holds the box text, an Index attribute and a Name attribute
            // with the label caption.
            var sfd = new SaveFileDialog
            {
                Title = Translate.GetText(137, "保存xml文件"),
                Filter = string.Format("{0}(*.xml) |*.xml ", Translate.GetText(138, "xml文件")),
                FilterIndex = 1
            };
            var result = sfd.ShowDialog(this);
            if (result != DialogResult.OK) return;
            // The chosen path is read inside the pool item. Any exception while building or saving
            // shows the failure popup, and the popup is always closed after a delay of 1000.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    MsgFrmShow(EnumObj.ImageName.Loading, Translate.GetText(592, "正在执行中，请..."));
                    Thread.Sleep(500);
                    var path = sfd.FileName;

                    var xmldoc = new XmlDocument();
                    var xmldecl = xmldoc.CreateXmlDeclaration("1.0", null, null);

                    xmldoc.AppendChild(xmldecl);

                    // The root is named DocumentElement, and ImportParams finds the Param elements
                    // below it by name.
                    var xmlelem = xmldoc.CreateElement("", "DocumentElement", "");
                    xmldoc.AppendChild(xmlelem);
                    foreach (var paramsCtrls in SysParams)
                    {
                        var xmlnode = xmldoc.CreateNode(XmlNodeType.Element, "Param", "");
                        // A null Text is written as an empty element.
                        xmlnode.InnerText = paramsCtrls.Param_TextBoxX.Text ?? "";
                        xmlelem.AppendChild(xmlnode);
                        var xmlAttr = xmldoc.CreateAttribute("Index");
                        // Index is the control name with the "parameterText_" prefix removed, so
                        // parameterText_12 is stored as "12". ImportParams rebuilds the control
                        // name from this number.
                        xmlAttr.Value = paramsCtrls.Param_TextBoxX.Name.Replace("parameterText_", "");
                        // For an element node Attributes is not null, so both attributes are
                        // appended. The Param element is already in the tree at this point either
                        // way.
                        if (xmlnode.Attributes == null) continue;
                        xmlnode.Attributes.Append(xmlAttr);
                        var xmlAttr2 = xmldoc.CreateAttribute("Name");
                        // Name is the label caption as currently shown, so its language follows
                        // the active UI language. Import does not read it.
                        xmlAttr2.Value = paramsCtrls.Param_Label.Text;
                        xmlnode.Attributes.Append(xmlAttr2);
                        
                    }
                    // XmlDocument.Save overwrites an existing file at the path.
                    xmldoc.Save(path);
                    MsgFrmShow(EnumObj.ImageName.OK, Translate.GetText(593, "全部完成"));
                }
                catch
                {
                    MsgFrmShow(EnumObj.ImageName.Warning, Translate.GetText(65, "失败"));
                }
                finally
                {
                    MsgFrmClose(1000);
                }
            });
            Thread.Sleep(1);
        }
        //导入参数设置
        private void ImportParams(object sender, EventArgs e)
        {
            // Loads a parameter XML file and puts each Param text into the text box whose name
            // ends in its Index. The values are only written into the controls; nothing is sent to
            // the device here.
            var filer = new OpenFileDialog
            {
                InitialDirectory = Environment.CurrentDirectory,
                Filter = string.Format("{0}(*.xml)|*.xml", Translate.GetText(138, "xml文件")),
                RestoreDirectory = true,
                FilterIndex = 1
            };
            var result = filer.ShowDialog(this);
            if (result != DialogResult.OK) return;
            var importThread = new Thread(_ =>
            {
                try
                {
                    MsgFrmShow(EnumObj.ImageName.Loading, Translate.GetText(592, "正在执行中，请..."));
                    var xmldoc = new XmlDocument();
                    // With no resolver, Load does not fetch external DTDs or entities that the
                    // file refers to.
                    xmldoc.XmlResolver = null;
                    xmldoc.Load(filer.FileName);
                    var rootNode = xmldoc.DocumentElement;
                    if (rootNode != null)
                    {
                        // "//Param" matches Param elements at any depth, so files with other
                        // nesting still load, in document order. When two Params share an Index,
                        // the later one wins.
                        var paramNodes = rootNode.SelectNodes("//Param");
                        if (paramNodes != null)
                            foreach (XmlNode node in paramNodes)
                            {
                                // A Param without an Index attribute makes the indexer return null
                                // and throws here; the catch below shows the failure.
                                if (node.Attributes == null) continue;
                                // For example, Index "12" maps to the control named
                                // parameterText_12.
                                var parameterTextName = $"parameterText_{node.Attributes["Index"].Value}";
                                var parameterTextVal = node.InnerText;
                                // Searches all nested controls of tableLayoutPanelParamsAll. An
                                // Index with no matching control, such as one from a hidden group
                                // that was never created, is skipped.
                                var parameterControls = tableLayoutPanelParamsAll.Controls.Find(parameterTextName, true);
                                if (parameterControls.Length == 0) continue;
                                // The text is set through MyInvokeSet, because this loop runs on
                                // the import thread, not the UI thread.
                                MyInvokeSet.SetComboBoxTxt(parameterControls[0] as TextBoxX, parameterTextVal);
                            }
                    }

                    // The success popup is shown after a pause of 800, then closed after 300 in
                    // finally. Failures close after 300 too.
                    Thread.Sleep(800);
                    MsgFrmShow(EnumObj.ImageName.OK, Translate.GetText(593, "全部完成"));
                }
                catch
                {
                    MsgFrmShow(EnumObj.ImageName.Warning, Translate.GetText(65, "失败"));
                }
                finally
                {
                    MsgFrmClose(300);
                }
            });
            importThread.Start();
        }
        //手动开、关按钮
        private void OpenOrClosePort_ByBtn(object sender, EventArgs e)
        {
            PortSet();
        }

        //关闭、打开COM
        private void PortSet()
        {
            // PortSet can be called from any thread. Off the UI thread it calls itself again
            // through Invoke and waits for that call to finish.
            if (btnOpenOrClose.InvokeRequired)
            {
                var btnDel = new PortSet_CallBack(PortSet);
                btnOpenOrClose.Invoke(btnDel);
            }
            else
            {
                // Every open or close resets the communication status of the 16 monitor entries,
                // keys 0 through 15. UiMonitorDic must hold all of them.
                byte controllerIndex;
                for (controllerIndex = 0; controllerIndex < 16; controllerIndex++)
                {
                    UiMonitorDic[controllerIndex].CommStatus = EnumObj.Communication.None;
                }
                var errorInfo = "";
                // The close path is taken when the port reports open or when the button caption
                // still reads "close port". This way the button and the combo boxes are reset even
                // if the port has already closed.
                if (MySerialPort.IsOpen || btnOpenOrClose.Text == Translate.GetText(2, "关闭串口"))
                {
                    // Monitoring is stopped before COM_Close, so no polling continues once the
                    // port is closed.
                    if (IsMonitoringOn)
                    {
                        MonitoringOff();
                    }
                    COM_Close();
                    Translate.GetText(1, "打开串口", btnOpenOrClose);

                    MyInvokeSet.SetColor(btnOpenOrClose, Color.White, false);
                    // Port and baud rate can be changed only while the port is closed; the open
                    // path disables both.
                    cmbPort.Enabled = true;
                    cmbBaudRate.Enabled = true;
                }
                else
                {
                    // When opening fails, COM_Open fills errorInfo, and this text is shown
                    // after the general failure message.
                    if (COM_Open(ref errorInfo))
                    {
                        Translate.GetText(2, "关闭串口", btnOpenOrClose);

                        MyInvokeSet.SetColor(btnOpenOrClose, Color.Black, false);
                        cmbPort.Enabled = false;
                        cmbBaudRate.Enabled = false;
                    }
                    else
                    {
                        var failed = Translate.GetText(65, "操作失败");
                        MsgFrmShowAndCloseByThread(EnumObj.ImageName.Warning, $"{failed}\r\n{errorInfo}", 1900);
                    }
                }
            }
        }

        //进入测试模式 
        private void IntoTest(object sender, EventArgs e)
        {
            // Sends a Set frame with CID2 238 and the single byte 0x01 to Display_addr. Like the
            // other button frames, it is skipped while a button request is pending.
            if (IsBtnRequesting) return;
            var data = new byte[1];
            data[0] = 0x01;
            var fmInfo = new FrameInfo
            {
                Reading_Type = EnumObj.ReadingType.ByBtn,
                GetOrSet = EnumObj.Get_or_Set.Set,
                Info_Send = data,
                Adr = Display_addr,
                CID2 = 238
            };
            ThreadPool.QueueUserWorkItem(_ => SendCmd_ByBtn(((Button)sender), fmInfo, true));
            Thread.Sleep(1);
        }

        //DI1控制
        private void button2_Click(object sender, EventArgs e)
        {
            // The button's Tag holds its current state, and a null Tag counts as "". An exact
            // "OFF" sends command 0x89 with 0x00, the zero of a new byte[1]; anything else sends
            // 0x01.
            if ((button2.Tag?.ToString() ?? "") == "OFF")
            {
                var data = new byte[1];
                ThreadPool.QueueUserWorkItem(_ => ControllerSendCmd(0x89, Display_addr, data));
                Thread.Sleep(1);
            }
            else
            {
                var data = new byte[1];
                data[0] = 0x01;

                ThreadPool.QueueUserWorkItem(_ => ControllerSendCmd(0x89, Display_addr, data));
                Thread.Sleep(1);
            }

        }
        //DI2控制
        private void button3_Click(object sender, EventArgs e)
        {
            // Same pattern with command 0x8A, but any Tag that begins with "OFF" counts as off.
            if ((button3.Tag?.ToString() ?? "").StartsWith("OFF"))
            {
                var data = new byte[1];
                ThreadPool.QueueUserWorkItem(_ => ControllerSendCmd(0x8A, Display_addr, data));
                Thread.Sleep(1);
            }
            else
            {
                var data = new byte[1];
                data[0] = 0x01;

                ThreadPool.QueueUserWorkItem(_ => ControllerSendCmd(0x8A, Display_addr, data));
            }
        }
        //主光伏控制
        private void button5_Click(object sender, EventArgs e)
        {
            // Uses command 0x88 like button6 and button11, each with its own pair of data bytes.
            // Here a Tag that begins with "OFF" sends 0x0D, and anything else sends 0x0C.
            if ((button5.Tag?.ToString() ?? "").StartsWith("OFF"))
            {
                var data = new byte[1];
                data[0] = 0x0D;
                ThreadPool.QueueUserWorkItem(_ => ControllerSendCmd(0x88, Display_addr, data));
                Thread.Sleep(1);
            }
            else
            {
                var data = new byte[1];
                data[0] = 0x0C;
                ThreadPool.QueueUserWorkItem(_ => ControllerSendCmd(0x88, Display_addr, data));
                Thread.Sleep(1);
            }
        }
        //备用1控制
        private void button6_Click(object sender, EventArgs e)
        {
            // Only an exact "OFF" Tag sends 0x0A. Any other Tag, including null, sends 0x0B.
            if ((button6.Tag?.ToString() ?? "") == "OFF")
            {
                var data = new byte[1];
                data[0] = 0x0A;
                ThreadPool.QueueUserWorkItem(_ => ControllerSendCmd(0x88, Display_addr, data));
                Thread.Sleep(1);
            }
            else
            {
                var data = new byte[1];
                data[0] = 0x0B;
                ThreadPool.QueueUserWorkItem(_ => ControllerSendCmd(0x88, Display_addr, data));
                Thread.Sleep(1);
            }
        }

        //耗电控制
        private void button11_Click(object sender, EventArgs e)
        {
            // A Tag that begins with "OFF" sends 0x06; otherwise 0x07 is sent.
            if ((button11.Tag?.ToString() ?? "").StartsWith("OFF"))
            {
                var data = new byte[1];
                data[0] = 0x06;
                ThreadPool.QueueUserWorkItem(_ => ControllerSendCmd(0x88, Display_addr, data));
                Thread.Sleep(1);
            }
            else
            {
                var data = new byte[1];
                data[0] = 0x07;
                ThreadPool.QueueUserWorkItem(_ => ControllerSendCmd(0x88, Display_addr, data));
                Thread.Sleep(1);
            }
        }

        //市电控制
        private void button7_Click(object sender, EventArgs e)
        {
            // Always sends command 0x8B with 0x01, whatever the button's state.
            var data = new byte[1];
            data[0] = 0x01;
            ThreadPool.QueueUserWorkItem(_ => ControllerSendCmd(0x8B, Display_addr, data));
            Thread.Sleep(1);
        }
        /// <summary>
        /// History_PauseOrContinue switches history reading between running and paused. Running pauses
        /// monitoring and sets History_PauseEvent so the reader continues. Pausing resets the event
        /// and lets monitoring continue.
        /// </summary>
        private void History_PauseOrContinue()
        {
            // _isHistoryPaused true means the next click resumes reading. Monitoring is paused and
            // IsHistoryGetting set before the event is signalled, so the waiting reader resumes
            // only when monitoring is already paused. While reading runs, groupBox15 is disabled
            // and button13 shows "pause".
            if (_isHistoryPaused)
            {
                IsHistoryGetting = true;
                MonitoringPause();
                SetGroupBox15Enabled(false);
                _isHistoryPaused = false;
                History_PauseEvent.Set();
                Translate.GetText(596, "暂停", button13);
            }
            else
            {
                // In the pause branch, IsHistoryGetting is cleared first, then after a wait of 400
                // the caption changes, the event is reset so the reader blocks at its next wait,
                // button13 is enabled again, and monitoring continues.
                IsHistoryGetting = false;
                SetGroupBox15Enabled(true);
                Thread.Sleep(400);
                Translate.GetText(597, "继续", button13);
                _isHistoryPaused = true;
                History_PauseEvent.Reset();
                MyInvokeSet.SetEnabled(button13, true);
                MonitoringContinue();
            }

        }
        //查询历史数据  暂停/继续  的代码
        //暂停  继续
        private void button13_Click(object sender, EventArgs e)
        {
            History_PauseOrContinue();
        }

        //写入时间
        private void WriteTime_Click(object sender, EventArgs e)
        {
            try
            {
                if (IsBtnRequesting) return;
                // The text is parsed with the current culture. An unparsable value throws here,
                // and the catch shows "time format incorrect" without sending anything. Exceptions
                // raised later, inside the queued send, are not caught by this try.
                var date = Convert.ToDateTime(textBox11.Text);
                byte[] data = new byte[6];
                // Six bytes: year minus 2000, month, day, hour, minute, second. For example,
                // 13:05:09 gives hour 13, minute 5, second 9. The byte cast wraps years before
                // 2000 or after 2255.
                data[0] = (byte)(date.Year - 2000);
                data[1] = (byte)date.Month;
                data[2] = (byte)date.Day;
                data[3] = (byte)date.Hour;
                data[4] = (byte)date.Minute;
                data[5] = (byte)date.Second;
                // The time is written to Display_addr as a Set frame with CID2 0xA8.
                var fmInfo = new FrameInfo
                {
                    Reading_Type = EnumObj.ReadingType.ByBtn,
                    GetOrSet = EnumObj.Get_or_Set.Set,
                    Info_Send = data,
                    Adr = Display_addr,
                    CID2 = 0xA8
                };
                ThreadPool.QueueUserWorkItem(_ => SendCmd_ByBtn(((Button)sender), fmInfo, true));
                Thread.Sleep(1);
            }
            catch
            {
                MyInvokeSet.MessageBox(this, Translate.GetText(139, "时间格式不正确"));
                MyInvokeSet.FormActivate(this);
            }
        }



    }
}
#endregion
