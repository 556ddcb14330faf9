using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DevComponents.DotNetBar.Controls;
using SH_Entities;
using static SH_Entities.EnumObj;

namespace DorlaLio
{
    public partial class FrmMain
    {
        #region 字段
        /// <summary>
        /// 当前请求的帧信息
        /// </summary>
        private FrameInfo SerialPort_Info = new FrameInfo();

        /// <summary>
        /// 各地址的监控信息，界面显示用
        /// </summary>
        private Dictionary<int, MonitorInfo> UiMonitorDic;

        private bool IsMonitoringPaused, IsBtnRequesting, IsHistoryGetting, IsDeFrame, IsToBase, IsDisplay_ManualChanging;
        private bool _isMsgShowing, _isChangeCommitted, _isHistoryPaused, _isHistoryReRead;

        /// <summary>
        /// 当前显示的地址
        /// </summary>
        private byte Display_addr;

        private int Time_AutoWrite_times, OutTime, _totalRecordRowCount, _paramsFinishedCount, _paramsTotalCount;

        private System.Threading.Timer _progressTimer, PollingSendTimer, DeFrameTimer, DataToView_Timer, _realDataToDataBaseTimer, _uiShowTimer;

        private DialogResult MyDialog;

        /// <summary>
        /// 提示框
        /// </summary>
        private MsgFrmBase MsgForm;

        private const int WM_SYSCOMMAND = 0x0112;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, uint wParam, uint lParam);
        #endregion

        /// <summary>
        /// 导航按钮：显示对应页，并标记按下的按钮
        /// </summary>
        private void BtnDaohang_Click(object sender, EventArgs e)
        {
            foreach (KeyValuePair<int, Button> kv in PageIndex_Button)
            {
                if (kv.Value != sender) continue;
                tabControl1.SelectedTab = tabControl1.TabPages[kv.Key - 1];
                foreach (Button btn in PageIndex_Button.Values)
                {
                    btn.BackColor = btn == sender ? Color.DodgerBlue : SystemColors.Control;
                    btn.ForeColor = btn == sender ? Color.White : Color.Black;
                }
                return;
            }
        }

        /// <summary>
        /// 在首页显示指定地址的监控数据
        /// </summary>
        private void DisplayData_byAddr(byte addr)
        {
            MonitorInfo info;
            lock (UiMonitorDic)
            {
                if (!UiMonitorDic.TryGetValue(addr, out info)) return;
            }
            AnalogPack ap = info.AnalogPackNinfo;
            WarningPack wp = info.AlarmPackNinfo;
            bool ok = info.CommStatus == Communication.OK && ap != null && wp != null;
            if (!ok)
            {
                ap = new AnalogPack();
                wp = new WarningPack();
            }
            MyInvokeSet.SetText(lblVersion, ok ? info.Version : (info.CommStatus == Communication.TimeOut ? Translate.GetText(79, "通讯超时") : ""));
            MyInvokeSet.SetText(lblBmsSn, ok ? info.BmsSn : "");
            MyInvokeSet.SetText(lblPackSn, ok ? info.PackSn : "");
            for (int i = 1; i <= 16; i++)
            {
                Label lbl = (Label)PnlIndexAll.Controls.Find("lblVoltCell" + i, true)[0];
                bool has = ok && i <= ap.C_Count && ap.Volts_Dic.ContainsKey(i);
                lbl.Invoke(new Action(() =>
                {
                    lbl.Visible = !ok || i <= ap.C_Count;
                    lbl.Text = has ? (ap.Volts_Dic[i] / 1000.0).ToString("0.000") + "V" : "";
                    wp.VoltWarningStatus_Dic.TryGetValue(i, out CellsWaringStatus st);
                    lbl.ForeColor = st == CellsWaringStatus.Low ? Color.Blue : st == CellsWaringStatus.Hig ? Color.Red : st == CellsWaringStatus.OtherError ? Color.Orange : Color.Black;
                    wp.BalanceStatus_Dic.TryGetValue(i, out bool balance);
                    if (lbl.Font.Bold != balance) lbl.Font = new Font(lbl.Font, balance ? FontStyle.Bold : FontStyle.Regular);
                }));
            }
            for (int i = 1; i <= 4; i++)
            {
                Label lbl = (Label)PnlIndexAll.Controls.Find("lblTempCell" + i, true)[0];
                MyInvokeSet.SetText(lbl, ok && ap.Temperatures_Dic.ContainsKey(i) ? ap.Temperatures_Dic[i].ToString("0.0") + "℃" : "");
            }
            MyInvokeSet.SetText(lblMosTemp, !ok ? "" : ap.MosT.HasValue ? ap.MosT.Value.ToString("0.0") + "℃" : "--");
            MyInvokeSet.SetText(lblEnvTemp, !ok ? "" : ap.EnvT.HasValue ? ap.EnvT.Value.ToString("0.0") + "℃" : "--");
            MyInvokeSet.SetText(textBox14, ok ? ap.Curr.ToString("0.00") + "A" : "");
            MyInvokeSet.SetText(txtVolt, ok ? ap.TotalVolt.ToString("0.000") + "V" : "");
            MyInvokeSet.SetText(lblSoc, ok ? ap.SOC + "%" : "");
            MyInvokeSet.SetText(lblSoh, ok ? ap.SOH + "%" : "");
            MyInvokeSet.SetText(lblRemainCap, ok ? (ap.Rcc / 1000.0).ToString("0.00") + "Ah" : "");
            MyInvokeSet.SetText(lblFullCap, ok ? (ap.Fcc / 1000.0).ToString("0.00") + "Ah" : "");
            MyInvokeSet.SetText(lblDesignCap, ok ? (ap.Dcc / 1000.0).ToString("0.00") + "Ah" : "");
            MyInvokeSet.SetText(lblCycle, ok ? ap.CycleTimes.ToString() : "");
            MyInvokeSet.SetText(txtWarnig, wp.WarningStatus ?? "");
            MyInvokeSet.SetText(txtProtected, string.Join(Environment.NewLine, new[] { wp.ProtectStatus, wp.FailureStatus }).Trim());
        }

