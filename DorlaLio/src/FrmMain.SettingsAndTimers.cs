/*
 * Handles the monitoring form's device-setting buttons, user-level gating, language switching,
 * combo-box prefix filtering and the background timers that move data between queues, the view and
 * the database. Most device buttons return at once while IsBtnRequesting is set; otherwise they
 * build a FrameInfo with a CID2 code, the display address and an optional payload, then hand it to
 * SendCmd_ByBtn on a thread-pool thread. Four one-shot System.Threading timers each re-arm
 * themselves in a finally block, so a callback never overlaps itself. Frames are drained from
 * ModelQue_Monitoring and ModelQue_ByBtn under locks. Parsed rows are drained from RowsToView_Que
 * and RowsToBase_Que the same way, and the database writer rolls over to a new timestamp-named
 * table after errors or when the row count nears the sheet limit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SqlHelperLB;
using SH_Entities;
using System.Drawing.Drawing2D;
using DevComponents.DotNetBar.Controls;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace DorlaLio
{
    public partial class FrmMain : Form
    {
        /// <summary>
        /// Read request with no payload; like the other FrameInfo handlers it is dropped while a
        /// button request is still in progress.
        /// </summary>
        private void ReadTime_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) return;
            #region 显示时间
            FrameInfo fmInfo= new FrameInfo();
            fmInfo.Reading_Type = EnumObj.ReadingType.ByBtn;
            fmInfo.GetOrSet = EnumObj.Get_or_Set.Get;
            fmInfo.Info_Send = null;
            fmInfo.CID2 = 0xa9;
            fmInfo.Adr = Display_addr;
            // The frame is sent on a pool thread so the UI thread does not wait on the serial
            // exchange; the 1 ms sleep only yields briefly after queuing.
            ThreadPool.QueueUserWorkItem(_ => this.SendCmd_ByBtn(sender as Button, fmInfo));
            Thread.Sleep(1);
            #endregion 显示时间
        }

        private void textBox11_DoubleClick(object sender, EventArgs e)
        {
            // Double-clicking fills the box with the current local time in the same format that
            // Convert.ToDateTime parses in the write handlers.
            textBox11.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        private void textBox12_DoubleClick(object sender, EventArgs e)
        {
            textBox12.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        private void WriteEndtime_Click(object sender, EventArgs e)
        {
            try
            {
                if (IsBtnRequesting) return;
                // Unparseable text throws here and lands in the catch below, which shows the
                // time-format message instead of sending anything.
                DateTime time = Convert.ToDateTime(textBox12.Text);

                #region 写结束时间

                byte[] info_send = new byte[6];
                // The six-byte payload is year minus 2000, then month, day, hour, minute and
                // second, one byte each; the year offset fits a byte only for years 2000 to 2255.
                info_send[0] = (byte)(time.Year - 2000);
                info_send[1] = (byte)time.Month;
                info_send[2] = (byte)time.Day;
                info_send[3] = (byte)time.Hour;
                info_send[4] = (byte)time.Minute;
                info_send[5] = (byte)time.Second;
                FrameInfo fmInfo = new FrameInfo();
                fmInfo.Reading_Type = EnumObj.ReadingType.ByBtn;
                fmInfo.GetOrSet = EnumObj.Get_or_Set.Set;
                fmInfo.Info_Send = info_send;
                fmInfo.Adr = Display_addr;
                fmInfo.CID2 = 0xaa;
                ThreadPool.QueueUserWorkItem(_ => this.SendCmd_ByBtn(sender as Button, fmInfo));
                Thread.Sleep(1);
                #endregion 写结束时间
            }
            catch
            {
                MyInvokeSet.MessageBox(this, Translate.GetText(139, "时间格式不正确"));
                MyInvokeSet.FormActivate(this);
            }
        }

        private void ReadEndtime_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) return;
            #region 读结束时间
            FrameInfo fmInfo = new FrameInfo();
            fmInfo.Reading_Type = EnumObj.ReadingType.ByBtn;
            fmInfo.GetOrSet = EnumObj.Get_or_Set.Get;
            fmInfo.Info_Send = null;
            fmInfo.Adr = Display_addr;
            fmInfo.CID2 = 0xab;
            ThreadPool.QueueUserWorkItem(_=>this.SendCmd_ByBtn(sender as Button, fmInfo));
            Thread.Sleep(1);
            #endregion 读结束时间
        }

        private void WriteInterval_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) return;
            #region 写采样间隔
            // The null-conditional covers both no selection and an item whose text is empty;
            // either case shows a warning and sends nothing.
            if (string.IsNullOrEmpty(comboBox1.SelectedItem?.ToString()))
            {
                this.MsgFrmShowAndCloseByThread(EnumObj.ImageName.Warning, Translate.GetText(598, "请选择一个值"));
                return;
            }
            byte[] info_send = new byte[1];
            // The selected value is sent as one raw byte, so it has to be a whole number from 0 to
            // 255.
            info_send[0] = Convert.ToByte(comboBox1.SelectedItem);
            FrameInfo fmInfo = new FrameInfo();
            fmInfo.Reading_Type = EnumObj.ReadingType.ByBtn;
            fmInfo.GetOrSet = EnumObj.Get_or_Set.Set;
            fmInfo.Info_Send = info_send;
            fmInfo.Adr = Display_addr;
            fmInfo.CID2 = 0xa6;
            ThreadPool.QueueUserWorkItem(_ => this.SendCmd_ByBtn(sender as Button, fmInfo));
            Thread.Sleep(1);
            #endregion 写采样间隔
        }

        private void ReadInterval_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) return;
            #region 读采样间隔
            FrameInfo fmInfo = new FrameInfo();
            fmInfo.Reading_Type = EnumObj.ReadingType.ByBtn;
            fmInfo.GetOrSet = EnumObj.Get_or_Set.Get;
            // This read carries a one-byte payload under CID2 0xee; button1_Click sends a
            // different payload byte under the same CID2 as a Set.
            fmInfo.Info_Send = new byte[] { 0xE5 };
            fmInfo.Adr = Display_addr;
            fmInfo.CID2 = 0xee;
            ThreadPool.QueueUserWorkItem(_ => this.SendCmd_ByBtn(sender as Button, fmInfo));
            Thread.Sleep(1);
            #endregion 读采样间隔
        }

        private void button4_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) return;
            #region 读表地址
            FrameInfo fmInfo = new FrameInfo();
            fmInfo.Reading_Type = EnumObj.ReadingType.ByBtn;
            fmInfo.GetOrSet = EnumObj.Get_or_Set.Get;
            fmInfo.Info_Send = null;
            fmInfo.Adr = Display_addr;
            fmInfo.CID2 = 0xa0;
            ThreadPool.QueueUserWorkItem(_ => this.SendCmd_ByBtn(sender as Button, fmInfo));
            Thread.Sleep(1);
            #endregion 读表地址
        }

        private void button12_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) return;
            #region 设置系统时间
            byte[] info_send = new byte[6];

            // The current time is captured once, so the six payload bytes and SendAtTime all come
            // from the same instant.
            DateTime time = DateTime.Now;

            info_send[0] = (byte)(time.Year - 2000);
            info_send[1] = (byte)time.Month;
            info_send[2] = (byte)time.Day;
            info_send[3] = (byte)time.Hour;
            info_send[4] = (byte)time.Minute;
            info_send[5] = (byte)time.Second;

            FrameInfo fmInfo = new FrameInfo();
            fmInfo.Reading_Type = EnumObj.ReadingType.ByBtn;
            fmInfo.GetOrSet = EnumObj.Get_or_Set.Set;
            fmInfo.Info_Send = info_send;
            fmInfo.Adr = Display_addr;
            fmInfo.CID2 = 0xa1;
            // SendAtTime keeps the exact DateTime that was encoded, alongside the byte payload.
            fmInfo.SendAtTime = time;
            ThreadPool.QueueUserWorkItem(_ => this.SendCmd_ByBtn(sender as Button, fmInfo));
            Thread.Sleep(1);
            #endregion 设置系统时间
        }

        private void button10_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) return;
            #region  功率开机设置
            if (comboBox4.SelectedItem == null)
            {
                this.MsgFrmShowAndCloseByThread(EnumObj.ImageName.Warning, Translate.GetText(598,"请选择一个值"));
                return;
            }

            byte[] info_send = new byte[1];

            // As with the interval write, the selection has to convert to a single byte.
            info_send[0] = Convert.ToByte(comboBox4.SelectedItem);
            FrameInfo fmInfo = new FrameInfo();
            fmInfo.Reading_Type = EnumObj.ReadingType.ByBtn;
            fmInfo.GetOrSet = EnumObj.Get_or_Set.Set;
            fmInfo.Info_Send = info_send;
            fmInfo.Adr = Display_addr;
            fmInfo.CID2 = 0xa3;
            ThreadPool.QueueUserWorkItem(_ => this.SendCmd_ByBtn(sender as Button, fmInfo));
            Thread.Sleep(1);
            #endregion  功率开机设置
        }

        private void btn_ReadBatteryCapacity_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) return;
            #region 读取电池电量
            FrameInfo fmInfo = new FrameInfo();
            fmInfo.Reading_Type = EnumObj.ReadingType.ByBtn;
            fmInfo.GetOrSet = EnumObj.Get_or_Set.Get;
            fmInfo.Info_Send = null;
            fmInfo.Adr = Display_addr;
            fmInfo.CID2 = 0x95;
            ThreadPool.QueueUserWorkItem(_ => this.SendCmd_ByBtn(sender as Button, fmInfo));
            Thread.Sleep(1);
            #endregion 读取电池电量
        }

        private void Pwd_Changed(object sender, EventArgs e)
        {
            // Lower-casing makes the comparison below case-insensitive; every time the text
            // changes the user level is worked out again from scratch.
            string pwd = TxtShPwd.Text.ToLower();
            switch (pwd)
            {
                case "super_admin_password":
                    this.UserType = EnumObj.LoginType.SuperAdmin;
                    break;
                case "admin_password":
                    this.UserType = EnumObj.LoginType.Admin;
                    break;
                case "user_password":
                    this.UserType = EnumObj.LoginType.User;
                    break;
                // Any text that matches none of the three strings, including a partly typed one,
                // drops the level back to None.
                default:
                    this.UserType = EnumObj.LoginType.None;
                    break;
            }
            // The level has to be set before PermissionSet runs, because that method reads
            // UserType to show, hide, enable or disable controls.
            PermissionSet();

            #region 用户升级窗体相关属性设置
            // If the upgrade form is open, it takes the password from this form and hides its own
            // password entry.
            if (this.UpFrm != null)
            {
                this.UpFrm.IsPwdFromParentForm = true;
                this.UpFrm.LblUpdatePwd.Visible = false;
                this.UpFrm.TxtPwd.Visible = false;
                this.UpFrm.TxtPwd.Text = pwd;
            }
            #endregion

        }
        /// <summary>
        /// 密码修改时权限设置
        /// </summary>
        private void PermissionSet()
        {
            // Controls fall into three tiers: SuperAdmin only, Admin or SuperAdmin, and any
            // logged-in level, which is what hasPermission means.
            bool hasPermission = UserType != EnumObj.LoginType.None;
            this.PicPwdOk.Visible = hasPermission;
            this.Btn6.Visible = UserType == EnumObj.LoginType.SuperAdmin;//参数设置
            this.button44.Visible = UserType == EnumObj.LoginType.SuperAdmin;//读取空载电压
            this.groupPanel16.Visible = UserType == EnumObj.LoginType.Admin || UserType == EnumObj.LoginType.SuperAdmin;//参数设置
            this.BtnInterverProtocolGet.Visible = UserType == EnumObj.LoginType.Admin || UserType == EnumObj.LoginType.SuperAdmin;//读取控制器
            this.BtnInterverProtocolSet.Visible = UserType == EnumObj.LoginType.Admin || UserType == EnumObj.LoginType.SuperAdmin;//参数设置
            this.button1.Visible = UserType == EnumObj.LoginType.SuperAdmin;//结束蓄电池活化
            this.Btn7.Visible = UserType == EnumObj.LoginType.Admin || UserType == EnumObj.LoginType.SuperAdmin;//系统升级
            this.button9.Visible = UserType == EnumObj.LoginType.Admin || UserType == EnumObj.LoginType.SuperAdmin;//体统管理
            this.groupBox19.Visible = UserType == EnumObj.LoginType.Admin || UserType == EnumObj.LoginType.SuperAdmin;

            #region 历史数据
            this.btnDeletetb.Enabled = hasPermission;//删除
            this.button30.Enabled = hasPermission;//导出
            this.label166.Visible = hasPermission;//蓄电池
            this.button6.Visible = hasPermission;//采样电阻
            this.button29.Enabled = hasPermission;//详情
            #endregion

            #region 基本参数
            this.groupBox27.Enabled = hasPermission;
            this.groupBox28.Enabled = hasPermission;
            this.groupBox3.Enabled = hasPermission;
            this.groupBox33.Enabled = hasPermission;
            this.button41.Enabled = hasPermission;//风扇使能
            this.button21.Enabled = hasPermission;//电可调成分
            this.btnStartCurrentSet.Enabled = hasPermission;//启机模式下最低输出电流设置
            this.btnPackSn.Enabled = hasPermission;//设置Pack ID
            this.button48.Enabled = hasPermission;//关闭IMD
            #endregion

            this.button27.Visible = hasPermission;//恢复出厂设置
            this.Btn8.Visible = hasPermission; //保存到本地

            //如果没有登录，则默认登录到第一个页面
            if (!hasPermission)
            {
                // Falling back to None sends the user to the first page, so they are not left on a
                // page whose controls were just hidden.
                BtnDaohang_Click(this.Btn1, null);
            }

        }

        private void chk_AutomaticStorage_CheckedChanged(object sender, EventArgs e)
        {
            // Unchecking only clears IsToBase, and AutoSaveToDatabase then skips inserts; the
            // table name is kept so that checking the box again resumes the same table.
            IsToBase = chk_AutomaticStorage.Checked;
            if (IsToBase)
            {
                // A table name is created only the first time storage is switched on, while
                // _autoSaveTableName is still null.
                if (_autoSaveTableName == null)
                {
                    RenameMonitoringTbName();
                }

            }
        }

        private void btn_ClearRealTimeData_Click(object sender, EventArgs e)
        {
            try
            {
                // Resetting the counter and clearing both the rows and the columns lets the list
                // view rebuild its columns from the next batch.
                this.refreshTimes = 0;
                this.tableLayoutPanel8.Enabled = false;
                this.Lw_data.Items.Clear();
                if (this.Lw_data.Columns.Count > 0)
                    this.Lw_data.Columns.Clear();
                this.MsgFrmShowAndClose(EnumObj.ImageName.OK, Translate.GetText(660.1, "已清空"));
            }
            finally
            {
                // The panel is re-enabled in finally, so an exception during clearing does not
                // leave it disabled.
                this.tableLayoutPanel8.Enabled = true;
            }
        }

        private void RenameMonitoringTbName()
        {
            // The table name is the current time to the second, and the saved-row counter and its
            // labels are reset with it.
            _autoSaveTableName = DateTime.Now.ToString("yyyy-MM-dd_HH:mm:ss");
            _totalRecordRowCount = 0;
            MyInvokeSet.SetText(this.lblHasRecordCount, "0");
            MyInvokeSet.SetText(this.lblRealTbName, _autoSaveTableName);
        }

        private void Btn_SaveMonitoringData_Click(object sender, EventArgs e)
        {
            // Automatic storage is turned off during the export (the CheckedChanged handler clears
            // IsToBase), so the timer does not insert rows into the table being exported.
            bool automaticStorage = this.chk_AutomaticStorage.Checked;
            if (automaticStorage)
            {
                this.chk_AutomaticStorage.Checked = false;
            }
            try
            {
                ExportBtnClick(_autoSaveTableName);
            }
            finally
            {
                if (automaticStorage)
                {
                    // Re-checking the box runs CheckedChanged again, but the name is already set,
                    // so the same table stays in use and no new one is started.
                    this.chk_AutomaticStorage.Checked = true;
                }
            }
        }
        /// <summary>
        /// 导出
        /// </summary>
        /// <param name="tableName"></param>
        private void ExportBtnClick(string tableName)
        {
            SHDaL.SH_DbHelper dbHelper = new SHDaL.SH_DbHelper(tableName);
            // A null result from the top-ten query is treated as nothing to save, and no dialog
            // opens.
            DataTable dt = dbHelper.GetData_Top10();
            if(dt == null)
            {
                this.MsgFrmShowAndCloseByThread(EnumObj.ImageName.Warning, Translate.GetText(660, "没有可保存的数据。"));
                return;
            }
            
            FrmDataExport dataExport = new FrmDataExport(tableName,this)
            {
                StartPosition = FormStartPosition.CenterScreen
            };
            // The export dialog is modal, so this handler does not return until the dialog closes.
            dataExport.ShowDialog(this);
        }

        private void textBox77_TextChanged(object sender, EventArgs e)
        {
            // Text is cut to 30 characters; the flag stops a second warning from opening while the
            // first one is shown, including when the Text assignment re-raises this event.
            if (this.textBox77.Text.Length > 30 && !_isMsgShowing)
            {
                this.textBox77.Text = this.textBox77.Text.Substring(0, 30);
                _isMsgShowing = true;
                this.MsgFrmShow(EnumObj.ImageName.Warning, Translate.GetText(505));
                this.MsgFrmClose(300);
                _isMsgShowing = false;
            }
        }

        private void button20_Click(object sender, EventArgs e)
        {
            if (comboBox5.SelectedItem == null)
            {
                this.MsgFrmShowAndCloseByThread(EnumObj.ImageName.Warning, Translate.GetText(598, "请先从下拉框中选择一个值"));
                return;
            }
            byte[] data = new byte[1];
            // The byte comes from the combo's text, after a check that an item is selected, and is
            // sent straight to ControllerSendCmd with command 0x94.
            data[0] = Convert.ToByte(comboBox5.Text);
            ThreadPool.QueueUserWorkItem(_ => this.ControllerSendCmd(0x94, Display_addr, data));
            Thread.Sleep(1);
        }

        private void button21_Click(object sender, EventArgs e)
        {
            if (this.comboBox3.SelectedItem == null)
            {
                this.MsgFrmShowAndCloseByThread(EnumObj.ImageName.Warning, Translate.GetText(598, "请先从下拉框中选择一个值"));
                return;
            }

            byte[] data = new byte[1];
            // Only "High" and "Low" map to a code; any other text leaves the byte at its default
            // of 0.
            switch (this.comboBox3.Text)
            {
                case "High":
                    data[0] = 0x08;
                    break;
                case "Low":
                    data[0] = 0x09;
                    break;
            }

            ThreadPool.QueueUserWorkItem(_ => this.ControllerSendCmd(0x88, Display_addr, data));
            Thread.Sleep(1);
        }

        private void CmbLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            string name = cmbLanguage.SelectedItem?.ToString() ?? "";
            // Nothing happens if the selection is empty or is already the active language.
            if (name != "" && name != Translate.ToolLanguageName) TranslateTo(name);
        }

        private void ChkShowCmd_CheckedChanged(object sender, EventArgs e)
        {
            // The flag is only copied here; other code reads IsShowCmd.
            IsShowCmd = chkShowCmd.Checked;
        }

        /// <summary>
        /// 读取变频器协议
        /// </summary>
        private void BtnInterverProtocolGet_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) return;
            FrameInfo fmInfo = new FrameInfo();
            fmInfo.Reading_Type = EnumObj.ReadingType.ByBtn;
            fmInfo.GetOrSet = EnumObj.Get_or_Set.Get;
            fmInfo.Adr = Display_addr;
            fmInfo.CID2 = 0xf0;
            ThreadPool.QueueUserWorkItem(_ => this.SendCmd_ByBtn(sender as Button, fmInfo));
            Thread.Sleep(1);
        }

        /// <summary>
        /// 设置变频器协议
        /// </summary>
        private void BtnInterverProtocolSet_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) return;
            // The first item of each list is the empty default.
            if (CmbxCanProtocol.SelectedIndex < 1 || CmbxInterver485Protocol.SelectedIndex < 1)
            {
                this.MsgFrmShowAndCloseByThread(EnumObj.ImageName.Warning, Translate.GetText(598, "请选择一个值"));
                return;
            }
            var can = (TelsaTec.InterverProtocolInfo)CmbxCanProtocol.SelectedItem;
            var rs485 = (TelsaTec.InterverProtocolInfo)CmbxInterver485Protocol.SelectedItem;
            FrameInfo fmInfo = new FrameInfo();
            fmInfo.Reading_Type = EnumObj.ReadingType.ByBtn;
            fmInfo.GetOrSet = EnumObj.Get_or_Set.Set;
            // The payload is two bytes, CAN protocol id first and then the RS485 id, each cast to
            // a byte.
            fmInfo.Info_Send = new byte[] { (byte)can.Id, (byte)rs485.Id };
            fmInfo.Adr = Display_addr;
            fmInfo.CID2 = 0xef;
            ThreadPool.QueueUserWorkItem(_ => this.SendCmd_ByBtn(sender as Button, fmInfo));
            Thread.Sleep(1);
        }

        private void TranslateTo(string translateName)
        {
            bool isDone = false;
            try
            {
                MsgFrmShow(EnumObj.ImageName.Loading, Translate.GetText(592, "正在执行中，请稍候..."));
                // Monitoring is paused while the language tables are loaded and the controls are
                // re-labelled, and MonitoringContinue in finally resumes it even if this step
                // fails.
                MonitoringPause();
                Translate.Load_Translate(translateName);
                // The warning and protection text boxes are emptied so that text in the old
                // language does not stay on screen.
                MyInvokeSet.SetText(this.txtWarnig, "");
                MyInvokeSet.SetText(this.txtProtected, "");

                Translate.Translate_Ui(this, this.Controls, true);

                // Frames queued before the switch are dropped under the same lock the parser uses.
                lock (ModelQue_Monitoring)
                {
                    ModelQue_Monitoring.Clear();
                }
                isDone = true;
            }
            catch
            {

            }
            finally
            {
                // Any exception is swallowed above and leaves isDone false, so the user sees the
                // failure message instead of an error.
                MsgFrmShowAndClose(isDone ? EnumObj.ImageName.OK : EnumObj.ImageName.Warning, isDone ? Translate.GetText(593, "完成。") : Translate.GetText(65, "失败"), 600);
                MonitoringContinue();
            }
        }

        #region --数据解析--
        private void DeFrameTimer_Start()
        {
            TimerCallback timerCall = new TimerCallback(this.DeFrameTimer_CallBack);
            // Created with only a callback, the timer does not fire until Change is called; a due
            // time of 1 ms and period -1 (Infinite) make it fire once.
            DeFrameTimer = new System.Threading.Timer(timerCall);

            DeFrameTimer.Change(1, -1);
        }
        /// <summary>
        /// 轮询解析一次
        /// </summary>
        /// <param name="obj"></param>
        private void DeFrameTimer_CallBack(object obj)
        {
            try
            {
                #region --轮询报文--

                // The count is read without the lock only as a quick check; the real snapshot is
                // taken inside the lock.
                if (ModelQue_Monitoring.Count > 0)
                {
                    List<Model> _list = new List<Model>();
                    lock (ModelQue_Monitoring)
                    {
                        // Only as many frames as were present when the lock was taken are
                        // dequeued, and each is parsed after the lock is released so producers are
                        // not held up.
                        for (int i = ModelQue_Monitoring.Count, j = 0; j < i; j++)
                        {
                            _list.Add(ModelQue_Monitoring.Dequeue());
                        }
                    }

                    foreach (var model in _list)
                    {
                        DeFrame_Polling(model);
                    }
                }
                #endregion --轮询报文--

                #region --按键报文解析--
                if (ModelQue_ByBtn.Count > 0)
                {
                    lock (ModelQue_ByBtn)
                    {
                        // Unlike polling frames, button replies are parsed while the lock is held,
                        // so ModelQue_ByBtn stays blocked until every dequeued reply has been
                        // handled.
                        for (int i = ModelQue_ByBtn.Count, j = 0; j < i; j++)
                        {
                            DeFrame_BtnRead_1(ModelQue_ByBtn.Dequeue());
                        }
                    }
                }

                #endregion
            }
            finally
            {
                // IsDeFrame turns true after the first pass, whether or not that pass succeeded.
                if (!IsDeFrame) IsDeFrame = true;

                // Re-arming from finally makes the next pass start 1 ms after this one ends, so
                // the passes run one after another even if parsing throws.
                DeFrameTimer.Change(1, -1);
            }
        }

        private void DataToView_Timer_Start()
        {
            TimerCallback timerCall = new TimerCallback(this.DataToView_Timer_CallBack);
            DataToView_Timer = new System.Threading.Timer(timerCall);

            DataToView_Timer.Change(1, -1);
        }


        private void DataToView_Timer_CallBack(object obj)
        {
            try
            {
                this.DataToView();
            }
            catch
            {

            }
            finally
            {
                // The view refreshes at most every 500 ms, and exceptions are swallowed so the
                // loop keeps running.
                DataToView_Timer.Change(500, -1);
            }
        }

        #endregion

        #region --数据处理--

        private void DataToView()
        {
            try
            {
                // Returns at once when nothing is queued; the rest of the method handles one
                // batch.
                if (RowsToView_Que.Count < 1) return;
                List<Dictionary<double, string>> list = new List<Dictionary<double, string>>();
                lock (this.RowsToView_Que)
                {
                    // The whole queue is moved into a local list under the lock, and the list
                    // items are built after the lock is released.
                    for (int i = RowsToView_Que.Count, j = 0; j < i; j++)
                    {
                        list.Add(RowsToView_Que.Dequeue());
                    }
                }
                List<ListViewItem> itemList = new List<ListViewItem>();
                List<double> keyList = new List<double>();
                foreach (Dictionary<double, string> dic in list)
                {
                    // Column keys come from the first row only, so every row in the batch is
                    // expected to share that key order.
                    if (keyList.Count < 1)
                    {
                        keyList.AddRange(dic.Keys);
                    }

                    List<string> valueList = new List<string>();
                    // Each ListViewItem is built from the dictionary values in enumeration order,
                    // matched to the key list.
                    valueList.AddRange(dic.Values);
                    ListViewItem item = new ListViewItem(valueList.ToArray());
                    itemList.Add(item);
                }

                // Rows are passed to the view only while IsToBase is true; otherwise this batch is
                // discarded.
                if (keyList.Count > 0 && IsToBase)
                {
                    this.MonitoringDataOnView(keyList, itemList);
                }
            }
            finally
            {
            }
        }
        #endregion

        #region --实时采集的数据保存到数据库 --

        private void RealDataToDataBaseTimerStart()
        {
            TimerCallback timerCall = new TimerCallback(RealDataToDataBaseTimer_Callback);
            _realDataToDataBaseTimer = new System.Threading.Timer(timerCall);

            _realDataToDataBaseTimer.Change(1, -1);
        }

        private void RealDataToDataBaseTimer_Callback(object obj)
        {
            try
            {
                // Only the count read here is dequeued, so rows added after the read wait for the
                // next tick, one second later.
                int cnt = RowsToBase_Que.Count;
                if (cnt > 0)
                {
                    List<Dictionary<double, string>> rows = new List<Dictionary<double, string>>();
                    lock (RowsToBase_Que)
                    {
                        for (int i = 0; i < cnt; i++)
                        {
                            rows.Add(RowsToBase_Que.Dequeue());
                        }
                    }

                    #region ---将列表中的实时采集到的数据保存到数据库中 ---

                    this.AutoSaveToDatabase(rows);

                    #endregion
                }
            }
            finally
            {
                // Re-armed in finally to run again 1000 ms after this pass ends, even if the save
                // throws.
                _realDataToDataBaseTimer.Change(1000, -1);
            }

        }
        /// <summary>
        /// 自动保存到数据库
        /// </summary>
        public void AutoSaveToDatabase(List<Dictionary<double, string>> rows)
        {
            try
            {
                // Inserts stop for good once IsRealtimeSave_Error is set, and nothing in this file
                // clears that flag.
                if (IsToBase && rows.Count != 0 && !this.IsRealtimeSave_Error)
                {
                    SHDaL.SH_DbHelper dbHelper = new SHDaL.SH_DbHelper(_autoSaveTableName);
                    int count = dbHelper.InsertRows(rows);
                    // The helper returns -100 for a failed insert; each of the first three
                    // failures in a row starts a new table, and the fourth sets the error flag and
                    // shows a message. The batch that failed is not retried.
                    if (count == -100)//保存失败
                    {
                        if (this.RealtimeTb_Error_Count < 3)//3次错误机会
                        {
                            RenameMonitoringTbName();
                            RealtimeTb_Error_Count += 1;
                        }
                        else
                        {
                            IsRealtimeSave_Error = true;
                            this.MyInvokeSet.MessageBox(this, Translate.GetText(660.2, "保存实时数据时发生异常"));//"保存实时数据时发生异常"
                        }
                        
                    }
                    else
                    {
                        // A successful insert resets the failure streak, so only consecutive
                        // failures count toward the limit.
                        this.RealtimeTb_Error_Count = 0;//将有记录次数清零
                        _totalRecordRowCount += count;
                        MyInvokeSet.SetText(this.lblHasRecordCount, string.Format("({0})", _totalRecordRowCount));
                        // The table rolls over 50 rows before the sheet limit; for example, with a
                        // limit of 1000 a new table starts once the running total reaches 950.
                        if (_totalRecordRowCount >= (this.MyInvokeSet.Sheet_MaxRowCount - 50))
                        {
                            RenameMonitoringTbName();
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        #endregion


        /// <summary>
        /// 波特率
        /// </summary>
        private void cmbBaudRate_SelectedValueChanged(object sender, EventArgs e)
        {
            // TryParse sets MyBaudrate to 0 if the item is missing or not numeric.
            int.TryParse(this.cmbBaudRate.SelectedItem?.ToString()??"",out this.MyBaudrate);            
        }

        /// <summary>
        /// 采样间隔
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmbInterval_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The combo lists seconds, which are stored as milliseconds; "0.5" becomes 500 and "2"
            // becomes 2000.
            this.MyInterval = (int)(double.Parse(cmbInterval.SelectedItem.ToString()) * 1000);
        }

        /// <summary>
        /// 显示数据定时器启动
        /// </summary>
        private void UiShowTimerStart()
        {
            TimerCallback timerCall = new TimerCallback(UiShowTimerCall);
            _uiShowTimer = new System.Threading.Timer(timerCall);

            _uiShowTimer.Change(10, -1);
        }

        private void UiShowTimerCall(object obj)
        {
            // Blocks the pool thread until Display_PauseEvent is signalled, so pausing this event
            // stops display refreshes. The wait happens before try, so the timer is not re-armed
            // while it blocks.
            Display_PauseEvent.WaitOne();
            try
            {
                if (!IsMonitoringOn)
                {
                    // The early returns still reach finally, so the timer keeps ticking while
                    // monitoring is off or the address is being changed by hand.
                    return;
                }
                if (IsDisplay_ManualChanging)
                {
                    return;
                }
                if (this.IsAutoDisplay) //单机轮询
                {
                    // The first auto-display tick only clears the flag, which gives the starting
                    // address a full count before it can be changed.
                    if(this.IsFirstDisplay)
                    {
                        this.IsFirstDisplay = false;
                    }
                    else
                    {
                        if (RefreshTimes < 10)
                        {
                        }
                        else
                        {
                            // Each tick adds one to RefreshTimes, so at 200 ms a tick about two
                            // seconds pass before the address moves on. For example, moving from
                            // address 3 with an upper bound of 5 selects 4, and from 5 it wraps to
                            // MonitorAddr_From.
                            RefreshTimes = 0;
                            //过了失败时间，地址自动跳转到下一个地址
                            if (Display_addr < this.MonitoringAddr_To)
                            {
                                ComboBoxSelectedItem(cmbxDisplayAddr, Display_addr + 1);
                            }
                            else
                            {
                                ComboBoxSelectedItem(cmbxDisplayAddr, MonitorAddr_From);
                            }
                        }
                    }
                }
                RefreshTimes++;

                // The display is refreshed on every tick that gets this far, whether or not the
                // address just changed.
                DisplayData_byAddr(Display_addr);

            }
            catch (Exception)
            { 
            }
            finally
            {
                // The next tick comes 200 ms after this one finishes.
                _uiShowTimer.Change(200, -1);
            }
        }



        private void button1_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) return;
            #region 结束蓄电池活化
            lock (ModelQue_ByBtn)
            {
                // Button replies still waiting are discarded before this command is sent, so the
                // next replies parsed belong to it.
                ModelQue_ByBtn.Clear();
            }
            byte[] info_send = new byte[1];
            info_send[0] = 0x02;
            FrameInfo fmInfo = new FrameInfo();
            fmInfo.Reading_Type = EnumObj.ReadingType.ByBtn;
            fmInfo.GetOrSet = EnumObj.Get_or_Set.Set;
            fmInfo.Info_Send = info_send;
            fmInfo.Adr = Display_addr;
            fmInfo.CID2 = 0xee;
            ThreadPool.QueueUserWorkItem(_ => this.SendCmd_ByBtn(sender as Button, fmInfo));
            Thread.Sleep(1);
            #endregion 结束蓄电池活化
        }

        private void dataGridView1_RowStateChanged(object sender, DataGridViewRowStateChangedEventArgs e)
        {
            // Row headers show 1-based numbers, and the width is widened to fit the number plus 30
            // pixels of padding.
            e.Row.HeaderCell.Value = string.Format("{0}", e.Row.Index + 1);
            int len = MyInvokeSet.GetWidthOfWord((e.Row.Index + 1).ToString(), this.dataGridView1.Font) + 30;
            // The header width only grows, so removing rows never shrinks it.
            if (len > this.dataGridView1.RowHeadersWidth)
            {
                dataGridView1.RowHeadersWidth = len;
            }
        }

        private void parameterCmbx_TextChanged(object sender, EventArgs e)
        {
            // A commit is in progress, so the text change is ignored here.
            if (_isChangeCommitted)
            {
                return;
            }
            ComboBox parameterCmbx = sender as ComboBox;
            if (parameterCmbx == null)
            {
                return;
            }
            string text = parameterCmbx.Text;
            if (string.IsNullOrEmpty(text))
            {
                parameterCmbx.DroppedDown = false;
                return;
            }

            // The handler unsubscribes itself so that setting Text and SelectedItem below does not
            // call it again; CmbxAddEvent subscribes it again later.
            parameterCmbx.TextChanged -= new EventHandler(parameterCmbx_TextChanged);

            parameterCmbx.DroppedDown = true;
            bool isEqual = false;
            int ableLen = 0;

            List<string> items = new List<string>();
            foreach (string item in parameterCmbx.Items)
            {
                items.Add(item);
            }

            // An exact match keeps the text; otherwise the text is cut to its longest prefix that
            // starts some item.
            if (items.Contains(text))
            {
                isEqual = true;
            }
            else
            {
                //查询是否有可用的部分
                char[] ss = text.ToCharArray();
                string tmp = "";
                // Prefixes only get longer, so once one fails to match, every longer one fails
                // too, and ableLen ends as the length of the longest matching prefix. With items
                // "ABC" and "ABD", typing "ABX" matches "A" and "AB" but not "ABX", so the text
                // becomes "AB".
                for (int i = 0; i < ss.Length; i++)
                {
                    tmp += ss[i].ToString();
                    foreach (string item in items)
                    {
                        if (item.StartsWith(tmp))
                        {
                            ableLen += 1;
                            break;
                        }
                    }
                }
            }
            if (isEqual)
            {
                parameterCmbx.SelectionLength = 0;
            }
            else if (ableLen > 0)
            {
                text = text.Substring(0, ableLen);
            }
            else
            {
                // Text that matches no item at all is cleared.
                text = "";
            }
            parameterCmbx.Text = text;
            if (isEqual)
            {
                parameterCmbx.SelectedItem = text;
            }
            int len = 0;
            if (!string.IsNullOrEmpty(text))
            {
                len = text.Length;
            }
            // The caret goes to the end of the kept text so typing can continue.
            parameterCmbx.SelectionStart = len;

            // The handler is re-attached on a pool thread, and CmbxAddEvent marshals that back to
            // the UI thread.
            ThreadPool.QueueUserWorkItem(_=> CmbxAddEvent(parameterCmbx));
            Thread.Sleep(1);
        }

        private void parameterCmbx_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // The flag is set only while this method runs, so text changes raised during the
            // commit skip the filtering handler.
            _isChangeCommitted = true;
            ComboBox parameterCmbx = sender as ComboBox;
            if (parameterCmbx != null)
            {
                parameterCmbx.DroppedDown = false;
                // The filtering handler is detached here as well and re-attached later by the same
                // deferred CmbxAddEvent call.
                parameterCmbx.TextChanged -= new EventHandler(parameterCmbx_TextChanged);
                ThreadPool.QueueUserWorkItem(_ => CmbxAddEvent(parameterCmbx));
                Thread.Sleep(1);
            }
            _isChangeCommitted = false;
        }
        private void CmbxAddEvent(ComboBox cmbx,int type=1)
        {
            // When called from a pool thread, the call is sent back to the UI thread through the
            // combo box with the same arguments.
            if (cmbx.InvokeRequired)
            {
                CmbxAddEventCallBack callBack = new CmbxAddEventCallBack(this.CmbxAddEvent);
                cmbx.Invoke(callBack, new object[] { cmbx , type });
            }
            else
            {
                // The 200 ms pause runs on the UI thread, before the handler is subscribed again.
                Thread.Sleep(200);
                // Type 1, the default and the only value passed in this file, re-attaches the text
                // filter.
                if (type == 1)
                {
                    cmbx.TextChanged += new EventHandler(parameterCmbx_TextChanged);
                }
                else
                {
                    cmbx.TextChanged += new EventHandler(parameterCmbx_SelectionChangeCommitted);
                }
            }
        }

        private void btnStartCurrentSet_Click(object sender, EventArgs e)
        {
            ushort num;
            // The value has to parse as an unsigned 16-bit number no greater than 655; anything
            // else shows the 0 to 655 range message.
            if (!ushort.TryParse(this.cmbxStartCurrent.Text, out num) || num > 655)
            {
                this.MsgFrmShowAndCloseByThread(EnumObj.ImageName.Warning, string.Format(Translate.GetText(651.2, "请正确输入范围值：A~B"), 0, 655));
                return;
            }
            //启机模式下最低输出电流
            byte[] data = new byte[2];
            // The value is sent big-endian, high byte first; 300 becomes 0x01, 0x2C.
            data[0] = (byte)(num >> 8);
            data[1] = (byte)(num & 0xFF);
            ThreadPool.QueueUserWorkItem(_ => this.ControllerSendCmd(0xdd, Display_addr, data));
            Thread.Sleep(1);
        }

        private void btnStartCurrentRead_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) return;
            #region 启机模式下最低输出电流
            FrameInfo fmInfo = new FrameInfo();
            fmInfo.Reading_Type = EnumObj.ReadingType.ByBtn;
            fmInfo.GetOrSet = EnumObj.Get_or_Set.Get;
            fmInfo.Info_Send = null;
            fmInfo.Adr = Display_addr;
            fmInfo.CID2 = 0xdc;
            ThreadPool.QueueUserWorkItem(_ => this.SendCmd_ByBtn(sender as Button, fmInfo));
            Thread.Sleep(1);
            #endregion 启机模式下最低输出电流
        }

        private void lstTableNames_DoubleClick(object sender, EventArgs e)
        {
            ExportRecordDatas();
        }

        private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.tabControl1.SelectedTab == this.tab_RealTimeData)
            {
                // Table names are loaded on a pool thread each time the real-time data tab is
                // selected.
                ThreadPool.QueueUserWorkItem(_=>GetTableNames());
                Thread.Sleep(1);
            }
            else if(this.tabControl1.SelectedTab == this.tabPage4)//变流器通信协议
            {
                // The converter protocol lists are loaded on the UI thread each time their tab is
                // selected.
                this.LoadInterverProtocolList(0);
            }
        }

        private void btnExportHistory_Click(object sender, EventArgs e)
        {
            ExportRecordDatas();
        }

        private void btnDeletetb_Click(object sender, EventArgs e)
        {
            if (this.lstTableNames.SelectedIndex < 0)
            {
                this.MsgFrmShowAndCloseByThread(EnumObj.ImageName.Warning, Translate.GetText(659.1, "请在上面的列表中选择要导出的表。"));
                return;
            }
            string historyTableName = this.lstTableNames.SelectedItem?.ToString() ?? "";
            // The table that automatic storage is currently writing to cannot be deleted.
            if (_autoSaveTableName == historyTableName)
            {
                this.MsgFrmShowAndCloseByThread(EnumObj.ImageName.Warning, Translate.GetText(304, "这是当前上位机正在使用的表，不允许删除。"));
                return;
            }

            FrmAsk frm = new FrmAsk(this.MyInvokeSet);
            frm.Msg = Translate.GetText(303, "表删除后将无法恢复，确定要删除吗？");
            // Nothing is deleted unless the user confirms with OK.
            DialogResult dr = frm.ShowDialog(this);
            if (dr != DialogResult.OK)
                return;


            // The drop runs on a pool thread, and the list entry is removed only when the helper
            // reports success.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                MsgFrmShow(EnumObj.ImageName.Loading, Translate.GetText(592, "正在执行中，请稍候..."));
                SHDaL.SH_DbHelper dbHelper = new SHDaL.SH_DbHelper(null);
                bool isOk = dbHelper.RemoveTable(historyTableName);
                if (isOk)
                {
                    this.MyInvokeSet.ListBoxRemoveItem(this.lstTableNames, historyTableName);
                    MsgFrmShow(EnumObj.ImageName.OK, Translate.GetText(59, "操作成功。"));
                }
                else
                {
                    MsgFrmShow(EnumObj.ImageName.Warning,Translate.GetText(65, "操作失败。"));
                }
                // The status message closes after 300 ms, whether the drop succeeded or failed.
                MsgFrmClose(300);
            });
        }
    }
}
