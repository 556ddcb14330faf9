/*
 * These form handlers write battery settings and read stored history records from the battery.
 * Each write button checks and encodes its input into a byte payload, wraps it in a FrameInfo
 * marked as a Set to Display_addr with a command code in CID2, and queues SendCmd_ByBtn on a
 * thread-pool thread. History reading starts in button24_Click, which checks a 1-based range and
 * starts GetHistory on its own thread. GetHistory pauses monitoring, disables the history
 * controls, requests one index at a time, takes each reply from ModelQue_History_ByBtn and passes
 * it to DeFrame_History, which decodes the record into a grid row. History_PauseEvent and
 * _isHistoryReRead are shared between the click handler and the reader thread, and
 * DataGridViewAddColumn builds the grid columns those rows fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
using System.Collections.Concurrent;
using SH_Entities;
using DevComponents.DotNetBar.Controls;
using ImageName = SH_Entities.EnumObj.ImageName;
using ReadingType = SH_Entities.EnumObj.ReadingType;
using Get_or_Set = SH_Entities.EnumObj.Get_or_Set;
using LoginType = SH_Entities.EnumObj.LoginType;
using CmdIndex = SH_Entities.EnumObj.CmdIndex;
using HistoryResult = SH_Entities.EnumObj.HistoryResult;
using RequestStatus = SH_Entities.EnumObj.RequestStatus;

namespace DorlaLio
{
    public partial class FrmMain : Form
    {


        #region 窗体事件


        /// <summary>
        /// 设置累计容量
        /// </summary>
        private void button41_Click(object sender, EventArgs e)
        {
            // A click that comes while IsBtnRequesting is set is dropped without a message, so
            // only one button request is in flight at a time.
            if (IsBtnRequesting) { return; }

            //电池组当前剩余容量Uint32
            //电池组的累计容量Uint32
            //电池组的设计额定容量Uint32

            byte[] info_Send = new byte[12];

            // Remaining, total and design capacity are handled the same way: parse, check against
            // the range stored under that key in ProtectParams_RangeDic, divide by ten, then write
            // four bytes, high byte first.
            ulong remainCpy = 0;
            var ProtectRange_RemainCapacity = ProtectParams_RangeDic["RemainCapacity"];
            if (ulong.TryParse(textBox71.Text, out remainCpy))
            {
                // The range is inclusive at both ends. A value outside it shows a warning with the
                // min and max for 1900 ms and returns, so nothing is sent.
                if (remainCpy > ProtectRange_RemainCapacity.max || remainCpy < ProtectRange_RemainCapacity.min)
                {
                    MsgFrmShowAndCloseByThread(ImageName.Warning, String.Format(Translate.GetText(508), ProtectRange_RemainCapacity.min, ProtectRange_RemainCapacity.max), 1900); return;
                }
                else
                {
                    // The division truncates, so the last digit is lost: 12345 becomes 1234, which
                    // is 0x000004D2 and goes out as 00 00 04 D2. Only the low 32 bits of the
                    // quotient reach the frame.
                    remainCpy /= 10;
                    info_Send[0] = (byte)(remainCpy >> 24);
                    info_Send[1] = (byte)(remainCpy >> 16);
                    info_Send[2] = (byte)(remainCpy >> 8);
                    info_Send[3] = (byte)remainCpy;
                }
            }
            else
            {
                // Text that ulong.TryParse rejects, such as an empty box, a minus sign or letters,
                // gets the same range warning as an out-of-range number.
                MsgFrmShowAndCloseByThread(ImageName.Warning, String.Format(Translate.GetText(508), ProtectRange_RemainCapacity.min, ProtectRange_RemainCapacity.max), 1900);
                return;
            }


            // Total capacity fills payload bytes 4 to 7, with the same range check, division by
            // ten and high-byte-first order as the remaining capacity.
            ulong totalCpy = 0;
            var ProtectRange_TotalCapacity = ProtectParams_RangeDic["TotalCapacity"];
            if (UInt64.TryParse(textBox70.Text, out totalCpy))
            {
                if (totalCpy > ProtectRange_TotalCapacity.max || totalCpy < ProtectRange_TotalCapacity.min)
                {
                    MsgFrmShowAndCloseByThread(ImageName.Warning, String.Format(Translate.GetText(507), ProtectRange_TotalCapacity.min, ProtectRange_TotalCapacity.max), 1900);
                    return;
                }
                else
                {
                    totalCpy /= 10;
                    info_Send[4] = (byte)(totalCpy >> 24);
                    info_Send[5] = (byte)(totalCpy >> 16);
                    info_Send[6] = (byte)(totalCpy >> 8);
                    info_Send[7] = (byte)totalCpy;
                }
            }
            else
            {
                MsgFrmShowAndCloseByThread(ImageName.Warning, String.Format(Translate.GetText(507), ProtectRange_TotalCapacity.min, ProtectRange_TotalCapacity.max), 1900);
                return;
            }

            // Design capacity fills the last four payload bytes, 8 to 11.
            ulong designCpy = 0;
            var ProtectRange_DesignCapacity = ProtectParams_RangeDic["DesignCapacity"];
            if (UInt64.TryParse(textBox8.Text, out designCpy))
            {
                if (designCpy > ProtectRange_DesignCapacity.max || designCpy < ProtectRange_DesignCapacity.min)
                {
                    MsgFrmShowAndCloseByThread(ImageName.Warning, String.Format(Translate.GetText(509), ProtectRange_DesignCapacity.min, ProtectRange_DesignCapacity.max), 1900);
                    return;
                }
                else
                {
                    designCpy /= 10;
                    info_Send[8] = (byte)(designCpy >> 24);
                    info_Send[9] = (byte)(designCpy >> 16);
                    info_Send[10] = (byte)(designCpy >> 8);
                    info_Send[11] = (byte)designCpy;
                }
            }
            else
            {
                MsgFrmShowAndCloseByThread(ImageName.Warning, String.Format(Translate.GetText(509), ProtectRange_DesignCapacity.min, ProtectRange_DesignCapacity.max), 1900);
                return;
            }


            // The payload order is remaining, total, then design capacity, 12 bytes in all. It is
            // built only when all three inputs pass; any failure returns before this point.
            FrameInfo fmInfo = new FrameInfo()
            {
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = info_Send,
                Adr = Display_addr,
                CID2 = 150,
            };
            // The send runs on a pool thread, so the UI thread does not wait on the serial
            // exchange. The clicked button is passed along to SendCmd_ByBtn.
            ThreadPool.QueueUserWorkItem(o => SendCmd_ByBtn((Button)sender, fmInfo, true));

            Thread.Sleep(1);
        }

        /// <summary>
        /// 写电池编号
        /// </summary>
        private void button47_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) { return; }

            //电池编号
            ushort batteryNo = 0;
            // The number must parse as 0 to 65535 and is sent as two bytes, high byte first: 258
            // goes out as 01 02.
            if (UInt16.TryParse(textBox1.Text, out batteryNo))
            {
                byte[] info_Send = new byte[] { (byte)((batteryNo >> 8)), (byte)(batteryNo) };

                FrameInfo fmInfo = new FrameInfo()
                {
                    Reading_Type = ReadingType.ByBtn,
                    GetOrSet = Get_or_Set.Set,
                    Info_Send = info_Send,
                    Adr = Display_addr,
                    CID2 = 172,
                };
                ThreadPool.QueueUserWorkItem(o => SendCmd_ByBtn((Button)sender, fmInfo, true));

                Thread.Sleep(1);
            }
            else
            {
                // A bad number is reported through MyInvokeSet.MessageBox with text 506 instead of
                // the timed warning, and the form is then brought back to the front.
                MyInvokeSet.MessageBox(this, Translate.GetText(506), null);
                MyInvokeSet.FormActivate(this);
            }


        }

        /// <summary>
        /// 写条形码
        /// </summary>
        private void button48_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) { return; }

            // The bar code must be 1 to 30 characters long. A shorter one is padded on the right
            // with spaces to exactly 30, so the ASCII payload is always 30 bytes; Encoding.ASCII
            // writes '?' for any character outside ASCII, which keeps the length at one byte per
            // character.
            string snCode = textBox77.Text;
            if (snCode == "")
            {
                MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(504), 1900); return;
            }
            else if (snCode.Length > 30)
            {
                MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(505), 1900); return;
            }
            else
            {
                if (snCode.Length < 30)
                {
                    snCode = snCode.PadRight(30, ' ');
                }

                // Monitoring must already be on. This check comes after the length checks, so a
                // bad length is reported first.
                if (!IsMonitoringOn)
                {
                    MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(670, "请先打开监控。"), 1900); return;
                }
                else
                {
                    // The padded code and the text of lblVersion are passed to IsSnExist. When it
                    // returns true the code is refused and no frame goes out.
                    SHDaL.SH_DbHelper dh = new SHDaL.SH_DbHelper(null);
                    string version = this.lblVersion.Text;
                    if (dh.IsSnExist(snCode, version))
                    {
                        MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(669, "条形码已经被使用过。"), 1900);
                        return;
                    }
                    else
                    {
                        // The padded 30-character string becomes 30 bytes.
                        byte[] info_Send = Encoding.ASCII.GetBytes(snCode);

                        FrameInfo fmInfo = new FrameInfo()
                        {
                            Reading_Type = ReadingType.ByBtn,
                            GetOrSet = Get_or_Set.Set,
                            Info_Send = info_Send,
                            Adr = Display_addr,
                            CID2 = 178,
                            Message = snCode//此处特殊处理，不同于其他地方用Message保存发送的数据
                        };
                        ThreadPool.QueueUserWorkItem(o => SendCmd_ByBtn((Button)sender, fmInfo, true));

                        Thread.Sleep(1);
                    }
                }
            }
        }

        /// <summary>
        /// 设置Pack ID
        /// </summary>
        private void BtnPackSn_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) { return; }

            // The Pack ID follows the bar-code rules, but the limit is _packSnLength, padding
            // happens while the payload is built, and there is no monitoring or database check.
            string snCode = txtPackSN.Text;
            if (snCode == "")
            {
                MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(504), 1900); return;
            }
            // A code exactly _packSnLength characters long is sent without padding; a longer one
            // is refused with text 505.
            if (snCode.Length > _packSnLength)
            {
                MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(505), 1900); return;
            }
            FrameInfo fmInfo = new FrameInfo()
            {
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = Encoding.ASCII.GetBytes(snCode.PadRight(_packSnLength, ' ')),
                Adr = Display_addr,
                CID2 = 0xB3
            };
            ThreadPool.QueueUserWorkItem(o => SendCmd_ByBtn((Button)sender, fmInfo, true));
            Thread.Sleep(1);
        }

        /// <summary>
        /// Only clears the bar-code box; nothing is sent.
        /// </summary>
        private void BtnBmsSnClear_Click(object sender, EventArgs e)
        {
            textBox77.Text = "";
        }

        /// <summary>
        /// Only clears the Pack ID box; nothing is sent.
        /// </summary>
        private void BtnPkSnClear_Click(object sender, EventArgs e)
        {
            txtPackSN.Text = "";
        }

        /// <summary>
        /// 激活
        /// </summary>
        private void button36_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) { return; }

            // The payload is two zero bytes. Only the command code 155 tells this request apart
            // from the two handlers that follow.
            byte[] info_Send = new byte[2];

            FrameInfo fmInfo = new FrameInfo()
            {
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = info_Send,
                Adr = Display_addr,
                CID2 = 155,
            };
            ThreadPool.QueueUserWorkItem(o => SendCmd_ByBtn((Button)sender, fmInfo, true));

            Thread.Sleep(1);
        }

        /// <summary>
        /// 设置
        /// </summary>
        private void button39_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) { return; }

            // The payload is two zero bytes, sent with command code 153.
            byte[] info_Send = new byte[2];

            FrameInfo fmInfo = new FrameInfo()
            {
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = info_Send,
                Adr = Display_addr,
                CID2 = 153,
            };
            ThreadPool.QueueUserWorkItem(o => SendCmd_ByBtn((Button)sender, fmInfo, true));

            Thread.Sleep(1);
        }

        /// <summary>
        /// 清除
        /// </summary>
        private void button40_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) { return; }

            // The payload is two zero bytes, sent with command code 154.
            byte[] info_Send = new byte[2];

            FrameInfo fmInfo = new FrameInfo()
            {
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = info_Send,
                Adr = Display_addr,
                CID2 = 154,
            };
            ThreadPool.QueueUserWorkItem(o => SendCmd_ByBtn((Button)sender, fmInfo, true));

            Thread.Sleep(1);
        }

        /// <summary>
        /// Switches the history controls together and is called from the reader thread, which is
        /// why every change goes through MyInvokeSet. button13 always takes the opposite state, so
        /// it is usable only while a read is running.
        /// </summary>
        private void SetGroupBox15Enabled(bool bl)
        {
            MyInvokeSet.SetEnabled(button4, bl);
            MyInvokeSet.SetEnabled(button12, bl);
            MyInvokeSet.SetEnabled(button24, bl);
            MyInvokeSet.SetEnabled(button26, bl);
            // button27 also stays disabled for a user whose UserType is LoginType.生产工程师, even when
            // everything else is enabled.
            MyInvokeSet.SetEnabled(button27, bl && UserType != LoginType.生产工程师);
            MyInvokeSet.SetEnabled(textBox11, bl);
            MyInvokeSet.SetEnabled(button14, bl);
            MyInvokeSet.SetEnabled(button15, bl);
            MyInvokeSet.SetEnabled(textBox12, bl);
            MyInvokeSet.SetEnabled(button16, bl);
            MyInvokeSet.SetEnabled(button17, bl);
            MyInvokeSet.SetEnabled(button18, bl);
            MyInvokeSet.SetEnabled(button19, bl);
            MyInvokeSet.SetEnabled(button13, !bl);
            // button13's text is set from key 596 while the other controls are disabled and from
            // key 597 when they are enabled again.
            if (!bl)
            {
                Translate.GetText(596, "暂停", button13);
            }
            else
            {
                Translate.GetText(597, "继续", button13);
            }
        }


        /// <summary>
        /// 读取
        /// </summary>
        private void button24_Click(object sender, EventArgs e)
        {
            //保证开始结束正确性
            ushort from = 0;
            // Because of the short-circuit &&, 'to' is not parsed when 'from' fails and stays 0.
            // Either failure, or a value of 0, leads to the range warning.
            ushort to = 0;
            bool isInputOk = UInt16.TryParse(txtStoreBegin.Text, out from) && UInt16.TryParse(txtStoreEnd.Text, out to);
            bool fromOk = from >= 1 && !(from > UInt16.MaxValue);
            bool toOk = to >= 1 && !(to > UInt16.MaxValue);
            // Both bounds must parse and be at least 1; only then does the order check below run.
            bool rangeOk = isInputOk & fromOk & toOk;
            if (!rangeOk)
            {
                string message = String.Format(Translate.GetText(651, "范围值必须1~65535"), 1, UInt16.MaxValue);
                MsgFrmShowAndCloseByThread(ImageName.Warning, message, 1900);
                return;
            }

            // An end below the start is refused with text 651.1. Equal bounds are allowed and read
            // a single record.
            if (to < from)
            {
                string message = String.Format(Translate.GetText(651.1, "范围值必须1~65535"), 1, UInt16.MaxValue);
                MsgFrmShowAndCloseByThread(ImageName.Warning, message, 1900);
                return;
            }

            // The input is 1-based but the indices sent are 0-based: entering 1 to 10 requests
            // indices 0 to 9. The largest input, 65535, becomes 65534, so the ushort counter in
            // GetHistory can step past 'to' without wrapping.
            to = (ushort)(to - 1);
            from = (ushort)(from - 1);


            // Reading needs an open serial port. Rows from any earlier read are cleared before the
            // new one starts.
            if (MySerialPort.IsOpen)
            {
                dataGridView1.Rows.Clear();

                // A paused read is still blocked in GetHistory. The flag and the event make it
                // leave its loop, and the sleep gives it time to exit before a second reader
                // starts.
                if (_isHistoryPaused)
                {
                    _isHistoryReRead = true;//为了继续
                    History_PauseEvent.Set();
                    _isHistoryPaused = false;
                    Thread.Sleep(400);//给时间用于退出
                }

                // The reader gets its own thread and takes the already-shifted bounds.
                new Thread(o => GetHistory(from, to)).Start();
            }
            else
            {
                MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(30, "请先打开串口"), 1900);
                MyInvokeSet.FormActivate(this);
            }
        }

        #endregion


        #region 历史事件

        /// <summary>
        /// Reads the records from 'from' to 'to' one request at a time on a background thread. Each
        /// reply fills one grid row, and the read ends on success, on a no-more-data answer, or
        /// after repeated failures.
        /// </summary>
        private void GetHistory(ushort from, ushort to)
        {
            // The finally clears IsHistoryGetting and resumes monitoring on every way out,
            // including the early returns inside the loop.
            try
            {
                IsHistoryGetting = true;
                SetGroupBox15Enabled(false);

                // Polling is paused so its frames do not share the port with the history requests.
                // It is resumed only in the finally.
                MonitoringPause();

                // errCount counts consecutive failures of both kinds, failed sends and failed
                // decodes, and goes back to zero after any good record.
                int errCount = 0;
                ushort i = from;
                while (i <= to)
                {
                    // The loop blocks here between records while History_PauseEvent is
                    // unsignalled; this is where a paused read waits.
                    History_PauseEvent.WaitOne();
                    // Set by button24_Click to end a paused read. The flag is cleared and the loop
                    // is left with i still within range, so the success message after the loop
                    // does not show.
                    if (_isHistoryReRead)
                    {
                        _isHistoryReRead = false;
                        break;
                    }

                    byte[] info_Send = new byte[2];

                    // The 0-based index goes out as two bytes, high byte first: index 300 is sent
                    // as 01 2C.
                    info_Send[0] = (byte)((i) >> 8);
                    info_Send[1] = (byte)(i);

                    FrameInfo fmInfo = new FrameInfo()
                    {
                        Reading_Type = ReadingType.ByBtn,
                        GetOrSet = Get_or_Set.Get,
                        Info_Send = info_Send,
                        Adr = Display_addr,
                        CID2 = 144,//读取历史
                    };
                    // The first index is marked First, the last index Last and every other index
                    // Other. When from equals to, First wins and no request is marked Last.
                    if (i == from)
                    {
                        fmInfo.CmdIndex = CmdIndex.First;
                    }
                    else if (i == to)
                    {
                        fmInfo.CmdIndex = CmdIndex.Last;
                    }
                    else
                    {
                        fmInfo.CmdIndex = CmdIndex.Other;
                    }


                    // The queue is emptied before each request, so that a reply left over from an
                    // earlier index is not decoded as this one.
                    lock (ModelQue_History_ByBtn)
                    {
                        ModelQue_History_ByBtn.Clear();
                    }

                    // The reply is taken from ModelQue_History_ByBtn only when PortWrite reports
                    // Success; any other status takes the retry path further down.
                    var result = PortWrite(fmInfo);
                    if (result.Result_Status == RequestStatus.Success)
                    {
                        //读处理
                        HistoryResult dataReadResult = HistoryResult.None;
                        // If the queue is empty the result stays None, which falls into the
                        // failure branch and skips the index like a bad decode.
                        if (ModelQue_History_ByBtn.Count > 0)
                        {
                            lock (ModelQue_History_ByBtn)
                            {
                                Model model = ModelQue_History_ByBtn.Dequeue();
                                dataReadResult = DeFrame_History(model);
                            }
                        }

                        //看Result读取成功没
                        if (dataReadResult == HistoryResult.Ok)
                        {
                            // A good record resets the failure count and moves on to the next
                            // index.
                            errCount = 0;
                            i++;
                        }
                        else if (dataReadResult == HistoryResult.NoMore)
                        {
                            // NoMore ends the read early: the controls are enabled again, text 502
                            // is shown, and the finally resumes monitoring.
                            this.SetGroupBox15Enabled(true);

                            MyInvokeSet.MessageBox(this, Translate.GetText(502, "没有更多数据"), null);
                            MyInvokeSet.FormActivate(this);

                            return;
                        }
                        else
                        {
                            // A bad record is skipped, not retried. The first four consecutive
                            // failures each move on to the next index; the fifth ends the read
                            // with text 502 followed by "!".
                            errCount++;
                            if (errCount < 5)
                            {
                                i++;
                            }
                            else
                            {
                                this.SetGroupBox15Enabled(true);

                                MyInvokeSet.MessageBox(this, Translate.GetText(502, "没有更多数据") + "!", null);
                                MyInvokeSet.FormActivate(this);

                                return;
                            }
                        }
                    }
                    else
                    {
                        // After a failed send i is not advanced, so the same index is requested
                        // again. Because errCount is shared, two bad decodes followed by two
                        // failed sends already reach 4 and end the read with the timeout text 79.
                        errCount++;
                        if (errCount > 3)
                        {
                            errCount = 0;

                            this.SetGroupBox15Enabled(true);
                            Application.DoEvents();

                            MyInvokeSet.MessageBox(this, Translate.GetText(79, "通讯超时"), null);
                            MyInvokeSet.FormActivate(this);

                            return;
                        }
                    }

                    //查询间隔
                    Thread.Sleep(100);
                }

                // Reached with i past 'to' only when every index was handled; after a break for a
                // re-read, no success message is shown and the controls are left disabled.
                if (i > to)
                {
                    string showMess = Translate.GetText(541, "读取成功");

                    this.SetGroupBox15Enabled(true);
                    MsgFrmShowAndCloseByThread(ImageName.OK, showMess, 1900);
                }
            }
            finally
            {
                IsHistoryGetting = false;
                MonitoringContinue();
            }
        }


        /// <summary>
        /// 解析帧
        /// </summary>
        private HistoryResult DeFrame_History(Model entity)
        {
            //找到有意义帧
            if (entity.Cmd == 144)
            {
                // FrameData is ASCII hex text. The two characters at offset 7 are parsed as a hex
                // return code, and only "00" goes on to decoding; any other code, or a Cmd other
                // than 144, gives Faild.
                byte rtn = Byte.Parse(Encoding.ASCII.GetString(entity.FrameData, 7, 2), System.Globalization.NumberStyles.HexNumber);
                if (rtn == 0)
                {
                    try
                    {
                        // The record is the text from offset 13 up to the last 5 characters, that
                        // is length minus 18. Each pair of hex digits becomes one byte, so "0A1F"
                        // gives 0x0A and 0x1F; with an odd count the last digit is dropped.
                        string info = Encoding.ASCII.GetString(entity.FrameData, 13, entity.FrameData.Length - 18);
                        byte[] info_bytes = new byte[info.Length / 2];
                        for (int k = 0; k < info.Length / 2; k++)
                        {
                            info_bytes[k] = Byte.Parse(info.Substring(2 * k, 2), System.Globalization.NumberStyles.HexNumber);
                        }

                        // A reply with no record bytes means the battery has nothing stored at
                        // that index. This is the only case that returns NoMore and stops
                        // GetHistory.
                        if (info_bytes.Length > 0)
                        {
                            ///年月日时分秒
                            int infoIndex = 0;
                            // The six time bytes are year, month, day, hour, minute and second.
                            // The year is the byte plus 2000, and each other field is padded to
                            // two digits, so 5 is shown as "05".
                            string dt = String.Format("{0}-{1}-{2} {3}:{4}:{5}", (info_bytes[infoIndex++] + 2000),
                                info_bytes[infoIndex++].ToString().PadLeft(2, '0'), info_bytes[infoIndex++].ToString().PadLeft(2, '0'),
                                info_bytes[infoIndex++].ToString().PadLeft(2, '0'), info_bytes[infoIndex++].ToString().PadLeft(2, '0'),
                                info_bytes[infoIndex++].ToString().PadLeft(2, '0'));

                            ///电压


                            int cellCount = info_bytes[infoIndex++];
                            // A count byte is followed by that many two-byte voltages, high byte
                            // first: 0C E4 gives 3300. The highest and lowest are tracked while
                            // reading.
                            List<ushort> cellVolt_List = new List<ushort>();

                            // With a count of zero, the highest stays 0 and the lowest stays
                            // 65535, and these values are passed on to the grid.
                            ushort cellVoltMax = 0;
                            ushort cellVoltMin = UInt16.MaxValue;
                            for (int j = 0; j < cellCount; j++)
                            {
                                try
                                {
                                    // A cell voltage that runs past the end of the buffer is
                                    // dropped without a word, and the loop goes on; the temperature,
                                    // current and capacity reads below have no such guard, so a
                                    // short record throws there and returns Faild.
                                    ushort item_CellVolt = (ushort)((info_bytes[infoIndex++] << 8) + (info_bytes[infoIndex++]));
                                    cellVolt_List.Add(item_CellVolt);
                                    if (item_CellVolt > cellVoltMax) { cellVoltMax = item_CellVolt; }
                                    if (item_CellVolt < cellVoltMin) { cellVoltMin = item_CellVolt; }
                                }
                                catch { }
                            }


                            ///温度
                            int temperatureCount = info_bytes[infoIndex++];
                            // A count byte is followed by that many two-byte temperatures.
                            List<ushort> temperature_List = new List<ushort>();
                            for (int j = 0; j < temperatureCount; j++)
                            {
                                // Each temperature is two bytes, high byte first, with no scaling
                                // at this point.
                                ushort item_Temperature = (ushort)((info_bytes[infoIndex++] << 8) + (info_bytes[infoIndex++]));
                                temperature_List.Add(item_Temperature);
                            }

                            ///电流
                            double ele = ((info_bytes[infoIndex++] << 24) + (info_bytes[infoIndex++] << 16) + (info_bytes[infoIndex++] << 8) + (info_bytes[infoIndex++])) * 10d;
                            // The current is four bytes, high byte first, added up as an int, so a
                            // set top bit makes it negative. It is then multiplied by 10 and by
                            // 0.001, which is a net division by 100: 00 00 01 F4 gives 500, 5000,
                            // then 5.0, and FF FF FF 9C gives -100, -1000, then -1.0.
                            double ele_Round = Math.Round(ele * 0.001, 3);

                            ///总电压
                            double tolV = (UInt32)((info_bytes[infoIndex++] << 24) + (info_bytes[infoIndex++] << 16) + (info_bytes[infoIndex++] << 8) + (info_bytes[infoIndex++]));
                            // The cast to UInt32 reads the four voltage bytes as unsigned, and the
                            // result is scaled by 0.001 and rounded to three places: 00 00 CF 08
                            // gives 53000, then 53.0.
                            double tolV_Round = Math.Round(tolV * 0.001, 3);

                            ///剩余容量
                            ulong resCpy = (ulong)(((info_bytes[infoIndex++] << 24) + (info_bytes[infoIndex++] << 16) + (info_bytes[infoIndex++] << 8) + (info_bytes[infoIndex++])) * 10);
                            ///满充容量
                            ulong fullCpy = (ulong)(((info_bytes[infoIndex++] << 24) + (info_bytes[infoIndex++] << 16) + (info_bytes[infoIndex++] << 8) + (info_bytes[infoIndex++])) * 10);

                            ///告警
                            byte statusByte1 = info_bytes[infoIndex++];
                            // The two capacities above are four bytes each multiplied by ten,
                            // which undoes the division in button41_Click: 00 00 13 88 gives 5000,
                            // then 50000. Five status bytes follow them.
                            byte statusByte2 = info_bytes[infoIndex++];
                            byte statusByte3 = info_bytes[infoIndex++];
                            byte statusByte4 = info_bytes[infoIndex++];
                            byte statusByte5 = info_bytes[infoIndex++];



                            ///保护
                            string protectStr = "";
                            // Each set bit appends its translated text and a comma. Status bytes 1
                            // and 2 go to protections, byte 3 to failures, and bytes 4 and 5 to
                            // warnings.
                            string failureStr = "";
                            string warningStr = "";
                            #region 解析每个BIT
                            ///保护状态一字节
                            if ((statusByte1 & 0X01) == 0X01)
                            {
                                protectStr += Translate.GetText(152, null) + ",";
                            }
                            if ((statusByte1 & 0X02) == 0X02)
                            {
                                protectStr += Translate.GetText(153, null) + ",";
                            }
                            if ((statusByte1 & 0X04) == 0X04)
                            {
                                protectStr += Translate.GetText(154, null) + ",";
                            }
                            if ((statusByte1 & 0X08) == 0X08)
                            {
                                protectStr += Translate.GetText(155, null) + ",";
                            }
                            if ((statusByte1 & 0X10) == 0X10)
                            {
                                protectStr += Translate.GetText(156, null) + ",";
                            }
                            if ((statusByte1 & 0X20) == 0X20)
                            {
                                protectStr += Translate.GetText(157, null) + ",";
                            }
                            if ((statusByte1 & 0X40) == 0X40)
                            {
                                protectStr += Translate.GetText(158, null) + ",";
                            }
                            if ((statusByte1 & 0X80) == 0X80)
                            {
                                protectStr += Translate.GetText(158.1, null) + ",";
                            }

                            ///保护状态二字节
                            if ((statusByte2 & 0X01) == 0X01)
                            {
                                protectStr += Translate.GetText(171.5, null) + ",";
                            }
                            if ((statusByte2 & 0X02) == 0X02)
                            {
                                protectStr += Translate.GetText(171.4, null) + ",";
                            }
                            if ((statusByte2 & 0X04) == 0X04)
                            {
                                protectStr += Translate.GetText(171.3, null) + ",";
                            }
                            if ((statusByte2 & 0X08) == 0X08)
                            {
                                protectStr += Translate.GetText(171.2, null) + ",";
                            }
                            if ((statusByte2 & 0X10) == 0X10)
                            {
                                protectStr += Translate.GetText(171.1, null) + ",";
                            }
                            if ((statusByte2 & 0X20) == 0X20)
                            {
                                protectStr += Translate.GetText(172, null) + ",";
                            }
                            if ((statusByte2 & 0X40) == 0X40)
                            {
                                protectStr += Translate.GetText(173, null) + ",";
                            }
                            if ((statusByte2 & 0X80) == 0X80)
                            {
                                protectStr += Translate.GetText(173.1, null) + ",";
                            }


                            ///第三字节
                            if ((statusByte3 & 0X01) == 0X01)
                            {
                                // The third status byte is tested at 0x01, 0x02, 0x04, 0x10, 0x20,
                                // 0x40 and 0x80 only; bit 0x08 adds no text.
                                failureStr += Translate.GetText(165, null) + ",";
                            }
                            if ((statusByte3 & 0X02) == 0X02)
                            {
                                failureStr += Translate.GetText(166, null) + ",";
                            }
                            if ((statusByte3 & 0X04) == 0X04)
                            {
                                failureStr += Translate.GetText(167, null) + ",";
                            }
                            if ((statusByte3 & 0X10) == 0X10)
                            {
                                failureStr += Translate.GetText(168, null) + ",";
                            }
                            if ((statusByte3 & 0X20) == 0X20)
                            {
                                failureStr += Translate.GetText(169, null) + ",";
                            }
                            if ((statusByte3 & 0X40) == 0X40)
                            {
                                failureStr += Translate.GetText(170, null) + ",";
                            }
                            if ((statusByte3 & 0X80) == 0X80)
                            {
                                failureStr += Translate.GetText(171, null) + ",";
                            }

                            ///第四字节
                            if ((statusByte4 & 0X01) == 0X01)
                            {
                                warningStr += Translate.GetText(159, null) + ",";
                            }
                            if ((statusByte4 & 0X02) == 0X02)
                            {
                                warningStr += Translate.GetText(160, null) + ",";
                            }
                            if ((statusByte4 & 0X04) == 0X04)
                            {
                                warningStr += Translate.GetText(161, null) + ",";
                            }
                            if ((statusByte4 & 0X08) == 0X08)
                            {
                                warningStr += Translate.GetText(162, null) + ",";
                            }
                            if ((statusByte4 & 0X10) == 0X10)
                            {
                                warningStr += Translate.GetText(164, null) + ",";
                            }
                            if ((statusByte4 & 0X20) == 0X20)
                            {
                                warningStr += Translate.GetText(164.1, null) + ",";
                            }
                            if ((statusByte4 & 0X40) == 0X40)
                            {
                                warningStr += Translate.GetText(164.2, null) + ",";
                            }
                            if ((statusByte4 & 0X80) == 0X80)
                            {
                                warningStr += Translate.GetText(164.3, null) + ",";
                            }

                            ///第五字节
                            if ((statusByte5 & 0X01) == 0X01)
                            {
                                warningStr += Translate.GetText(164.5, null) + ",";
                            }
                            if ((statusByte5 & 0X02) == 0X02)
                            {
                                warningStr += Translate.GetText(164.6, null) + ",";
                            }
                            if ((statusByte5 & 0X04) == 0X04)
                            {
                                warningStr += Translate.GetText(164.7, null) + ",";
                            }
                            if ((statusByte5 & 0X08) == 0X08)
                            {
                                warningStr += Translate.GetText(164.8, null) + ",";
                            }
                            if ((statusByte5 & 0X10) == 0X10)
                            {
                                warningStr += Translate.GetText(164.9, null) + ",";
                            }
                            if ((statusByte5 & 0X20) == 0X20)
                            {
                                warningStr += Translate.GetText(164.11, null) + ",";
                            }
                            if ((statusByte5 & 0X40) == 0X40)
                            {
                                warningStr += Translate.GetText(164.12, null) + ",";
                            }
                            if ((statusByte5 & 0X80) == 0X80)
                            {
                                warningStr += Translate.GetText(164.13, null) + ",";
                            }
                            #endregion

                            // Doubled commas are merged and the trailing comma is trimmed, so
                            // "A,,B," becomes "A,B".
                            if (!string.IsNullOrEmpty(protectStr))
                            {
                                protectStr = protectStr.Replace(",,", ",").TrimEnd(new char[] { ',' });
                            }
                            if (!string.IsNullOrEmpty(failureStr))
                            {
                                failureStr = failureStr.Replace(",,", ",").TrimEnd(new char[] { ',' });
                            }
                            if (!string.IsNullOrEmpty(warningStr))
                            {
                                warningStr = warningStr.Replace(",,", ",").TrimEnd(new char[] { ',' });
                            }

                            // A list with no set bits shows text 74 instead of an empty cell.
                            if (String.IsNullOrEmpty(protectStr)) protectStr = Translate.GetText(74, "无");
                            if (String.IsNullOrEmpty(failureStr)) failureStr = Translate.GetText(74, "无");
                            if (String.IsNullOrEmpty(warningStr)) warningStr = Translate.GetText(74, "无");

                            // SetDataGridView receives the decoded record in this argument order
                            // and turns it into one grid row; the record counts as Ok only after
                            // this call returns.
                            this.SetDataGridView(dt, cellVolt_List, cellVoltMax, cellVoltMin, temperature_List, ele_Round, tolV_Round
                                , resCpy, fullCpy, protectStr, failureStr, warningStr);

                            return HistoryResult.Ok;
                        }
                        else
                        {
                            return HistoryResult.NoMore;
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception in decoding, such as a short record that runs past the
                        // buffer in the temperature, current or capacity reads, or a pair that is
                        // not valid hex, becomes Faild; GetHistory counts it as a failure and
                        // skips that index.
                        return HistoryResult.Faild;
                    }
                }
                else
                {
                    return HistoryResult.Faild;
                }
            }
            else
            {
                return HistoryResult.Faild;
            }
        }


        /// <summary>
        /// Builds the history grid columns in this order: ten fixed columns, then 16 cell-voltage
        /// columns, then tempCount temperature columns. Each column's Tag holds its translation
        /// key.
        /// </summary>
        private void DataGridViewAddColumn(int tempCount)
        {
            // i numbers the column names. The first ten are named "column" plus i and all later
            // ones "colunm" plus i, so a lookup by Name must use the exact spelling.
            int i = 1;

            TranslateModel model = null;

            ///时间
            {
                model = Translate.GetModel_ByKey(121, "时间");
                DataGridViewTextBoxColumn DataColumn = new DataGridViewTextBoxColumn();
                DataColumn.Tag = model.Key;
                DataColumn.HeaderText = model.Msg;
                DataColumn.Name = "column" + i.ToString();
                DataColumn.ReadOnly = true;
                // This width of 150 is replaced by 243 at the end of the method.
                DataColumn.Width = 150;
                dataGridView1.Columns.Add(DataColumn);
                i++;
            }
            {
                model = Translate.GetModel_ByKey(125, "电流(A)");
                DataGridViewTextBoxColumn DataColumn = new DataGridViewTextBoxColumn();
                DataColumn.Tag = model.Key;
                DataColumn.HeaderText = model.Msg;
                DataColumn.Name = "column" + i.ToString();
                DataColumn.ReadOnly = true;
                dataGridView1.Columns.Add(DataColumn);
                i++;
            }
            {
                model = Translate.GetModel_ByKey(124, "总电压(V)");
                DataGridViewTextBoxColumn DataColumn = new DataGridViewTextBoxColumn();
                DataColumn.Tag = model.Key;
                DataColumn.HeaderText = model.Msg;
                DataColumn.Name = "column" + i.ToString();
                DataColumn.ReadOnly = true;
                dataGridView1.Columns.Add(DataColumn);
                i++;
            }
            {
                model = Translate.GetModel_ByKey(126, "剩余容量(AH)");
                DataGridViewTextBoxColumn DataColumn = new DataGridViewTextBoxColumn();
                DataColumn.Tag = model.Key;
                DataColumn.HeaderText = model.Msg;
                DataColumn.Name = "column" + i.ToString();
                DataColumn.ReadOnly = true;
                dataGridView1.Columns.Add(DataColumn);
                i++;
            }
            {

                model = Translate.GetModel_ByKey(127, "满充容量(AH)");
                DataGridViewTextBoxColumn DataColumn = new DataGridViewTextBoxColumn();
                DataColumn.Tag = model.Key;
                DataColumn.HeaderText = model.Msg;
                DataColumn.Name = "column" + i.ToString();
                DataColumn.ReadOnly = true;
                dataGridView1.Columns.Add(DataColumn);
                i++;
            }
            {
                model = Translate.GetModel_ByKey(133, "最高电压");
                DataGridViewTextBoxColumn DataColumn = new DataGridViewTextBoxColumn();
                DataColumn.Tag = model.Key;
                DataColumn.HeaderText = model.Msg;
                DataColumn.Name = "column" + i.ToString();
                DataColumn.ReadOnly = true;
                dataGridView1.Columns.Add(DataColumn);
                i++;
            }
            {
                model = Translate.GetModel_ByKey(134, "最低电压");
                DataGridViewTextBoxColumn DataColumn = new DataGridViewTextBoxColumn();
                DataColumn.Tag = model.Key;
                DataColumn.HeaderText = model.Msg;
                DataColumn.Name = "column" + i.ToString();
                DataColumn.ReadOnly = true;
                dataGridView1.Columns.Add(DataColumn);
                i++;
            }
            {
                model = Translate.GetModel_ByKey(131, "告警1");
                DataGridViewTextBoxColumn DataColumn = new DataGridViewTextBoxColumn();
                DataColumn.Tag = model.Key;
                DataColumn.HeaderText = model.Msg;
                DataColumn.Name = "column" + i.ToString();
                DataColumn.ReadOnly = true;
                dataGridView1.Columns.Add(DataColumn);
                i++;
            }
            {
                model = Translate.GetModel_ByKey(128, "保护");
                DataGridViewTextBoxColumn DataColumn = new DataGridViewTextBoxColumn();
                DataColumn.Tag = model.Key;
                DataColumn.HeaderText = model.Msg;
                DataColumn.Name = "column" + i.ToString();
                DataColumn.ReadOnly = true;
                dataGridView1.Columns.Add(DataColumn);
                i++;
            }
            {
                model = Translate.GetModel_ByKey(130, "故障");
                DataGridViewTextBoxColumn DataColumn = new DataGridViewTextBoxColumn();
                DataColumn.Tag = model.Key;
                DataColumn.HeaderText = model.Msg;
                DataColumn.Name = "column" + i.ToString();
                DataColumn.ReadOnly = true;
                dataGridView1.Columns.Add(DataColumn);
                i++;
            }
            // Exactly 16 voltage columns are added, whatever cell count a record reports. All of
            // them share text 122, followed by the cell number and "(mV)".
            model = Translate.GetModel_ByKey(122, "电压");
            //单体电压
            for (int j = 0; j < 16; j++)
            {
                DataGridViewTextBoxColumn DataColumn = new DataGridViewTextBoxColumn();
                DataColumn.Tag = model.Key;
                DataColumn.HeaderText = String.Format("{0}{1}(mV)", model.Msg, j + 1);
                DataColumn.Name = "colunm" + i.ToString();
                DataColumn.ReadOnly = true;
                dataGridView1.Columns.Add(DataColumn);
                i++;
            }
            // With tempCount 6, the headers are temperature 1 to 4, then the Mos temperature, then
            // the environment temperature. With tempCount 1, only the environment column is added.
            for (int j = 0; j < tempCount; j++)
            {
                if (j == (tempCount - 2))
                {
                    ////MOS
                    model = Translate.GetModel_ByKey(136, "Mos温度");
                    DataGridViewTextBoxColumn DataColumn = new DataGridViewTextBoxColumn();
                    DataColumn.Tag = model.Key;
                    DataColumn.HeaderText = String.Format("{0}", model.Msg);
                    DataColumn.Name = "colunm" + i.ToString();
                    DataColumn.ReadOnly = true;
                    dataGridView1.Columns.Add(DataColumn);
                    i++;
                }
                else if (j == (tempCount - 1))
                {
                    ////环境
                    model = Translate.GetModel_ByKey(135, "环境温度");
                    DataGridViewTextBoxColumn DataColumn = new DataGridViewTextBoxColumn();
                    DataColumn.Tag = model.Key;
                    DataColumn.HeaderText = String.Format("{0}", model.Msg);
                    DataColumn.Name = "colunm" + i.ToString();
                    DataColumn.ReadOnly = true;
                    dataGridView1.Columns.Add(DataColumn);
                }
                else
                {

                    model = Translate.GetModel_ByKey(123, "温度");
                    DataGridViewTextBoxColumn DataColumn = new DataGridViewTextBoxColumn();
                    DataColumn.Tag = model.Key;
                    DataColumn.HeaderText = String.Format("{0}{1}(℃)", model.Msg, j + 1);
                    DataColumn.Name = "colunm" + i.ToString();
                    DataColumn.ReadOnly = true;
                    dataGridView1.Columns.Add(DataColumn);
                    i++;
                }
            }


            ///数据列宽度适应
            for (int j = 0; j < dataGridView1.ColumnCount; j++)
            {
                // Each header is measured in the grid's font, and the width is raised to at least
                // 100. A column is widened to fit its header but never narrowed.
                int nameWidth = MyInvokeSet.GetWidthOfWord(dataGridView1.Columns[j].HeaderText, dataGridView1.Font);
                if (nameWidth < 100)
                {
                    nameWidth = 100;
                }

                if (nameWidth > dataGridView1.Columns[j].Width)
                {
                    dataGridView1.Columns[j].Width = nameWidth;
                }
            }


            // Set after the fitting loop, so the time column always ends at 243 wide.
            dataGridView1.Columns[0].Width = 243;//时间
        }


        #endregion
    }
}