        /// <summary>
        /// 把完整的监控信息转成数据行，放入显示与入库队列
        /// </summary>
        private void DataRowSet(List<MonitorInfo> list)
        {
            foreach (MonitorInfo info in list)
            {
                AnalogPack ap = info.AnalogPackNinfo;
                WarningPack wp = info.AlarmPackNinfo;
                Dictionary<double, string> row = new Dictionary<double, string>
                {
                    { 601, info.CreateTime.ToString("yyyy-MM-dd HH:mm:ss") },
                    { 602, info.PackNo.ToString() },
                    { 603, info.BmsSn ?? "" },
                    { 604, info.Version ?? "" }
                };
                for (int i = 1; i <= 16; i++)
                {
                    row.Add((double)(612 + i / 100m), i <= ap.C_Count && ap.Volts_Dic.ContainsKey(i) ? ap.Volts_Dic[i].ToString() : "");
                }
                for (int i = 1; i <= 4; i++)
                {
                    row.Add((double)(613 + i / 10m), ap.Temperatures_Dic.ContainsKey(i) ? ap.Temperatures_Dic[i].ToString("0.0") : "");
                }
                row.Add(614, ap.MosT.HasValue ? ap.MosT.Value.ToString("0.0") : "");
                row.Add(615, ap.EnvT.HasValue ? ap.EnvT.Value.ToString("0.0") : "");
                row.Add(616, ap.Curr.ToString("0.00"));
                row.Add(617, ap.TotalVolt.ToString("0.000"));
                row.Add(618, ap.Rcc.ToString());
                row.Add(619, ap.Fcc.ToString());
                row.Add(620, ap.Dcc.ToString());
                row.Add(621, ap.CycleTimes.ToString());
                row.Add(622, ap.SOC.ToString());
                row.Add(623, ap.SOH.ToString());
                row.Add(624, wp.ProtectStatus ?? "");
                row.Add(625, wp.FailureStatus ?? "");
                row.Add(626, wp.WarningStatus ?? "");
                lock (RowsToView_Que) { RowsToView_Que.Enqueue(row); }
                if (IsToBase)
                {
                    lock (RowsToBase_Que) { RowsToBase_Que.Enqueue(row); }
                }
            }
        }

        /// <summary>
        /// 实时数据显示到列表
        /// </summary>
        private void MonitoringDataOnView(List<double> keys, List<ListViewItem> items)
        {
            if (Lw_data.InvokeRequired)
            {
                Lw_data.Invoke(new MonitoringDataOnView_CallBack(MonitoringDataOnView), keys, items);
                return;
            }
            if (Lw_data.Columns.Count < 1)
            {
                foreach (double key in keys)
                {
                    string text = Translate.GetText(key);
                    Lw_data.Columns.Add(new ColumnHeader { Text = text, Tag = key, Width = Math.Max(100, MyInvokeSet.GetWidthOfWord(text, Lw_data.Font)) });
                }
            }
            Lw_data.Items.AddRange(items.ToArray());
            if (Lw_data.Items.Count > 0) Lw_data.EnsureVisible(Lw_data.Items.Count - 1);
        }

        /// <summary>
        /// 检查输入是否在参数范围内
        /// </summary>
        private bool CheckInput(TextBoxX tb, bool isMark)
        {
            bool ok = decimal.TryParse(tb.Text, out decimal val);
            if (ok && ProtectParams_RangeDic.TryGetValue(tb.Name, out TelsaTec.Param range))
            {
                ok = (double)val >= range.min && (double)val <= range.max;
            }
            if (isMark)
            {
                tb.BackColor = ok ? SystemColors.Window : Color.MistyRose;
            }
            return ok;
        }

        private void SetProgressBarXColor(ProgressBarX barx, Color color)
        {
            if (barx.InvokeRequired)
            {
                barx.Invoke(new SetProgressBarXColorCb(SetProgressBarXColor), barx, color);
                return;
            }
            barx.ChunkColor = color;
        }
    }
}
