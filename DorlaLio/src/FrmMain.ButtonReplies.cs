/*
 * Handles one reply frame from the lower unit. It reads a two-character hex status from the frame
 * and, when the status lets decoding go ahead, turns the hex-text data field into bytes and
 * dispatches on the command code. Each case fills form controls with scaled values, advances the
 * shared `_paramsFinishedCount` against `_paramsTotalCount` to build a percent message, stores raw
 * bytes or a database record, or opens a dialog. At the end, under a lock on `SerialPort_Info`, it
 * publishes the message text and a Success or Fail status, but only if that request is still
 * marked as requesting. Any exception is swallowed, so a malformed frame leaves the request state
 * as it was.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SH_Entities;
using TelsaTec;
using DorlaLio.Common;
using RequestStatus = SH_Entities.EnumObj.RequestStatus;
using ImageName = SH_Entities.EnumObj.ImageName;

namespace DorlaLio
{
    public partial class FrmMain : Form
    {
        /// <summary>
        /// 下层机
        /// </summary>
        /// <param name="md"></param>
        private void DeFrame_BtnRead_2(Model md)
        {
            // Every failure in here ends in the empty catch and skips the final lock block. That
            // covers a frame shorter than 18 bytes, non-hex text, a data field too short for a
            // case's indexes, and `_paramsTotalCount` of zero in a progress case.
            // `SerialPort_Info.RecStatus` then stays unchanged unless a case set it before the
            // exception.
            try
            {
                // Stays empty for a command code the switch does not handle, and for cases that
                // set no text. The empty string is still published as `SerialPort_Info.Message` at
                // the end.
                string msg = "";
                // The status is two ASCII hex characters at frame offsets 7 and 8, so the text
                // "0A" gives 10. Zero means the unit accepted the command. A non-zero status skips
                // all decoding and takes its text from MyInvokeSet.GetCmdMsg, except code 4 on the
                // optional parameter groups, whose cases below skip the group.
                byte rTurn = byte.Parse(Encoding.ASCII.GetString(md.FrameData, 7, 2), System.Globalization.NumberStyles.HexNumber); //帧中返回状态位

                // As a worked case, status 4 on 0xC0 takes the `GetCmdMsg` branch and finishes as
                // Fail. Status 4 on 0xD0 enters decoding, where that case resets `rTurn` to 0 so
                // the request finishes as Success.
                if (rTurn != 0 && !(rTurn == 4 && (md.Cmd == 0xCF || md.Cmd == 0xD0 || md.Cmd == 0xD5 || md.Cmd == 0xD6)))
                    msg = MyInvokeSet.GetCmdMsg(rTurn);
                else
                {
                    #region 返回帧数据解析

                    //备份返回帧的数据域
                    string dataHex = Encoding.ASCII.GetString(md.FrameData, 13, md.FrameData.Length - 18);
                    // The hex text starts at frame offset 13 and leaves out the last five
                    // characters. A 30-byte frame gives 12 characters at offsets 13 to 24, which
                    // decode to 6 bytes. With an odd character count, integer division drops the
                    // last character.
                    byte[] tempByte = new byte[dataHex.Length / 2];
                    for (int m = 0; m < dataHex.Length / 2; m++)
                    {
                        // Each pair of hex characters becomes one byte, so "3C" gives 60. A
                        // non-hex pair throws a FormatException, which ends processing through the
                        // catch.
                        tempByte[m] = Byte.Parse(dataHex.Substring(2 * m, 2), System.Globalization.NumberStyles.HexNumber);
                    }

                    // Decoding runs only when the status byte is zero, or 4 on the optional
                    // parameter groups.
                    switch (md.Cmd)
                    {
                        #region 返回帧数据解析

                        // The data field must hold at least 10 bytes or `GetString` throws. The
                        // two characters after them are stored in `UpdateProtocolVer` only when
                        // the field is longer than 10 bytes; otherwise that field keeps its
                        // earlier value.
                        case 0x11://读机端信息
                            string serial = Encoding.ASCII.GetString(tempByte, 0, 10).Replace("\0", "").Replace(" ", ""); //机端信息
                            if (tempByte.Length > 10)
                            {
                                UpdateProtocolVer = Encoding.ASCII.GetString(tempByte, 10, 2);
                            }
                            msg = Translate.GetText(541, "读取成功", null);
                            break;
                        // This case and the ones that follow up to 0xA0 read no data at all. Each
                        // only picks a translated text by status.
                        case 0x98://电压基准校准
                            msg = rTurn == 0 ? Translate.GetText(41, "电压基准校准成功", null) : Translate.GetText(42, "电压基准校准失败", null);
                            break;
                        case 0x9C:
                            msg = Translate.GetText(rTurn == 0 ? 529 : 530, null, null);
                            break;
                        case 0x93:
                            msg = Translate.GetText(rTurn == 0 ? 531 : 532, null, null);
                            break;
                        case 0x9B:
                            msg = Translate.GetText(rTurn == 0 ? 533 : 534, null, null);
                            break;
                        case 0x99:
                            msg = Translate.GetText(rTurn == 0 ? 535 : 536, null, null);
                            break;
                        case 0x9A:
                            msg = Translate.GetText(rTurn == 0 ? 537 : 538, null, null);
                            break;
                        case 0x96:
                            msg = Translate.GetText(rTurn == 0 ? 539 : 540, null, null);
                            break;
                        case 0xA0://读当前时间
                            if (rTurn == 0)
                            {
                                // Six data bytes hold year, month, day, hour, minute and second.
                                // The year byte is added to 2000 and the other parts are padded to
                                // two digits, so a month byte of 3 prints as "03". The "\r\n" puts
                                // the date and time on two lines of the label.
                                string date = (tempByte[0] + 2000) + "-" + (tempByte[1].ToString().PadLeft(2, '0')) + "-" + (tempByte[2].ToString().PadLeft(2, '0'))
                                           + "\r\n" + (tempByte[3].ToString().PadLeft(2, '0')) + ":" + (tempByte[4].ToString().PadLeft(2, '0')) + ":" + (tempByte[5].ToString().PadLeft(2, '0'));
                                MyInvokeSet.SetText(label182, date);
                                msg = Translate.GetText(541, "读取成功", null);
                            }
                            else
                                msg = Translate.GetText(542, "读取失败", null);
                            break;
                        case 0xA1://写当前时间
                            if (rTurn == 0)
                            {
                                // On success the label shows the time kept in
                                // `SerialPort_Info.SendAtTime`, in the same two-line layout as the
                                // read case above, rather than a time taken from the reply.
                                MyInvokeSet.SetText(label182, SerialPort_Info.SendAtTime.ToString("yyyy-MM-dd\r\nHH:mm:ss"));
                            }
                            msg = Translate.GetText(rTurn == 0 ? 543 : 544, "", null);
                            break;
                        case 0xA3:
                            msg = Translate.GetText(rTurn == 0 ? 545 : 546, null, null);
                            break;
                        // Progress-only case: a success adds one to the shared counter and shows
                        // the percent of `_paramsTotalCount`. With a total of 20, the fifth
                        // success gives 5*100/20 = 25, shown as "25%". Integer division truncates,
                        // so 1 of 3 shows "33%". Nothing in this method resets the counter.
                        case 0x9D:
                            if (rTurn == 0)
                            {
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(584, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(547, null, null);
                            break;
                        case 0x97:
                            if (rTurn == 0)
                            {
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(584, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(548, null, null);
                            break;
                        case 0xAC:
                            msg = Translate.GetText(rTurn == 0 ? 549 : 550, null, null);
                            break;
                        case 0xB2:
                            msg = Translate.GetText(rTurn == 0 ? 551 : 552, null, null);
                            // Records the written barcode, so IsSnExist refuses it next time.
                            if (rTurn == 0) new SHDaL.SH_DbHelper(null).AddBmsSn(SerialPort_Info.Message, lblVersion.Text);
                            break;
                        case 0xB3:
                            // Uses the same two texts as 0xB2, but writes no database record.
                            msg = Translate.GetText(rTurn == 0 ? 551 : 552, null, null);
                            break;
                        case 0xA2:
                            msg = Translate.GetText(rTurn == 0 ? 553 : 554, null, null);
                            break;
                        case 0xA6:
                            msg = Translate.GetText(rTurn == 0 ? 555 : 556, "", null);
                            break;
                        case 0xA7:
                            if (rTurn == 0)
                                msg = Translate.GetText(557, "", null);
                            else
                                msg = Translate.GetText(558, "", null);
                            break;
                        case 0xA8:
                            msg = Translate.GetText(rTurn == 0 ? 559 : 560, "", null);
                            break;
                        case 0xA9:
                            if (rTurn == 0)
                            {
                                // Same six-byte date layout as the 0xA0 case, but joined by a
                                // space on one line and written into `textBox11`.
                                string date = (tempByte[0] + 2000) + "-" + (tempByte[1].ToString().PadLeft(2, '0')) + "-" + (tempByte[2].ToString().PadLeft(2, '0'))
                                           + " " + (tempByte[3].ToString().PadLeft(2, '0')) + ":" + (tempByte[4].ToString().PadLeft(2, '0')) + ":" + (tempByte[5].ToString().PadLeft(2, '0'));
                                MyInvokeSet.SetText(textBox11, date);
                                msg = Translate.GetText(561, "", null);
                            }
                            else
                                msg = Translate.GetText(562, "", null);
                            break;
                        case 0xAA:
                            msg = Translate.GetText(rTurn == 0 ? 563 : 564, "", null);
                            break;
                        case 0xAB:
                            if (rTurn == 0)
                            {
                                // Same decoding as 0xA9, written into `textBox12`.
                                string date = (tempByte[0] + 2000) + "-" + (tempByte[1].ToString().PadLeft(2, '0')) + "-" + (tempByte[2].ToString().PadLeft(2, '0'))
                                           + " " + (tempByte[3].ToString().PadLeft(2, '0')) + ":" + (tempByte[4].ToString().PadLeft(2, '0')) + ":" + (tempByte[5].ToString().PadLeft(2, '0'));
                                MyInvokeSet.SetText(textBox12, date);
                                msg = Translate.GetText(565, "", null);
                            }
                            else
                            {
                                msg = Translate.GetText(566, null, null);
                                Translate.GetText(566, "", lblVoltCell8);
                            }
                            break;
                        // The first byte of `md.Info` selects the kind of reply. Each branch also
                        // checks the data length, and when none matches, `msg` stays empty and the
                        // fallback text below is used.
                        case 0xEE: //读历史数据包
                            if (tempByte != null && tempByte.Length > 0 && md.Cmd == 0xEE)
                            {
                                // A six-byte reply is stored raw in `SerialPort_Info.RecObj` for
                                // other code to read. No text is set here, so the fallback message
                                // below applies.
                                if (md.Info != null && md.Info[0] == 0xE1 && tempByte.Length == 6)//基本信息
                                {
                                    //上位机 时间、周期数、是否上传数据
                                    SerialPort_Info.RecObj = tempByte;
                                }
                                else if (md.Info != null && md.Info[0] == 0xE5)
                                {
                                    // In a three-byte reply, byte 0 is not read. Byte 1 selects
                                    // the combo box item by its decimal text, so 5 selects "5".
                                    // Any non-zero byte 2 shows "ON", and zero shows "OFF".
                                    if (tempByte.Length == 3)
                                    {
                                        MyInvokeSet.SetComboBoxItem(comboBox1, tempByte[1].ToString() ?? "");
                                        MyInvokeSet.SetText(textBoxX3, tempByte[2] > 0 ? "ON" : "OFF");
                                        msg = Translate.GetText(rTurn == 0 ? 541 : 542, null, null);
                                    }
                                }
                            }

                            // Gives a text to any history reply that set none above, such as the
                            // six-byte 0xE1 reply or a length that matched no branch.
                            if (string.IsNullOrEmpty(msg))
                                msg = Translate.GetText(rTurn == 0 ? 567 : 568, null, null);
                            break;
                        case 0xA4:
                            if (rTurn == 0)
                            {
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(584, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(569, null, null);
                            break;
                        case 0xBF:
                            if (rTurn == 0)
                            {
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(584, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(570, null, null);
                            break;
                        case 0xC0:
                            if (rTurn == 0)
                            {
                                // Layout of the 8 data bytes: an enable flag (any non-zero byte is
                                // checked), then three big-endian 16-bit values in thousandths
                                // shown with two decimals, then one byte multiplied by 100. For
                                // example, 0x0C 0xE4 is 3300 and shows "3.30", and a last byte of
                                // 5 shows "500". The high byte is read first because C# evaluates
                                // the operands from left to right.
                                int index = 0;
                                //下限
                                var lrEnable = tempByte[index++] != 0;
                                MyInvokeSet.SetCheckBox(checkBox1, lrEnable);
                                ushort lrV = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_1, (lrV / 1000d).ToString("f2"));
                                //告警下限后回迟值
                                ushort lrChiV = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_2, (lrChiV / 1000d).ToString("f2"));
                                //保护下限
                                ushort lrBHV = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_3, (lrBHV / 1000d).ToString("f2"));
                                //保护下限后回迟
                                byte lrBHChiV = tempByte[index++];
                                MyInvokeSet.SetComboBoxTxt(parameterText_4, (lrBHChiV * 100).ToString());
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                // Cases that decode values use text 586 for progress, while the
                                // progress-only cases use 584.
                                msg = Translate.GetText(586, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(571, null, null);
                            break;
                        case 0xC1:
                            if (rTurn == 0)
                            {
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(584, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(572, null, null);
                            break;
                        case 0xC2:
                            if (rTurn == 0)
                            {
                                int index = 0;
                                //下限
                                var lrEnable = tempByte[index++] != 0;
                                MyInvokeSet.SetCheckBox(checkBox3, lrEnable);
                                // Same 8-byte layout as 0xC0, written into the `checkBox3` group
                                // and `parameterText_9` to `parameterText_12`.
                                ushort lrV = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_9, (lrV / 1000d).ToString("f2"));
                                //告警下限后回迟值
                                ushort lrChiV = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_10, (lrChiV / 1000d).ToString("f2"));
                                //保护下限
                                ushort lrBHV = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_11, (lrBHV / 1000d).ToString("f2"));
                                //保护下限后回迟
                                byte lrBHChiV = tempByte[index++];
                                MyInvokeSet.SetComboBoxTxt(parameterText_12, (lrBHChiV * 100).ToString());
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(586, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(573, null, null);
                            break;
                        case 0xC3:
                            if (rTurn == 0)
                            {
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(584, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(574, null, null);
                            break;
                        case 0xC4:
                            if (rTurn == 0)
                            {
                                int index = 0;
                                //下限
                                var lrEnable = tempByte[index++] != 0;
                                MyInvokeSet.SetCheckBox(checkBox2, lrEnable);
                                // This group uses four-byte big-endian values: 1 flag + 4 + 4 + 4
                                // + 1 byte = 14 bytes. For example, 00 00 0F A0 is 4000 and shows
                                // "4.00". A top byte of 0x80 or more makes the int sum negative,
                                // but the cast to uint keeps the bits, so the full unsigned range
                                // comes through.
                                uint lrVUpV = (uint)((tempByte[index++] << 24) + (tempByte[index++] << 16) + (tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_5, (lrVUpV / 1000d).ToString("f2"));
                                //告警下限后回迟值
                                uint lrVUpChiV = (uint)((tempByte[index++] << 24) + (tempByte[index++] << 16) + (tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_6, (lrVUpChiV / 1000d).ToString("f2"));
                                //保护下限
                                uint lrBHV = (uint)((tempByte[index++] << 24) + (tempByte[index++] << 16) + (tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_7, (lrBHV / 1000d).ToString("f2"));
                                //保护下限后回迟
                                byte lrBHChiV = tempByte[index++];
                                MyInvokeSet.SetComboBoxTxt(parameterText_8, (lrBHChiV * 100).ToString());
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(586, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(575, null, null);
                            break;
                        case 0xC5:
                            if (rTurn == 0)
                            {
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(584, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(576, null, null);
                            break;
                        case 0xC6:
                            if (rTurn == 0)
                            {
                                int index = 0;
                                //下限
                                var lrEnable = tempByte[index++] != 0;
                                MyInvokeSet.SetCheckBox(checkBox4, lrEnable);
                                // Same 14-byte layout as 0xC4, written into the `checkBox4` group
                                // and `parameterText_13` to `parameterText_16`.
                                uint lrVUpV = (uint)((tempByte[index++] << 24) + (tempByte[index++] << 16) + (tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_13, (lrVUpV / 1000d).ToString("f2"));
                                //告警下限后回迟值
                                uint lrVUpChiV = (uint)((tempByte[index++] << 24) + (tempByte[index++] << 16) + (tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_14, (lrVUpChiV / 1000d).ToString("f2"));
                                //保护下限
                                uint lrBHV = (uint)((tempByte[index++] << 24) + (tempByte[index++] << 16) + (tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_15, (lrBHV / 1000d).ToString("f2"));
                                //保护下限后回迟
                                byte lrBHChiV = tempByte[index++];
                                MyInvokeSet.SetComboBoxTxt(parameterText_16, (lrBHChiV * 100).ToString());
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(586, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(577, null, null);
                            break;
                        case 0xC7:
                            if (rTurn == 0)
                            {
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(584, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(578, null, null);
                            break;
                        case 0xC8:
                            if (rTurn == 0)
                            {
                                int index = 0;
                                //下限
                                var lrEnable = tempByte[index++] != 0;
                                MyInvokeSet.SetCheckBox(checkBox8, lrEnable);
                                // The two 16-bit values are shown as plain integers with no
                                // scaling, followed by the byte multiplied by 100. That makes 6
                                // data bytes in all.
                                ushort svalue1 = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_17, svalue1 + "");
                                //告警下限后回迟值
                                ushort svalue2 = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_18, svalue2 + "");
                                //保护下限后回迟
                                byte lrBHChiV = tempByte[index++];
                                MyInvokeSet.SetComboBoxTxt(parameterText_19, (lrBHChiV * 100).ToString());
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(586, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(579, null, null);
                            break;
                        case 0xC9:
                            if (rTurn == 0)
                            {
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(584, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(580, null, null);
                            break;
                        case 0xCA:
                            if (rTurn == 0)
                            {
                                int index = 0;
                                //下限
                                var lrEnable = tempByte[index++] != 0;
                                MyInvokeSet.SetCheckBox(checkBox7, lrEnable);
                                // These 16-bit values are read as signed and shown as their
                                // magnitude. For example, FF 38 is -200 and shows "200".
                                short svalue1 = (short)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_20, Math.Abs(svalue1) + "");
                                //告警下限后回迟值
                                short svalue2 = (short)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_21, Math.Abs(svalue2) + "");
                                //保护下限后回迟
                                byte lrBHChiV = tempByte[index++];
                                MyInvokeSet.SetComboBoxTxt(parameterText_22, (lrBHChiV * 100).ToString());
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(586, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(581, null, null);
                            break;
                        case 0xCB:
                            if (rTurn == 0)
                            {
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(584, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(582, null, null);
                            break;
                        case 0xCD:
                            if (rTurn == 0)
                            {
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(584, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(583, null, null);
                            break;
                        case 0xCF: //读单个
                            // Status 4 counts as done here, the same as 0. Resetting `rTurn` makes
                            // the final status Success instead of Fail.
                            if (rTurn == 0 || rTurn == 4)
                            {
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(584, null, null) + progress.ToString() + "%";

                                rTurn = 0;

                            }
                            else msg = Translate.GetText(585, null, null);
                            break;
                        case 0xD0: //MOS及环境参数(读取)
                            if (rTurn == 0)
                            {
                                int index = 0;
                                //下限
                                var lrEnable = tempByte[index++] != 0;
                                MyInvokeSet.SetCheckBox(checkBox9, lrEnable);
                                ushort svalue1 = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                // Values are in tenths of a kelvin, converted to whole degrees
                                // Celsius by integer division then subtracting 273. For example,
                                // 2981 gives 298 - 273 = 25, and 2989 also gives 25. Raw values
                                // below 2730 show as negative.
                                MyInvokeSet.SetComboBoxTxt(parameterText_44, (svalue1 / 10 - 273) + "");
                                ushort svalue2 = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_45, (svalue2 / 10 - 273) + "");
                                ushort svalue3 = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_46, (svalue3 / 10 - 273) + "");
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(586, null, null) + progress.ToString() + "%";
                            }
                            else if (rTurn == 4)
                            {
                                _paramsFinishedCount++;
                                // For a skipped group, the message shows a finished/total count
                                // such as "3/12" instead of a percent. Because this path does not
                                // divide, it runs even when the total is zero.
                                msg = Translate.GetText(587.1, "MOS及环境参数 该组数据不存在，跳过", null) + _paramsFinishedCount.ToString() + "/" + _paramsTotalCount.ToString();
                                rTurn = 0;
                            }
                            else msg = Translate.GetText(587, null, null);
                            break;
                        case 0xD1:
                            if (rTurn == 0)
                            {
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(584, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(588, null, null);
                            break;
                        case 0xD2:
                            if (rTurn == 0)
                            {
                                int index = 0;
                                // A signed 16-bit value shown as its magnitude, then one byte
                                // multiplied by 25, so 4 shows "100".
                                var cTy = (short)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_23, Math.Abs(cTy) + "");
                                var maxTime = tempByte[index++];
                                MyInvokeSet.SetComboBoxTxt(parameterText_24, (maxTime * 25) + "");
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(586, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(589, null, null);
                            break;
                        case 0xD3:
                            if (rTurn == 0)
                            {
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(584, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(590, null, null);
                            break;
                        case 0xD4:
                            if (rTurn == 0)
                            {
                                int index = 0;
                                // A single byte multiplied by 25. For example, 8 shows "200".
                                var cTy = tempByte[index++];
                                MyInvokeSet.SetComboBoxTxt(parameterText_25, (cTy * 25) + "");
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(586, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(591, null, null);
                            break;
                        case 0xD5:
                            // Like 0xCF, status 4 counts as done and is turned into Success.
                            if (rTurn == 0 || rTurn == 4)
                            {
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(584, null, null) + progress.ToString() + "%";
                                rTurn = 0;
                            }
                            else msg = Translate.GetText(202, null, null);
                            break;
                        case 0xD7:
                            // Setting `RecStatus` here, before the dialog, means the final lock
                            // block finds the request no longer requesting.
                            // `SerialPort_Info.Message` is therefore not updated for this command.
                            SerialPort_Info.RecStatus = RequestStatus.Success;
                            if (rTurn == 0)
                            {
                                MyDialog = MyInvokeSet.MessageBox(this, Translate.GetText(201, null, null), null);
                                MyInvokeSet.FormActivate(this);
                            }
                            else
                            {
                                MyDialog = MyInvokeSet.MessageBox(this, Translate.GetText(202, null, null), null);
                                MyInvokeSet.FormActivate(this);
                            }
                            break;
                        case 0xD6: //环境温度参数(读取)
                            if (rTurn == 0)
                            {
                                int index = 0;
                                //下限
                                var lrEnable = tempByte[index++] != 0;
                                MyInvokeSet.SetCheckBox(checkBox10, lrEnable);
                                // Six 16-bit values in tenths of a kelvin, each shown in whole
                                // degrees Celsius as in 0xD0. That makes 13 data bytes including
                                // the flag.
                                ushort svalue1 = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_47, (svalue1 / 10 - 273) + "");
                                ushort svalue2 = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_48, (svalue2 / 10 - 273) + "");
                                ushort svalue3 = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_49, (svalue3 / 10 - 273) + "");
                                ushort svalue4 = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_50, (svalue4 / 10 - 273) + "");
                                ushort svalue5 = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_51, (svalue5 / 10 - 273) + "");
                                ushort svalue6 = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_52, (svalue6 / 10 - 273) + "");
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(586, null, null) + progress.ToString() + "%";
                            }
                            else if (rTurn == 4)
                            {
                                // The skipped group still counts toward progress. The one-second
                                // sleep delays publishing the result on whichever thread runs this
                                // handler.
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(587.3, "环境温度参数 该组数据不存在，跳过", null) + progress.ToString() + "%";
                                rTurn = 0;
                                Thread.Sleep(1000);
                            }
                            else
                            {
                                msg = Translate.GetText(587.2, null, null);
                                MsgFrmShow(ImageName.OK, Translate.GetText(587.2, null, null));
                            }
                            break;
                        case 0xD8:
                            // Like 0xD7, it marks the request done before the dialog, so the
                            // published message is left unchanged.
                            SerialPort_Info.RecStatus = RequestStatus.Success;
                            MyDialog = MyInvokeSet.MessageBox(this, rTurn == 0 ? Translate.GetText(586, null, null) : Translate.GetText(187, null, null), null);
                            MyInvokeSet.FormActivate(this);
                            break;
                        case 0xA5:
                            if (rTurn == 0)
                            {
                                int index = 0;
                                // A 16-bit value in thousandths with two decimals, then a 16-bit
                                // value shown as is. For example, 0x0E 0x10 is 3600 and shows
                                // "3.60".
                                var tv = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_26, (tv / 1000d).ToString("f2"));
                                var inter = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_27, inter + "");
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(586, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(591.1, null, null);
                            break;
                        case 0x8F:
                            if (rTurn == 0)
                            {
                                int index = 0;
                                // Same four-byte layout as 0xA5, written into `parameterText_28`
                                // and `parameterText_29`.
                                var tv = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_28, (tv / 1000d).ToString("f2"));
                                var inter = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_29, inter + "");
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(586, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(591.2, null, null);
                            break;
                        case 0x9E:
                            if (rTurn == 0)
                            {
                                int index = 0;
                                var tv = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_30, (tv / 1000d).ToString("f2"));
                                var inter = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_31, inter + "");
                                // The fifth byte is optional. A four-byte reply still decodes, and
                                // `parameterText_53` then keeps its earlier text.
                                if (index < tempByte.Length)
                                {
                                    var useRsoc = tempByte[index++];
                                    MyInvokeSet.SetComboBoxTxt(parameterText_53, useRsoc + "");
                                }
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(586, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(591.3, null, null);
                            break;
                        case 0xCC:
                            if (rTurn == 0)
                            {
                                int index = 0;
                                var lrEnable = tempByte[index++] != 0;
                                MyInvokeSet.SetCheckBox(checkBox5, lrEnable);
                                ushort lrV = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                // Six 16-bit temperatures after the flag, each in tenths of a
                                // kelvin and shown in whole degrees Celsius, so 2731 shows "0".
                                MyInvokeSet.SetComboBoxTxt(parameterText_32, (lrV / 10 - 273) + "");
                                ushort lrChiV = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_33, (lrChiV / 10 - 273) + "");
                                //保护下限
                                ushort lrBHV = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_34, (lrBHV / 10 - 273) + "");
                                //保护下限后回迟
                                ushort lrBHChiV = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_35, (lrBHChiV / 10 - 273) + "");

                                ushort valx1 = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_36, (valx1 / 10 - 273) + "");

                                ushort valx2 = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_37, (valx2 / 10 - 273) + "");

                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(586, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(591.4, null, null);
                            break;
                        case 0xCE:
                            if (rTurn == 0)
                            {
                                int index = 0;
                                //下限
                                var lrEnable = tempByte[index++] != 0;
                                MyInvokeSet.SetCheckBox(checkBox6, lrEnable);
                                ushort lrV = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                // Same 13-byte temperature layout as 0xCC, written into the
                                // `checkBox6` group and `parameterText_38` to `parameterText_43`.
                                MyInvokeSet.SetComboBoxTxt(parameterText_38, (lrV / 10 - 273) + "");
                                ushort lrChiV = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_39, (lrChiV / 10 - 273) + "");
                                //保护下限
                                ushort lrBHV = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_40, (lrBHV / 10 - 273) + "");
                                //保护下限后回迟
                                ushort lrBHChiV = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_41, (lrBHChiV / 10 - 273) + "");
                                ushort svalue1 = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_42, (svalue1 / 10 - 273) + "");
                                ushort svalue2 = (ushort)((tempByte[index++] << 8) + tempByte[index++]);
                                MyInvokeSet.SetComboBoxTxt(parameterText_43, (svalue2 / 10 - 273) + "");
                                _paramsFinishedCount++;
                                int progress = _paramsFinishedCount * 100 / _paramsTotalCount;
                                msg = Translate.GetText(586, null, null) + progress.ToString() + "%";
                            }
                            else msg = Translate.GetText(591.5, null, null);
                            break;
                        case 0x95: //读取参数
                            {
                                // This case ignores the decoded data field and re-reads the whole
                                // frame through `GetASCIIStr`. The offsets 4 and 7 below are
                                // positions in that result. The completion text is set whether or
                                // not `ret` is zero.
                                tempByte = GetASCIIStr(md.FrameData);
                                var ret = tempByte[4];
                                if (ret == 0)
                                {
                                    int index = 7;
                                    // Three big-endian 32-bit values starting at byte 7, each
                                    // shown multiplied by 10. For example, 00 00 00 64 is 100 and
                                    // shows "1000".
                                    uint M1Factor = (uint)((tempByte[index++] << 24) | (tempByte[index++] << 16) | (tempByte[index++] << 8) | tempByte[index++]);
                                    MyInvokeSet.SetText(textBox71, (M1Factor * 10u).ToString());
                                    uint M2Factor = (uint)((tempByte[index++] << 24) | (tempByte[index++] << 16) | (tempByte[index++] << 8) | tempByte[index++]);
                                    MyInvokeSet.SetText(textBox70, (M2Factor * 10u).ToString());
                                    uint M3Factor = (uint)((tempByte[index++] << 24) | (tempByte[index++] << 16) | (tempByte[index++] << 8) | tempByte[index++]);
                                    MyInvokeSet.SetText(textBox8, (M3Factor * 10u).ToString());
                                }
                                msg = Translate.GetText(586, "读取参数完成。", null);
                            }
                            break;
                        case 0xDC:
                            {
                                // When `CheckData` rejects the frame, this marks the request done,
                                // shows a failure dialog and returns at once. The final lock block
                                // never runs on that path.
                                if (!FrameSetting.CheckData(md.FrameData))
                                {
                                    SerialPort_Info.RecStatus = RequestStatus.Success;
                                    MyDialog = MyInvokeSet.MessageBox(this, Translate.GetText(65, "操作失败", null), null);
                                    MyInvokeSet.FormActivate(this);
                                    return;
                                }
                                tempByte = GetASCIIStr(md.FrameData);
                                var ret1 = tempByte[4];
                                if (ret1 == 0)
                                {
                                    // A big-endian 16-bit value from bytes 7 and 8. For example,
                                    // 0x01 0x2C gives 256 + 44 = 300.
                                    int value = tempByte[7] * (1 << 8) + tempByte[8];
                                    MyInvokeSet.SetText(this.cmbxStartCurrent, value.ToString());
                                    msg = Translate.GetText(586, "读取参数完成。", null);
                                }
                                else
                                {
                                    msg = Translate.GetText(65, "操作失败", null);
                                }
                            }

                            break;
                        case 0xEF:
                            msg = Translate.GetText(rTurn == 0 ? 545 : 546, null, null);
                            break;
                        case 0xF0:
                            {
                                var cmd2CanBytes = tempByte;
                                var cmd2CanIndex = 0;
                                // Byte 0 is the CAN protocol id and byte 1 is the RS485 protocol
                                // id.
                                var cmd2CanProtocolIndex = cmd2CanBytes[cmd2CanIndex++];
                                var cmd2Rs485ProtocolIndex = cmd2CanBytes[cmd2CanIndex++];
                                // `FindLast` picks the last entry with a matching `Id`, so a
                                // duplicate id resolves to the later item. When no entry matches,
                                // the combo box keeps its current selection.
                                var item = _interverProtocolList_Can.FindLast(v => v.Id == cmd2CanProtocolIndex);
                                if (item != null)
                                    MyInvokeSet.SetComboxSelectedObj(CmbxCanProtocol, item);
                                var item2 = _interverProtocolList_Rs485.FindLast(v => v.Id == cmd2Rs485ProtocolIndex);
                                if (item2 != null)
                                    MyInvokeSet.SetComboxSelectedObj(CmbxInterver485Protocol, item2);
                                // Both ids are shown as two hex digits with an H suffix. For
                                // example, ids 3 and 26 give " CAN=03H,RS485=1AH".
                                msg = Translate.GetText(541, "读取成功", null) + string.Format(" CAN={0},RS485={1}", cmd2CanProtocolIndex.ToString("X2") + "H", cmd2Rs485ProtocolIndex.ToString("X2") + "H");

                            }
                            break;
                        #endregion
                        // An unhandled command code leaves `msg` empty, but the request is still
                        // completed below.
                        default:
                            break;
                    }

                    #endregion

                }

                // The lock keeps the check and the two writes together. A request already
                // finished, for example by the 0xD7, 0xD8 or failing 0xDC cases, is not
                // overwritten.
                lock (SerialPort_Info)
                {
                    if (SerialPort_Info.RecStatus == RequestStatus.Reqesting)
                    {
                        SerialPort_Info.Message = msg;
                        // Only a zero `rTurn` gives Success. Cases that accept status 4 reset it
                        // to 0 first, so a skipped group finishes as Success. Status 0x0A on 0xC0
                        // publishes the `GetCmdMsg(10)` text with Fail.
                        SerialPort_Info.RecStatus = rTurn == 0 ? RequestStatus.Success : RequestStatus.Fail;
                    }
                }


            }
            catch (Exception)
            {

            }
        }
    }
}
