/*
 * Runs the main window's serial request and reply cycle, with table export and message-box helpers
 * around it. Button handlers call SendCmd_ByBtn, ControllerSendCmd or ParamsSend, which pause
 * monitoring, send frames through PortWrite and resume monitoring in a finally block. PortWrite
 * resets the shared SerialPort_Info and AllBuffer, writes the frame, then polls
 * SerialPort_Info.RecStatus in one of three WaitFinishRec methods. SerialPort_DataReceived runs on
 * the port's thread, builds AllBuffer until a whole frame has arrived and passed its checks, then
 * queues a Model by reading type. Each wait method ends by setting RecStatus to None, which is the
 * state WaitMonitorStop waits for.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DorlaLio.Common;
using SHDaL;
using SH_Entities;
using static SH_Entities.EnumObj;

namespace DorlaLio
{
    public partial class FrmMain : Form
    {
        #region 界面方法
        #region 导出数据
        /// <summary>
        /// The top-10 query only checks that the selected table can be read, and a null result
        /// stops the export. The export itself is done by FrmDataExport, whose OK handler is called
        /// directly, so that form is never shown.
        /// </summary>
        public void ExportRecordDatas()
        {
            if (this.lstTableNames.SelectedIndex < 0)
            {
                this.MsgFrmShowAndClose(ImageName.Warning, Translate.GetText(659.1, "请在上面的列表中选择要导出的表。", null), 600);
                return;
            }
            string tableName = this.lstTableNames.SelectedItem?.ToString() ?? "";
            SH_DbHelper dbHelper = new SH_DbHelper(tableName);
            // Only this DataTable is disposed here. Its rows are not passed to the export form,
            // which gets only the table name.
            DataTable dt = dbHelper.GetData_Top10();
            if (dt == null)
            {
                this.MsgFrmShowAndClose(ImageName.Warning, Translate.GetText(660, "没有可保存的数据。", null), 600);
                return;
            }
            FrmDataExport frm = new FrmDataExport(tableName, this) { StartPosition = FormStartPosition.CenterScreen };
            frm.BtnOK_Click(frm.btnOK, null);
            dt.Dispose();
        }

        public void GetTableNames()
        {
            // The table list may be filled from a worker thread, so the call is re-run on the
            // control's UI thread through Invoke.
            if (this.tabControl1.InvokeRequired)
            {
                this.tabControl1.Invoke(new GetTableNames_CallBack(GetTableNames));
            }
            else
            {
                SH_DbHelper dbHelper = new SH_DbHelper(null);
                List<string> names = dbHelper.GetTableNames();
                lstTableNames.Items.Clear();
                if (names.Count>0)
                {
                    lstTableNames.Items.AddRange(names.ToArray());
                    // The last name in the list is preselected, so ExportRecordDatas can run at
                    // once. When the list is empty nothing is selected, and ExportRecordDatas then
                    // shows its warning.
                    lstTableNames.SelectedIndex = names.Count - 1;
                }
            }
        }
        #endregion

        #region 提示框
        /// <summary>
        /// 弹出文字提示信息
        /// </summary>
        public void MsgFrmShow(ImageName icon, string msg)
        {
            MsgForm.ShowMsg(this, icon, msg);
        }

        /// <summary>
        /// 提示并关闭，线程池调用
        /// </summary>
        /// <param name="img"></param>
        /// <param name="msg"></param>
        public void MsgFrmShowAndCloseByThread(ImageName img, string msg, int timeout = 1900)
        {
            // The box is shown and closed on a pool thread, so the caller does not block for the
            // timeout. The 1 ms sleep only yields so the work item can start.
            ThreadPool.QueueUserWorkItem(x =>
            {
                MsgForm.ShowAndClose(this, img, msg, timeout);
            });
            Thread.Sleep(1);
        }
        /// <summary>
        /// 弹出文字提示信息,并关闭
        /// </summary>
        public void MsgFrmShowAndClose(ImageName icon, string msg, int waitTime = 600)
        {
            // Shows the box and then asks MsgForm to close it after waitTime ms (600 by default).
            MsgFrmShow(icon, msg);
            MsgFrmClose(waitTime);
        }

        /// <summary>
        /// 关闭 提示框
        /// </summary>
        public void MsgFrmClose(int waitTime = 300)
        {
            MsgForm.MsgFrmClose(waitTime);
        }
        #endregion
        #endregion

        #region 协议数据请求接收方法
        public void MonitoringPause()
        {
            // Runs only when monitoring is on and not already paused, so repeated calls are
            // harmless. Resetting both events blocks the display and monitoring loops that wait on
            // them.
            if (IsMonitoringOn && !IsMonitoringPaused)
            {
                Display_PauseEvent.Reset();
                Monitoring_PauseEvent.Reset();
                IsMonitoringPaused = true;
                // Blocks until any monitoring request already in flight has finished and cleared
                // RecStatus, so a button request does not share the port with it.
                WaitMonitorStop();
            }
        }
        public Communication MonitoringStatus
        {
            get
            {
                int okCount = 0;
                int timeOutCount = 0;
                // Checks UiMonitorDic keys 0 to 16 and skips keys that are absent. It stops at the
                // first TimeOut, so a timeout wins. For example, key 0 OK and key 3 TimeOut gives
                // TimeOut, keys that are all OK give OK, and no OK or TimeOut entry gives None.
                for (int i = 0; i <= 16; i++)
                {
                    if (!UiMonitorDic.ContainsKey(i)) continue;
                    MonitorInfo info = UiMonitorDic[i];
                    if (info.CommStatus == Communication.OK)
                    {
                        okCount++;
                    }
                    else if (info.CommStatus == Communication.TimeOut)
                    {
                        timeOutCount++;
                        break;
                    }
                }
                if (timeOutCount > 0) return Communication.TimeOut;
                if (okCount > 0) return Communication.OK;
                return Communication.None;
            }
        }
        public void MonitoringContinue()
        {
            if (IsMonitoringOn && IsMonitoringPaused)
            {
                Monitoring_PauseEvent.Set();
                IsMonitoringPaused = false;
                Display_PauseEvent.Set();
                DateTime TimeEnd = DateTime.Now.AddSeconds(3);
                // After releasing the events, waits up to 3 s for the monitoring loop to actually
                // issue a request and for some address to report a status. Callers therefore
                // return only once monitoring has visibly resumed, or the 3 s has passed.
                while ((this.SerialPort_Info.Reading_Type != ReadingType.Monitoring || MonitoringStatus == Communication.None) && DateTime.Now < TimeEnd)
                {
                    Thread.Sleep(1);
                }
            }
        }
        /// <summary>
        /// True only while monitoring is on and not paused. The receive handler uses it to drop
        /// monitoring frames that arrive during a pause.
        /// </summary>
        bool IsMonitoringRunning { get { return IsMonitoringOn && !IsMonitoringPaused; } }
        /// <summary>
        /// Runs on the serial port's event thread, and each call adds the newly read bytes to
        /// AllBuffer. A frame is processed only after the header length check, the length-field
        /// checksum, the full length, the 0x0D terminator and the CRC have all passed. Any
        /// exception, such as a non-hex length field, is swallowed, so RecStatus stays as it was
        /// and the waiting method times out.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                byte[] buffers = new byte[5000];
                // Reads at most 1024 bytes per event, even though the buffer holds 5000. Larger
                // bursts arrive over several events and are joined in AllBuffer.
                int rLen = this.MySerialPort.Read(buffers, 0, 1024);
                if (rLen < 1) return;
                byte[] tempbytes = new byte[rLen];
                Array.Copy(buffers, 0, tempbytes, 0, rLen);
                // A new frame must begin with 0x7E. A chunk that starts with any other byte while
                // AllBuffer is empty is dropped.
                if (AllBuffer.Length < 1 && tempbytes[0] != 0x7e) return;

                // Copies the old contents out first and then grows AllBuffer to hold them plus the
                // new chunk.
                byte[] OLDbyte = new byte[AllBuffer.Length];
                Array.Copy(AllBuffer, 0, OLDbyte, 0, AllBuffer.Length);

                AllBuffer = new byte[rLen + AllBuffer.Length];
                Array.Copy(OLDbyte, 0, AllBuffer, 0, OLDbyte.Length);
                Array.Copy(tempbytes, 0, AllBuffer, OLDbyte.Length, tempbytes.Length);
                SerialPort_Info.RecBytes = AllBuffer;
                // 18 bytes is the shortest frame handled here, and it is the length with no data.
                // Shorter buffers wait for more bytes.
                if (AllBuffer.Length < 18) return;
                //-------------
                SerialPort_Info.RecBytes = AllBuffer;
                // The four ASCII hex characters at offset 9 form a 16-bit value. Its top nibble is
                // a checksum, and its low 12 bits give the data length.
                ushort lchk_len = ushort.Parse(System.Text.Encoding.ASCII.GetString(AllBuffer, 9, 4), System.Globalization.NumberStyles.HexNumber);
                byte sum4bit = (byte)((lchk_len) >> 12);
                int nibbleSum = ((lchk_len & 0x000f) + ((lchk_len & 0x00f0) >> 4) + ((lchk_len & 0x0f00) >> 8));
                // The checksum is the two's-complement of the sum of the three low nibbles, mod
                // 16. For 0x400C the nibbles sum to 12, and (~12 + 1) & 0x0F = 4, which matches
                // the top nibble 4. For 0x0000 both sides are 0.
                byte lchksum = (byte)((~(nibbleSum % 16) + 1) & 0x0f);
                if (sum4bit != lchksum)
                {
                    SerialPort_Info.Message = "LCHKSUM error";
                    SerialPort_Info.RecStatus = RequestStatus.Error;
                    return;
                }
                //-------------
                SerialPort_Info.RecBytes = AllBuffer;
                // With 0x400C the data length is 12, so the buffer must reach 18 + 12 = 30 bytes
                // before the terminator is checked.
                int dataLen = (lchk_len & 0x0fff);
                if (AllBuffer.Length < 18 + dataLen) return;
                //-------------
                SerialPort_Info.RecBytes = AllBuffer;
                // Waits for more bytes until the last byte received is 0x0D.
                if (AllBuffer[AllBuffer.Length - 1] != 0x0d) return;
                //-------------
                SerialPort_Info.RecBytes = AllBuffer;
                byte[] frame = new byte[AllBuffer.Length];

                Array.Copy(AllBuffer, 0, frame, 0, AllBuffer.Length);
                // The CRC check runs on a copy, so later appends to AllBuffer cannot change the
                // frame being checked.
                bool isCrcOK = FrameSetting.CheckData(frame);
                if (!isCrcOK)
                {
                    SerialPort_Info.Message = "CRC error";
                    SerialPort_Info.RecStatus = RequestStatus.Error;
                    return;
                }

                // The address is the two ASCII hex characters at offset 3. It is compared with the
                // requested address only for RS485, where several devices share the bus.
                byte adr = byte.Parse(System.Text.Encoding.ASCII.GetString(frame, 3, 2), System.Globalization.NumberStyles.HexNumber);
                if (MyCommunicationType == CommunicationType.RS485)
                {
                    bool isOK = adr == SerialPort_Info.Adr;
                    if (!isOK)
                    {
                        SerialPort_Info.Message = "ADDR error";
                        SerialPort_Info.RecStatus = RequestStatus.Error;
                        return;
                    }
                }
                // Cmd and Info come from the request that was sent, not from the reply frame.
                // Queue consumers therefore see which command produced the frame.
                Model model = new Model() { Adr = adr, Cmd = SerialPort_Info.CID2, Info = this.SerialPort_Info.Info_Send, FrameData = frame, OperationType = SerialPort_Info.Reading_Type };

                //---监控数据
                if (SerialPort_Info.Reading_Type == ReadingType.Monitoring)
                {
                    // When a monitoring frame arrives during a pause, it only raises
                    // IsMonitorBytesAllRec. WaitFinishRec_Monitor reads that flag to stop waiting.
                    if (!IsMonitoringRunning)
                    {
                        SerialPort_Info.IsMonitorBytesAllRec = true;
                        return;
                    }

                    lock (ModelQue_Monitoring)
                    {
                        ModelQue_Monitoring.Enqueue(model);
                    }
                }
                else
                {
                    #region  ---PC请求------
                    // Replies to 0x90 go to the history queue and mark the request Success here.
                    // Other button replies go to ModelQue_ByBtn with RecStatus unchanged.
                    if (model.Cmd == 0x90)
                    {//---多包数据
                        lock (ModelQue_History_ByBtn)
                        {
                            ModelQue_History_ByBtn.Enqueue(model);
                            SerialPort_Info.RecStatus = RequestStatus.Success;
                        }
                    }
                    else
                    {
                        lock (ModelQue_ByBtn)
                        {
                            ModelQue_ByBtn.Enqueue(model);
                        }
                    }
                    #endregion
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Tries to reopen the port after a failed request. Any error while opening is ignored.
        /// </summary>
        private void OpenAgain()
        {
            try
            {
                if (!MySerialPort.IsOpen) MySerialPort.Open();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only one request can be in flight at a time, because each call replaces the shared
        /// SerialPort_Info and AllBuffer that the receive handler reads. The method blocks the
        /// calling thread until its wait method returns. Any exception reopens the port and comes
        /// back as an Error result rather than being thrown.
        /// </summary>
        public ResponseInfo PortWrite(FrameInfo frmInfo)
        {

            try
            {
                // Clearing AllBuffer before sending stops bytes left from an earlier exchange from
                // being joined to this reply.
                AllBuffer = new byte[0];
                SerialPort_Info = new FrameInfo();
                // Works on a copy of frmInfo, so changes made by the receive handler to the
                // status, bytes or message do not touch the caller's object.
                SerialPort_Info = (FrameInfo)ObjectCopy.Copy(frmInfo);
                SerialPort_Info.IsMonitorBytesAllRec = false;
                SerialPort_Info.RecStatus = RequestStatus.Reqesting;
                #region  请求数据
                byte[] sendBytes = frmInfo.GetBytes_ForSend("12");
                MySerialPort.Write(sendBytes, 0, sendBytes.Length);
                #endregion

                #region//---显示请求的内容
                string hexStr = "";
                for (int i = 0; i < sendBytes.Length; i++)
                {
                    hexStr += sendBytes[i].ToString("X2") + " ";
                }
                FrameData FrmData = new FrameData()
                {
                    Time_Str = DateTime.Now.ToString("HH:mm:ss.fff"),
                    Direction = "↘",
                    Data_Str = hexStr,
                    Cmd_Hex = frmInfo.CID2.ToString("X2") + "H"
                };
                // The sent frame is shown in the grid as space-separated hex pairs, for example
                // "7E 30 31 ".
                if (IsShowCmd) { MyInvokeSet.RS_ViewRowAdd(this.gridVwSendAndRec, FrmData); }
                #endregion

                #region//接收数据

                ResponseInfo Rspinfo = new ResponseInfo();
                // Monitoring and button reads wait 1500 ms. Button command 0xA1 uses the 1200 ms
                // store wait instead. Any other reading type returns an empty ResponseInfo at
                // once.
                switch (frmInfo.Reading_Type)
                {
                    case ReadingType.Monitoring:
                        Rspinfo = WaitFinishRec_Monitor();
                        break;
                    case ReadingType.ByBtn:
                        Rspinfo = frmInfo.CID2 == 0xA1 ? WaitFinishRec_Store() : WaitFinishRec_Manual();
                        break;
                    default:
                        break;
                }

                #endregion


                #region//---显示接收的内容
                // Only replies that returned some bytes are logged. WaitFinishRec_Store never sets
                // RecFrameBytes, so its replies are not shown.
                if (IsShowCmd && Rspinfo.RecFrameBytes != null && Rspinfo.RecFrameBytes.Length != 0)//---显示接收的内容
                {
                    hexStr = "";
                    for (int i = 0; i < Rspinfo.RecFrameBytes.Length; i++)
                    {
                        hexStr += Rspinfo.RecFrameBytes[i].ToString("X2") + " ";
                    }

                    FrmData = new FrameData()
                    {
                        Time_Str = DateTime.Now.ToString("HH:mm:ss.fff"),
                        Direction = "↗",
                        Data_Str = hexStr,
                        Cmd_Hex = frmInfo.CID2.ToString("X2") + "H"
                    };
                    if (Rspinfo.Result_Status == RequestStatus.Success)
                    {
                        if (string.IsNullOrEmpty(Rspinfo.ResponseMessage))
                        {
                            if (frmInfo.GetOrSet == Get_or_Set.Get)
                            {
                                FrmData.About = Translate.GetText(541, "读取成功", null);
                            }
                            else
                            {
                                FrmData.About = Translate.GetText(651.4, "写入成功", null);
                            }
                        }
                        else
                        {
                            FrmData.About = Rspinfo.ResponseMessage;
                        }
                    }
                    else
                    {
                        // A failed reply with no message is logged with an empty About column.
                        if (string.IsNullOrEmpty(Rspinfo.ResponseMessage))
                        {
                        }
                        else { FrmData.About = Rspinfo.ResponseMessage; }
                    }
                    MyInvokeSet.RS_ViewRowAdd(this.gridVwSendAndRec, FrmData);
                }
                #endregion
                return Rspinfo;
            }
            catch (Exception ex)
            {
                this.OpenAgain();
                return new ResponseInfo() { ResponseMessage = ex.Message, Result_Status = RequestStatus.Error };

            }
        }
        /// <summary>
        /// Returns at once unless a monitoring request is in flight. If it had to wait, it adds 50
        /// ms more before returning.
        /// </summary>
        void WaitMonitorStop()
        {
            bool isRequesting = false;
            while (this.SerialPort_Info.Reading_Type == ReadingType.Monitoring && this.SerialPort_Info.RecStatus != RequestStatus.None)
            {
                isRequesting = true;
                Thread.Sleep(1);
            }
            if (isRequesting) { Thread.Sleep(50); }
        }
        /// <summary>
        /// 接收监控返回值
        /// </summary>
        /// <returns></returns>
        public ResponseInfo WaitFinishRec_Monitor()
        {
            ResponseInfo Rspinfo = new ResponseInfo();
            // Besides the 1500 ms deadline, the loop also stops when another PortWrite changes the
            // reading type. It also stops when a frame arrived during a pause, and in that case
            // RecStatus is still Requesting, so the result is reported as a timeout.
            DateTime TimeEnd = DateTime.Now.AddMilliseconds(1500);
            while (this.SerialPort_Info.Reading_Type == ReadingType.Monitoring && SerialPort_Info.RecStatus == RequestStatus.Reqesting && DateTime.Now < TimeEnd)
            {
                Thread.Sleep(1);
                if (SerialPort_Info.IsMonitorBytesAllRec && IsMonitoringPaused) { break; }
            }

            if (SerialPort_Info.RecStatus == RequestStatus.Reqesting)//----超时
            {
                Rspinfo.RecObj = null;
                Rspinfo.RecFrameBytes = this.SerialPort_Info.RecBytes;//---接收的数据
                Rspinfo.ResponseMessage = Translate.GetText(79, "通讯超时", null);
                Rspinfo.Result_Status = RequestStatus.TimeOut;
            }
            else
            {
                Rspinfo.RecObj = SerialPort_Info.RecObj;//-----接收的对象
                Rspinfo.ResponseMessage = SerialPort_Info.Message;
                Rspinfo.RecFrameBytes = SerialPort_Info.RecBytes;//---接收的数据
                Rspinfo.Result_Status = SerialPort_Info.RecStatus;
            }

            // Setting RecStatus to None marks the request as finished. WaitMonitorStop and
            // MonitoringContinue poll for this.
            lock (SerialPort_Info)
            {
                SerialPort_Info.RecStatus = RequestStatus.None;
            }
            return Rspinfo;
        }
        /// <summary>
        /// 等待手动返回值
        /// </summary>
        /// <returns></returns>
        public ResponseInfo WaitFinishRec_Manual()
        {
            // Same as the monitoring wait, but only the 1500 ms deadline and a change of RecStatus
            // end the loop.
            ResponseInfo Rspinfo = new ResponseInfo();
            DateTime TimeEnd = DateTime.Now.AddMilliseconds(1500);
            while (SerialPort_Info.RecStatus == RequestStatus.Reqesting && DateTime.Now < TimeEnd)
            {
                Thread.Sleep(1);
            }

            if (SerialPort_Info.RecStatus == RequestStatus.Reqesting)//----超时
            {
                Rspinfo.RecObj = null;
                Rspinfo.RecFrameBytes = this.SerialPort_Info.RecBytes;//---接收的数据
                Rspinfo.ResponseMessage = Translate.GetText(79, "通讯超时", null);
                Rspinfo.Result_Status = RequestStatus.TimeOut;
            }
            else
            {
                Rspinfo.RecObj = SerialPort_Info.RecObj;//-----接收的对象
                Rspinfo.RecFrameBytes = this.SerialPort_Info.RecBytes;//---接收的数据
                Rspinfo.ResponseMessage = SerialPort_Info.Message;
                Rspinfo.Result_Status = SerialPort_Info.RecStatus;
            }

            lock (SerialPort_Info)
            {
                SerialPort_Info.RecStatus = RequestStatus.None;
            }
            return Rspinfo;
        }
        /// <summary>
        /// 写入key等待返回值
        /// </summary>
        /// <returns></returns>
        public ResponseInfo WaitFinishRec_Store()
        {
            // The timeout is shorter here, 1200 ms, and any outcome other than Success, a timeout
            // included, is reported as Error. RecObj and RecFrameBytes are not copied.
            ResponseInfo Rspinfo = new ResponseInfo();
            DateTime TimeEnd = DateTime.Now.AddMilliseconds(1200);
            while (SerialPort_Info.RecStatus == RequestStatus.Reqesting && DateTime.Now < TimeEnd)
            {
                Thread.Sleep(1);
            }
            Rspinfo.ResponseMessage = SerialPort_Info.Message;
            Rspinfo.Result_Status = SerialPort_Info.RecStatus == RequestStatus.Success ? RequestStatus.Success : RequestStatus.Error;
            SerialPort_Info.RecStatus = RequestStatus.None;
            return Rspinfo;
        }


        #region 握手协议

        /// <summary>
        /// Builds six reply bytes from the first six bytes of InputCh, so both arrays need at least
        /// six elements. For input {1,2,3,4,5,6} the offset is 3 and the shift is 2, and the output
        /// is {53,54,57,50,56,57}.
        /// </summary>
        private void Comm_Handshake(byte[] InputCh, ref byte[] OutputCh)
        {
            byte ti;
            int tempdata;
            //-------------------------------------------------------------
            int soffset = (InputCh[2] % 3);
            if (soffset == 0) soffset = 3;
            // The shift is 1 to 3, because a remainder of 0 becomes 2. The index given the
            // difference rule below is therefore 2, 3 or 4.
            int NOWRC_DATA = (InputCh[5] % 4);
            if (NOWRC_DATA == 0) NOWRC_DATA = 2;
            for (ti = 0; ti < 6; ti++)
            {
                // At index shift+1 the output is the absolute difference between this byte and its
                // partner. In the example, index 3 gives |4 - 6| = 2.
                if ((NOWRC_DATA + 1) == ti)
                {
                    // A partner index above 5 wraps by subtracting 5, so index 6 maps to 1, not 0.
                    // In the example, index 4 with offset 3 reads index 2.
                    if ((ti + NOWRC_DATA) > 5)
                    {
                        if (InputCh[ti] >= InputCh[ti + NOWRC_DATA - 5])
                        {
                            tempdata = InputCh[ti] - InputCh[ti + NOWRC_DATA - 5];
                        }
                        else
                        {
                            tempdata = InputCh[ti + NOWRC_DATA - 5] - InputCh[ti];
                        }
                    }
                    else
                    {
                        if (InputCh[ti] >= InputCh[ti + NOWRC_DATA])
                        {
                            tempdata = InputCh[ti] - InputCh[ti + NOWRC_DATA];
                        }
                        else
                        {
                            tempdata = InputCh[ti + NOWRC_DATA] - InputCh[ti];
                        }
                    }
                }
                else
                {
                    // Other positions add a partner byte. Even indexes use the offset and odd
                    // indexes use the shift. In the example, index 0 gives 1 + 4 = 5.
                    if (ti % 2 == 0)
                    {
                        if ((ti + soffset) > 5)
                        {
                            tempdata = InputCh[ti] + InputCh[ti + soffset - 5];
                        }
                        else
                        {
                            tempdata = InputCh[ti] + InputCh[ti + soffset];
                        }
                    }
                    else
                    {
                        if ((ti + NOWRC_DATA) > 5)
                        {
                            tempdata = InputCh[ti] + InputCh[ti + NOWRC_DATA - 5];
                        }
                        else
                        {
                            tempdata = InputCh[ti] + InputCh[ti + NOWRC_DATA];
                        }
                    }
                }
                // Results of 35 or less gain 48, so 5 becomes 53. Results above 125 lose 90.
                if (tempdata <= 35)
                {
                    tempdata = tempdata + 48;
                }
                else if (tempdata > 125)
                {
                    tempdata = tempdata - 90;
                }
                // A sum can reach 510, and a result still above 255 after subtracting 90 is
                // truncated by the byte cast.
                OutputCh[ti] = (byte)tempdata;
            }

        }
        #endregion

        #endregion
        #region 控制帧发送
        /// <summary>
        /// Returns at once while history is being read. Otherwise it pauses monitoring, disables
        /// the button and repeats PortWrite until a final result. The finally block restores
        /// monitoring, the message box and the button even when an exception escapes.
        /// </summary>
        private void SendCmd_ByBtn(Button byButton, FrameInfo fi, bool isShowMsg = true)
        {
            if (IsHistoryReading()) return;
            if (MySerialPort.IsOpen)
            {
                bool IsSendStoreCode = false;
                try
                {
                    this.IsBtnRequesting = true;
                    if (isShowMsg) { MsgFrmShow(ImageName.Loading, Translate.GetText(592, "请稍候...", null)); }
                    if (byButton != null) { MyInvokeSet.SetEnabled(byButton, false); }
                    MonitoringPause();
                    ResponseInfo Rspinfo;
                    // Loops only for the two 0xEE/0xE1 handshake commands. The reply's RecObj
                    // feeds Comm_Handshake, and the next pass sends 0xE2 or 0xE3 plus the 6
                    // derived bytes. Every other outcome returns.
                    while (true)
                    {
                        Thread.Sleep(100);
                        Rspinfo = this.PortWrite(fi);

                        //--硬件判断
                        if (fi.CID2 == 0xA1 && byButton == null)
                        {
                            // Time_AutoWrite_times is counted only for 0xA1 sends that come with
                            // no button, and it is set to 200 once such a send succeeds.
                            Time_AutoWrite_times += 1;
                        }


                        switch (Rspinfo.Result_Status)
                        {
                            case RequestStatus.Success://成功
                                //--硬件判断
                                if (fi.CID2 == 0xA1 && byButton == null)
                                {
                                    Time_AutoWrite_times = 200;

                                }
                                if (fi.CID2 == 0x93)
                                {
                                    // After a successful 0x93 the finally block skips
                                    // MonitoringContinue and MsgFrmClose. A pool thread instead
                                    // shows the reply, waits 500 ms and calls SetButtonEvent,
                                    // without blocking this method.
                                    IsSendStoreCode = true;
                                    ThreadPool.QueueUserWorkItem(x =>
                                    {
                                        MsgFrmShow(ImageName.OK, Rspinfo.ResponseMessage);
                                        Thread.Sleep(500);
                                        this.SetButtonEvent();
                                    });
                                    Thread.Sleep(1);
                                    return;
                                }
                                // The new FrameInfo starts with 0xE2 (0xE3 for fd_remove), not
                                // 0xE1. When the next send succeeds these checks fail and the else
                                // branch ends the loop.
                                if (fi.CID2_Name == "fd_off" && fi.CID2 == 0xee && fi.Info_Send[0] == 0xe1)
                                {
                                    // RecObj must be a byte array of at least six bytes, holding
                                    // the device's handshake input.
                                    byte[] handshakeIn = Rspinfo.RecObj as byte[];
                                    byte[] handshakeOut = new byte[6];
                                    Comm_Handshake(handshakeIn, ref handshakeOut);
                                    var Info_Send = new List<byte>() {0xe2 };
                                    Info_Send.AddRange(handshakeOut);
                                    fi = new FrameInfo() { Reading_Type = ReadingType.ByBtn, GetOrSet = Get_or_Set.Set, Info_Send = Info_Send.ToArray(), Adr = Display_addr, CID2 = 0xee };
                                }
                                else if (fi.CID2_Name == "fd_remove" && fi.CID2 == 0xee && fi.Info_Send[0] == 0xe1)
                                {

                                    byte[] handshakeIn = Rspinfo.RecObj as byte[];
                                    byte[] handshakeOut = new byte[6];
                                    Comm_Handshake(handshakeIn, ref handshakeOut);
                                    var Info_Send = new List<byte>() { 0xe3 };
                                    Info_Send.AddRange(handshakeOut);
                                    fi = new FrameInfo() { Reading_Type = ReadingType.ByBtn, GetOrSet = Get_or_Set.Set, Info_Send = Info_Send.ToArray(), Adr = Display_addr, CID2 = 0xee };
                                    //---fd_removeCmd解除设定
                                }
                                else
                                {
                                    // Any other success shows the reply message and ends the loop.
                                    // The finally block then closes the box after 300 ms.
                                    MsgFrmShow(ImageName.OK, Rspinfo.ResponseMessage);
                                    return;
                                }
                                break;
                            // Any status other than Success stops at once. An empty message is
                            // shown as a communication timeout.
                            default://失败
                                MsgFrmShow(ImageName.Warning, string.IsNullOrEmpty(Rspinfo.ResponseMessage) ? Translate.GetText(79, "通讯超时", null) : Rspinfo.ResponseMessage);
                                return;
                        }
                    }
                }
                finally
                {
                    // The button is always re-enabled and IsBtnRequesting always cleared, even on
                    // the 0x93 path.
                    if (!IsSendStoreCode)
                    {
                        MonitoringContinue();
                        MsgFrmClose(300);
                    }
                    if (byButton != null)
                    {
                        MyInvokeSet.SetEnabled(byButton, true);
                    }
                    this.IsBtnRequesting = false;
                }

            }
            else
            {
                MsgFrmShowAndClose(ImageName.Warning, Translate.GetText(30, "请先打开串口", null), 600);
                MyInvokeSet.FormActivate(this);
            }
        }


        /// <summary>
        /// 控制器 发送指令，不包括读取数据的指令
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="adr"></param>
        /// <param name="datas"></param>
        private void ControllerSendCmd(byte cmd, byte adr = 0, byte[] datas = null)
        {
            // Sends a single Set frame with no retry and shows its result. The finally block's
            // MonitoringContinue acts only when monitoring is on and paused, so on the early
            // returns nothing resumes.
            try
            {
                if (IsHistoryReading()) return;
                if (this.MySerialPort.IsOpen)
                {
                    MsgFrmShow(ImageName.Loading, Translate.GetText(592, "正在执行中，请稍候...", null));
                    Thread.Sleep(200);
                    FrameInfo entity = new FrameInfo() { Reading_Type = ReadingType.ByBtn, GetOrSet = Get_or_Set.Set, Info_Send = datas, Adr = adr, CID2 = cmd };
                    // Monitoring is paused only after the message box and a 200 ms wait, right
                    // before the frame is written.
                    MonitoringPause();
                    ResponseInfo rsp = this.PortWrite(entity);
                    MsgFrmShow(rsp.Result_Status == RequestStatus.Success ? ImageName.OK : ImageName.Warning, rsp.ResponseMessage);
                    MsgFrmClose(300);
                }
                else { MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(30, "请先打开串口", null), 1900); }
            }
            finally
            {
                MonitoringContinue();
            }
        }
        #endregion


        #region 参数设定
        /// <summary>
        /// Shows a warning and returns true while history data is being fetched. Every send method
        /// checks this first and then sends nothing.
        /// </summary>
        public bool IsHistoryReading()
        {
            if (IsHistoryGetting)
            {
                this.MsgFrmShowAndClose(ImageName.Warning, Translate.GetText(668, "正在获取历史数据，请稍候...", null), 600);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends the queued frames in order and removes them from the queue. Each frame gets at
        /// most two attempts, 50 ms apart. A second failure shows the message and stops, leaving
        /// the later frames unsent in the queue.
        /// </summary>
        private void ParamsSend(Queue<FrameInfo> sendFmInfos)
        {
            if (IsHistoryReading()) return;
            try
            {
                this.IsBtnRequesting = true;
                if (this.MySerialPort.IsOpen)
                {
                    MsgFrmShow(ImageName.Loading, Translate.GetText(592, "正在执行中，请稍候...", null));
                    MonitoringPause();
                    // The count is taken first because Dequeue shrinks the queue during the loop.
                    int count = sendFmInfos.Count;
                    for (int i = 0; i < count; i++)
                    {
                        var frm = sendFmInfos.Dequeue();
                        int y = 0;
                        ResponseInfo rsp;
                        while (true)
                        {
                            y += 1;
                            rsp = this.PortWrite(frm);
                            if (rsp.Result_Status == RequestStatus.Success) { break; }
                            // The return still runs the finally block, so the MonitoringContinue
                            // just above is called again, and that second call does nothing once
                            // monitoring is no longer paused.
                            if (y > 1)
                            {
                                MsgFrmShow(ImageName.Warning, rsp.ResponseMessage);
                                MonitoringContinue();
                                return;
                            }
                            Thread.Sleep(50);
                        }
                        // The OK icon is shown only after the last frame, and earlier frames keep
                        // the loading icon.
                        MsgFrmShow(i == count - 1 ? ImageName.OK : ImageName.Loading, rsp.ResponseMessage);
                        Thread.Sleep(50);
                    }
                }
                else
                {
                    MsgFrmShowAndClose(ImageName.Warning, Translate.GetText(30, "请先打开串口", null), 600);
                }
            }
            finally
            {
                // Runs on every path that gets past IsHistoryReading, including the closed-port
                // path, so IsBtnRequesting is always cleared.
                MonitoringContinue();
                this.IsBtnRequesting = false;
                MsgFrmClose(300);
            }
        }

        #endregion

        /// <summary>
        /// Draws each tab itself, with the selected tab filled DodgerBlue and white text, and the
        /// others in the control colour with black text.
        /// </summary>
        private void TabControl_Draw(object sender, DrawItemEventArgs e)
        {
            // The vertical alignment is Far when the language name contains "中文" and Center
            // otherwise.
            StringFormat strF = new StringFormat()
            {
                LineAlignment = (Translate.ToolLanguageName ?? "").Contains("中文") ? StringAlignment.Far : StringAlignment.Center,
                Alignment = StringAlignment.Center,
            };
            SolidBrush foreBrush = new SolidBrush(SystemColors.Control);
            SolidBrush foreBrushFont = new SolidBrush(Color.Black);
            Font foreFont = new Font("宋体", 12);//未选中tab字体 
            SolidBrush selectBrush = new SolidBrush(Color.DodgerBlue);
            SolidBrush selectBrushFont = new SolidBrush(Color.White);
            Font selectFont = new Font("宋体", 12);//选中tab字体
            Rectangle tabRect = tabControl1.GetTabRect(e.Index);
            // The tab rectangle is enlarged by one pixel up and right and two pixels in height, so
            // the fill covers the default border.
            tabRect = new Rectangle(tabRect.X, tabRect.Y - 1, tabRect.Width + 1, tabRect.Height + 2);
            string tabName = tabControl1.TabPages[e.Index].Text;
            if (e.Index == tabControl1.SelectedIndex)
            {
                e.Graphics.FillRectangle(selectBrush, tabRect);
                e.Graphics.DrawString(tabName, selectFont, selectBrushFont, tabRect, strF);
            }
            else
            {
                e.Graphics.FillRectangle(foreBrush, tabRect);
                e.Graphics.DrawString(tabName, foreFont, foreBrushFont, tabRect, strF);
            }
            // The brushes, fonts and format are created on each draw call, so they are disposed
            // here to avoid leaking GDI handles.
            strF.Dispose(); foreBrush.Dispose(); foreBrushFont.Dispose(); foreFont.Dispose();
            selectBrush.Dispose(); selectBrushFont.Dispose(); selectFont.Dispose();
        }
    }
}
