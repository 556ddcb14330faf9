using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using SHDaL;
using static SH_Entities.EnumObj;

namespace DorlaLio
{
    /// <summary>
    /// 把数据库中的一张记录表导出为 .xls
    /// </summary>
    public class FrmDataExport : Form
    {
        private readonly string _tableName;
        private readonly FrmMain _owner;
        public Button btnOK;

        public FrmDataExport(string tableName, FrmMain owner)
        {
            _tableName = tableName;
            _owner = owner;
            Name = "FrmDataExport";
            Text = Translate.GetText(690, "导出数据", null);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(360, 110);
            btnOK = new Button { Name = "btnOK", Text = Translate.GetText(691, "确定", null), AutoSize = true };
            btnOK.Click += BtnOK_Click;
            var btnCancel = new Button { Name = "btnCancel", Text = Translate.GetText(692, "取消", null), DialogResult = DialogResult.Cancel, AutoSize = true };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(6) };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnOK);
            Controls.Add(new Label
            {
                Name = "lblTableName",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = string.Format(Translate.GetText(693, "表名：{0}", null), tableName)
            });
            Controls.Add(buttons);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// 选择 .xls 文件，分页读出整张表写入（每个工作表 Sheet_MaxRowCount - 1 行数据），提示后关闭
        /// </summary>
        public void BtnOK_Click(object sender, EventArgs e)
        {
            var sfd = new SaveFileDialog
            {
                Title = Translate.GetText(37, "保存EXECL文件", null),
                Filter = string.Format("{0}(*.xls)|*.xls", Translate.GetText(38, "EXECL文件", null)),
                FileName = _tableName.Replace(':', '-') + ".xls"
            };
            if (sfd.ShowDialog() != DialogResult.OK) return;
            try
            {
                IWorkbook workbook = new HSSFWorkbook();
                ISheet sheet = null;
                int maxDataRows = _owner.MyInvokeSet.Sheet_MaxRowCount - 1;
                int rowIndex = 0;
                bool isTheEnd = false;
                for (int page = 0; !isTheEnd; page++)
                {
                    // One helper per page: each closes its connection after one call.
                    DataTable dt = new SH_DbHelper(_tableName).GetDatas(page, ref isTheEnd);
                    if (dt == null) break;
                    foreach (DataRow dr in dt.Rows)
                    {
                        if (sheet == null || rowIndex > maxDataRows)
                        {
                            sheet = CreateSheet(workbook, dt.Columns);
                            rowIndex = 1;
                        }
                        IRow row = sheet.CreateRow(rowIndex++);
                        for (int j = 0; j < dt.Columns.Count; j++)
                        {
                            // GetDatas appends a space to every value.
                            row.CreateCell(j).SetCellValue((dr[j] + "").TrimEnd());
                        }
                    }
                    dt.Dispose();
                }
                if (sheet == null) workbook.CreateSheet(SheetName(workbook));
                using (var fs = File.Create(sfd.FileName))
                {
                    workbook.Write(fs);
                }
                _owner.MsgFrmShowAndClose(ImageName.OK, Translate.GetText(39.1, "保存EXCEL成功", null));
            }
            catch (Exception)
            {
                _owner.MsgFrmShowAndClose(ImageName.Warning, Translate.GetText(65, "操作失败", null));
            }
            Close();
        }

        private string SheetName(IWorkbook workbook)
        {
            var n = workbook.NumberOfSheets;
            return WorkbookUtil.CreateSafeSheetName(n == 0 ? _tableName : _tableName + "_" + (n + 1));
        }

        /// <summary>
        /// 新工作表，第一行为表头：Column601 → Translate.GetText(601)，Column612_3 → 612.3
        /// </summary>
        private ISheet CreateSheet(IWorkbook workbook, DataColumnCollection columns)
        {
            ISheet sheet = workbook.CreateSheet(SheetName(workbook));
            IRow header = sheet.CreateRow(0);
            for (int j = 0; j < columns.Count; j++)
            {
                string name = columns[j].ColumnName;
                string text = name;
                if (name.StartsWith("Column") &&
                    double.TryParse(name.Substring(6).Replace('_', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double key))
                {
                    text = Translate.GetText(key, name, null);
                    if (string.IsNullOrEmpty(text)) text = name; // key missing from Translate.xls
                }
                header.CreateCell(j).SetCellValue(text);
                sheet.SetColumnWidth(j, 256 * Math.Max(12, text.Length * 2 + 2));
            }
            sheet.CreateFreezePane(0, 1, 0, 1);
            return sheet;
        }
    }
}
