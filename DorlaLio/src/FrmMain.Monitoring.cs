/*
 * Runs the periodic serial-port polling for the main form and the button that reads parameters.
 * The start and stop handlers flip Monitoring_PauseEvent, Display_PauseEvent and the flags
 * IsMonitoringOn and IsMonitoringPaused. A one-shot System.Threading.Timer keeps re-arming itself
 * and calls Polling. Polling walks the address range, sending five CID2 commands per address
 * through PortWrite, and records each address's status and timeout count in UiMonitorDic under a
 * lock. Helpers turn ASCII-hex reply bytes into raw bytes, queue the parameter read commands for a
 * worker thread, and validate the parameter text boxes.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DevComponents.DotNetBar.Controls;
using SH_Entities;
using static SH_Entities.EnumObj;
namespace DorlaLio
{
    public partial class FrmMain : Form
    {
        #region 监控监控管理
        /// <summary>
        /// 开始监控
        /// </summary>
        private void MonitorStart()
        {
            // The method may run on a thread-pool thread (see Listen_Click), so it re-enters
            // itself on the UI thread before it touches any control.
            if (btnListen.InvokeRequired)
            {
                MonitorOnOff_CallBack d = MonitorStart;
                Invoke(d);
            }
            else
            {
                if (MySerialPort.IsOpen)
                {
                    // Clears the stored status of addresses 0 to 15 so no result from an earlier
                    // session shows once polling resumes.
                    for (byte i = 0; i <= 15; i++) //清空状态存储
                    {
                        UiMonitorDic[i].CommStatus = Communication.None;
                    }
                    Translate.GetText(3, "启动监控", prBar); //进度条显示“启动监控”
                    Translate.GetText(4, "停止监控", btnListen); //按钮显示“停止监控”
                    btnListen.ForeColor = Color.Black;
                    CommStatusReset();

                    // Setting the event releases Polling and AutoSendTimerCall, which block in
                    // WaitOne while it is reset.
                    Monitoring_PauseEvent.Set();
                    IsMonitoringPaused = false;

                    Display_PauseEvent.Set();
                    IsMonitoringOn = true;
                }
                else
                {
                    // The serial port is closed here. The button text tells apart a port the UI
                    // thinks is open from one that was never opened, and each case gets a
                    // different message.
                    if (btnOpenOrClose.Text == Translate.GetText(2, "关闭串口", null)) // 如果 打开/关闭串口 按钮显示“关闭串口”
                    {
                        MyDialog = MyInvokeSet.MessageBox(this, Translate.GetText(7, "没有串口...", null), null);//提示串口未开
                    }
                    else
                    {
                        MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(30, "请先打开串口", null), 1900);
                    }
                }
            }
        }
        /// <summary>
        /// 停止监控
        /// </summary>
        private void MonitoringOff()
        {
            if (btnListen.InvokeRequired)
            {
                MonitorOnOff_CallBack d = MonitoringOff;
                Invoke(d);
            }
            else
            {
                for (byte i = 0; i <= 15; i++) //清空状态存储
                {
                    UiMonitorDic[i].CommStatus = Communication.None;
                }

                // Resetting the event makes the polling thread block at its next WaitOne.
                // IsMonitoringPaused also makes a Polling pass that is mid-request return right
                // after its current PortWrite.
                Monitoring_PauseEvent.Reset();
                IsMonitoringPaused = true;
                Display_PauseEvent.Reset();

                IsMonitoringOn = false;
                Translate.GetText(4, "停止监控", prBar);
                Translate.GetText(3, "启动监控", btnListen);
                btnListen.ForeColor = Color.White;
                cmbxAddrFrom.Enabled = true;
            }
        }
        private void MonitorRun() //开始监控/停止监控的实际的按钮关联
        {
            // Each toggle sets IsFirstDisplay back to true, whichever way the toggle goes.
            IsFirstDisplay = true;
            if (IsMonitoringOn)
            {
                MonitoringOff();
            }
            else
            {
                MonitorStart();
            }
        }
        /// <summary>
        /// 监控启动或者停止监控
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Listen_Click(object sender, EventArgs e)
        {
            // MonitorRun is queued on the thread pool so the click handler returns at once;
            // MonitorStart and MonitoringOff marshal back to the UI thread themselves.
            ThreadPool.QueueUserWorkItem(_ => MonitorRun());
            Thread.Sleep(1);

        }

        /// <summary>
        /// 定时触发轮询
        /// </summary>
        private void MonitorTimerStart(int startTime = 5)
        {
            // The timer is one-shot (period Infinite): the first call comes after startTime ms, 5
            // by default, and each callback re-arms it. Calls therefore never overlap.
            TimerCallback tcb = AutoSendTimerCall;
            PollingSendTimer = new System.Threading.Timer(tcb);
            PollingSendTimer.Change(startTime, Timeout.Infinite);
        }

        private void AutoSendTimerCall(object obj)
        {
            try
            {
                if (IsMonitoringRunning)
                {
                    Monitoring_PauseEvent.WaitOne();//监控暂停的信号事件等待
                    Polling();//轮询发送消息
                }

            }
            finally
            {
                // Re-arming in finally keeps the polling loop alive even if Polling throws. The
                // next call starts 1 ms after this one ends.
                PollingSendTimer.Change(1, Timeout.Infinite);
            }
        }
        //更新监控界面通讯状态存储
        private void CommStatusRefresh(int addr, Communication commStatus)
        {
            // UiMonitorDic is written from the polling thread, so this write is done under its
            // lock.
            lock (UiMonitorDic)
                UiMonitorDic[addr].CommStatus = commStatus;
        }
        //更新监控界面通讯超时次数存储
        private void UpdateTimeOutNum(byte addr, int type)
        {
            lock (UiMonitorDic)
            {
                // type 1 counts a failed exchange, type 0 clears the count after a full success,
                // and any other value changes nothing.
                if (type == 1)
                {
                    UiMonitorDic[addr].TimeOutNum++;
                    // Past 2000 the count drops back to 200. It stays bounded, and since 200 is
                    // still above 1 the address keeps being treated as timed out.
                    if (UiMonitorDic[addr].TimeOutNum > 2000) UiMonitorDic[addr].TimeOutNum = 200;
                }
                else if (type == 0)
                {
                    UiMonitorDic[addr].TimeOutNum = 0;
                }
            }
        }        
        //发送协议并接收回复信息
        /// <summary>
        /// 轮询发送
        /// </summary>
        private  void Polling()
        {
            // Each pass starts at the first monitored address. cid2_pos indexes Cid2_Dic, and
            // positions 0 to 4 form one address's command sequence.
            byte addr = MonitorAddr_From;
            int cid2_pos = 0;
            var sendInfo = new FrameInfo
            {
                Reading_Type = ReadingType.Monitoring,
                GetOrSet = Get_or_Set.Get
            };
            DateTime startTime = DateTime.Now;
            while (true)
            {
                Monitoring_PauseEvent.WaitOne();//监控暂停的信号事件等待
                // Position 0 starts a new address: a new _monitorCache is made, and Info_Send is
                // emptied, so positions 1 and 2 also go out with no info bytes.
                if (cid2_pos == 0)
                {
                    sendInfo.Adr = addr;
                    sendInfo.Info_Send = null;//info需要清空，否则0AH命令将会收到上次连接的老BUG数据！
                    _monitorCache = new MonitorInfo { LanguageName = Translate.ToolLanguageName };
                }

                // Positions 3 and 4 send the address itself as the info payload.
                if (cid2_pos > 2)
                {
                    sendInfo.Info_Send = new byte[] { sendInfo.Adr };
                }
                sendInfo.CID2 = Cid2_Dic[cid2_pos];

                var rInfo = PortWrite(sendInfo);
                // If MonitoringOff ran while PortWrite was waiting, the pass ends here and the
                // reply is dropped.
                if (IsMonitoringPaused)
                    return;
                switch (rInfo.Result_Status)
                {
                    case RequestStatus.Success:
                        Thread.Sleep(20);
                        // After a success the next command for the same address follows. Only
                        // after position 4 does the pass move to the next address, or end at
                        // MonitoringAddr_To.
                        if (cid2_pos < 4)
                        {
                            cid2_pos++;
                            continue;
                        }
                        UpdateTimeOutNum(addr, 0);//清除通讯超时数量
                        if (addr < MonitoringAddr_To)
                        {
                            cid2_pos = 0;
                            addr++;
                            continue;
                        }
                        break;
                    // A MisP reply marks the address and ends the whole pass, so later addresses
                    // wait for the next timer call.
                    case RequestStatus.MisP:
                        CommStatusRefresh(addr, Communication.MisP);
                        break;
                    default:
                        {
                            // The first failure for an address retries the same command. The
                            // second straight failure marks it TimeOut and skips to the next
                            // address. Example: a count of 0 goes to 1 (retry), then 2 (TimeOut).
                            // Since the count is cleared only after a full success, an address
                            // already at 2 goes to 3 on its next failure and is marked TimeOut at
                            // once, with no retry.
                            if (IsMonitoringRunning)
                            {
                                UpdateTimeOutNum(addr, 1);//累加通讯超时
                                if (UiMonitorDic[addr].TimeOutNum > 1)//连续2次通讯失败
                                {
                                    CommStatusRefresh(addr, Communication.TimeOut);
                                    if (addr < MonitoringAddr_To)
                                    {
                                        cid2_pos = 0;
                                        addr++;
                                        continue;
                                    }
                                    break;
                                }
                                continue;
                            }
                        }
                        break;
                }
                break;
            }
            // With more than one address shown, a fixed 50 ms pause follows each pass. Otherwise
            // the pass is padded out to MyInterval.
            if (PollingCount > 1)
            {
                Thread.Sleep(50);//展示两个以上地址时，固定sleep 50ms
            }
            else
            {
                var elapsedTime = DateTime.Now - startTime; //结束计时  
                var iElapsedTime = elapsedTime.TotalMilliseconds; //总共代码执行时间  
                // Example: MyInterval 1000 and a 300 ms pass give 1000 - 300 - 12 = 688 ms of
                // sleep. A 980 ms pass gives 8, which is raised to 50.
                var iSleepTime = (int)(MyInterval - iElapsedTime - 12); //sleep剩余时间 - 多subTime一下
                iSleepTime = iSleepTime < 50 ? 50 : iSleepTime; //最少sleep 50ms
                Thread.Sleep(iSleepTime);//sleep剩余时间
            }
        }
        /// <summary>
        /// asc转 原码 （asc值比如30和33表示字符0和3）
        /// </summary>
        /// <param name="responseData"></param>
        /// <returns></returns>
        public byte[] GetASCIIStr(byte[] responseData)
        {
            // The first and last bytes are copied unchanged. Each pair of ASCII hex characters
            // between them becomes one byte, e.g. {X,'3','0','4','1',Y} becomes {X,0x30,0x41,Y},
            // so the middle part should hold an even number of bytes.
            List<byte> list_result = new List<byte>();
            list_result.Add(responseData[0]);
            for (int i = 1; i < responseData.Length - 1; i += 2)
            {
                list_result.Add(GetVal_ByASCII(responseData, i));
            }
            list_result.Add(responseData[responseData.Length - 1]);
            return list_result.ToArray();
        }
        /// <summary>
        /// asc转反码 （asc值比如30和33表示字符0和3）
        /// </summary>
        /// <param name="data"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        private byte GetVal_ByASCII(byte[] data, int start)
        {
            byte _byte = 0;
            // Digits ('0'-'9', below 64) take away 48, and letters above 64 take away 55, so 'A'
            // gives 10 and 'F' gives 15. Example: '3','A' gives (3 << 4) + 10 = 0x3A. The digits
            // are expected in uppercase hex.
            if (data[start] < 64)
            {
                _byte = (byte)((data[start] - 48) << 4);
            }
            if (data[start] > 64)
            {
                _byte = (byte)((data[start] - 55) << 4);
            }
            if (data[start + 1] < 64)
            {
                _byte += (byte)(data[start + 1] - 48);
            }
            if (data[start + 1] > 64)
            {
                _byte += (byte)(data[start + 1] - 55);
            }
            return _byte;
        }
        #endregion


        private void GetParams_Click(object sender, EventArgs e)
        {
            // No new read starts while a button request is already running.
            if (IsBtnRequesting) return;

            Queue<FrameInfo> readCmdList = new Queue<FrameInfo>();
            // All reads go to Display_addr. The first frame is tagged CmdIndex.First and the final
            // 0xce frame CmdIndex.Last, which marks where the batch starts and ends. Twelve fixed
            // commands come before the optional ones.
            readCmdList.Enqueue(new FrameInfo { Adr = Display_addr, GetOrSet = Get_or_Set.Get, Reading_Type = ReadingType.ByBtn, CID2 = 0xC0, CmdIndex = CmdIndex.First });
            readCmdList.Enqueue(new FrameInfo { Adr = Display_addr, GetOrSet = Get_or_Set.Get, Reading_Type = ReadingType.ByBtn, CID2 = 0xc4, CmdIndex = CmdIndex.Other });
            readCmdList.Enqueue(new FrameInfo { Adr = Display_addr, GetOrSet = Get_or_Set.Get, Reading_Type = ReadingType.ByBtn, CID2 = 0xc2, CmdIndex = CmdIndex.Other });
            readCmdList.Enqueue(new FrameInfo { Adr = Display_addr, GetOrSet = Get_or_Set.Get, Reading_Type = ReadingType.ByBtn, CID2 = 0xc6, CmdIndex = CmdIndex.Other });
            readCmdList.Enqueue(new FrameInfo { Adr = Display_addr, GetOrSet = Get_or_Set.Get, Reading_Type = ReadingType.ByBtn, CID2 = 0xc8, CmdIndex = CmdIndex.Other });
            readCmdList.Enqueue(new FrameInfo { Adr = Display_addr, GetOrSet = Get_or_Set.Get, Reading_Type = ReadingType.ByBtn, CID2 = 0xca, CmdIndex = CmdIndex.Other });
            readCmdList.Enqueue(new FrameInfo { Adr = Display_addr, GetOrSet = Get_or_Set.Get, Reading_Type = ReadingType.ByBtn, CID2 = 0xd2, CmdIndex = CmdIndex.Other });
            readCmdList.Enqueue(new FrameInfo { Adr = Display_addr, GetOrSet = Get_or_Set.Get, Reading_Type = ReadingType.ByBtn, CID2 = 0xd4, CmdIndex = CmdIndex.Other });
            readCmdList.Enqueue(new FrameInfo { Adr = Display_addr, GetOrSet = Get_or_Set.Get, Reading_Type = ReadingType.ByBtn, CID2 = 0xa5, CmdIndex = CmdIndex.Other });
            readCmdList.Enqueue(new FrameInfo { Adr = Display_addr, GetOrSet = Get_or_Set.Get, Reading_Type = ReadingType.ByBtn, CID2 = 0x8f, CmdIndex = CmdIndex.Other });
            readCmdList.Enqueue(new FrameInfo { Adr = Display_addr, GetOrSet = Get_or_Set.Get, Reading_Type = ReadingType.ByBtn, CID2 = 0x9e, CmdIndex = CmdIndex.Other });
            readCmdList.Enqueue(new FrameInfo { Adr = Display_addr, GetOrSet = Get_or_Set.Get, Reading_Type = ReadingType.ByBtn, CID2 = 0xcc, CmdIndex = CmdIndex.Other });
            // The 0xd0 and 0xd6 reads are added only when their panels are shown, so a batch holds
            // 13 to 15 frames.
            if (tableLayoutPanel24.Visible)
            {
                readCmdList.Enqueue(new FrameInfo { Adr = Display_addr, GetOrSet = Get_or_Set.Get, Reading_Type = ReadingType.ByBtn, CID2 = 0xd0, CmdIndex = CmdIndex.Other });
            }
            if (tableLayoutPanel26.Visible)
            {
                readCmdList.Enqueue(new FrameInfo { Adr = Display_addr, GetOrSet = Get_or_Set.Get, Reading_Type = ReadingType.ByBtn, CID2 = 0xd6, CmdIndex = CmdIndex.Other });
            }
            readCmdList.Enqueue(new FrameInfo { Adr = Display_addr, GetOrSet = Get_or_Set.Get, Reading_Type = ReadingType.ByBtn, CID2 = 0xce, CmdIndex = CmdIndex.Last });

            // The counters are set before the worker is queued, so ParamsSend starts from this
            // batch's total and a finished count of zero.
            _paramsTotalCount = readCmdList.Count;
            _paramsFinishedCount = 0;

            ThreadPool.QueueUserWorkItem(_ => ParamsSend(readCmdList));
            Thread.Sleep(1);

        }

        /// <summary>
        /// Returns false if any shown parameter box fails CheckInput. The loop does not stop at the
        /// first failure, so CheckInput runs on every field.
        /// </summary>
        bool IsInputRangeOk()
        {
            bool _ok = true;

            for (int i = 1; i <= 54; i++)
            {
                //跳过多组的参数或者2支路不填写得参数
                if ((i >= 47 && i <= 52 && !tableLayoutPanel26.Visible) || (i >= 44 && i <= 46 && !tableLayoutPanel24.Visible)) continue;

                string textBoxName = "parameterText_" + i;
                // A box is checked only if SysParams lists it and the tab page actually contains a
                // control of that name (searched recursively).
                ParamsControlGroup item = SysParams.FindLast(p => p.Param_TextBoxX.Name == textBoxName);
                if (item == null) continue;
                Control[] controls = tabpgParamsSetting.Controls.Find(textBoxName, true);
                if (controls.Length < 1) continue;
                TextBoxX tb = controls[0] as TextBoxX;
                if (!CheckInput(tb, true))
                    _ok = false;
            }
            return _ok;
        }

    }
}
