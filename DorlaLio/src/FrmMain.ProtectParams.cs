/*
 * Reads the protection and calibration settings typed into the form, packs each group into a
 * big-endian byte payload, and wraps it in a FrameInfo set-request addressed to Display_addr with
 * a group-specific CID2 code. The batch handler validates the fields through IsInputRangeOk and
 * several pairwise checks, and collects every payload in a queue. Only then does it reset
 * _paramsFinishedCount, record _paramsTotalCount and hand the whole queue to ParamsSend on a
 * thread-pool thread. The single-value handlers check one integer against its min/max entry in
 * ProtectParams_RangeDic and pass one frame, with the clicked button, to SendCmd_ByBtn. Every
 * handler returns at once while IsBtnRequesting is true.
 */
using SH_Entities;
using static SH_Entities.EnumObj;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DorlaLio
{
    public partial class FrmMain : Form
    {
        #region 保护参数设置

        /// <summary>
        /// 【开启/关闭】及【制造厂商】设置
        /// </summary>
        void button29_Click(object sender, EventArgs e)
        {
            // While IsBtnRequesting is true the click is ignored entirely. Nothing is validated,
            // built or queued, so a second click cannot start a second batch alongside the first.
            if (IsBtnRequesting) return;

            // The range check runs before any of the Convert.ToDecimal calls below. On failure,
            // this path and the charge-forbid check further down are the only exits that also call
            // FormActivate after showing the warning.
            if (!IsInputRangeOk())
            {
                MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(651.8, "输入的范围有误"));
                MyInvokeSet.FormActivate(this);
                return;
            }
            //写保护参数之前需要为_paramsFinishedCount这个变量设置初值，否则读取出来的值是上次保存的值
            _paramsFinishedCount = 0;

            // Frames are only collected here and dispatched at the very end. Any validation
            // failure further down returns before dispatch, so the groups already built are
            // discarded and nothing from this click is sent.
            Queue<FrameInfo> storeQueue = new Queue<FrameInfo>();
            #region (1)单体相关

            // Cell group, 8 bytes. Byte 0 is the enable flag from checkBox1. Bytes 1–6 hold three
            // values multiplied by 1000 and split high byte first, and byte 7 is the delay divided
            // by 100. For example, 0.3 becomes 300 = 0x012C, sent as 0x01, 0x2C, and a delay of
            // 2550 becomes 25 because the int cast truncates. Only the low 16 bits of each scaled
            // value are kept.
            var voltParams_DataArray = new byte[8];
            voltParams_DataArray[0] = checkBox1.Checked ? (byte)1 : (byte)0;            //突变开启/关闭
            decimal decValue_Single01 = Convert.ToDecimal(parameterText_1.Text);
            voltParams_DataArray[1] = (byte)((int)(decValue_Single01 * 1000) >> 8);  //放电突变值
            voltParams_DataArray[2] = (byte)(int)(decValue_Single01 * 1000);
            decimal decValue_Single02 = Convert.ToDecimal(parameterText_2.Text);
            voltParams_DataArray[3] = (byte)((int)(decValue_Single02 * 1000) >> 8);  //充电突变值
            voltParams_DataArray[4] = (byte)(int)(decValue_Single02 * 1000);
            decimal decValue_Single03 = Convert.ToDecimal(parameterText_3.Text);
            voltParams_DataArray[5] = (byte)((int)(decValue_Single03 * 1000) >> 8);  //单体电压故障恢复值
            voltParams_DataArray[6] = (byte)(int)(decValue_Single03 * 1000);
            decimal decValue_Single04 = Convert.ToDecimal(parameterText_4.Text);
            voltParams_DataArray[7] = (byte)(int)(decValue_Single04 / 100);         //恢复延时

            //这里需要把相应的保护值做判断--统一规定：如果过压恢复值大于等于过压保护值，则执行报警动作
            if (decValue_Single03 >= decValue_Single02)
            {
                // This warning fires when the third value (parameterText_3) is greater than or
                // equal to the second (parameterText_2). The comparison uses the unscaled
                // decimals, and returning here drops the whole batch.
                MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(141));
                return;
            }

            // Only this first frame is tagged CmdIndex.First. The middle frames use Other and the
            // last unconditional frame uses Last, so the tags mark where the batch starts and
            // ends.
            storeQueue.Enqueue(new FrameInfo()
            {
                Adr = Display_addr,
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = voltParams_DataArray,
                CID2 = 0xBF,
                CmdIndex = CmdIndex.First
            });

            #endregion (1)单体相关

            #region (2)充电过压
            // Charge over-voltage group, 14 bytes. The enable flag is followed by three values
            // scaled by 1000 and written as 32-bit big-endian integers through a ulong cast, then
            // the delay divided by 100. For example, 3.65 becomes 3650 = 0x00000E42, sent as 00 00
            // 0E 42. A scaled value of -1 or less makes the ulong conversion throw an
            // OverflowException.
            var chgVoltParams_DataArray = new byte[14];
            chgVoltParams_DataArray[0] = checkBox2.Checked ? (byte)1 : (byte)0;         //开启/关闭
            decValue_Single01 = Convert.ToDecimal(parameterText_5.Text);
            chgVoltParams_DataArray[1] = (byte)((ulong)(decValue_Single01 * 1000) >> 24);//保护值第一级
            chgVoltParams_DataArray[2] = (byte)((ulong)(decValue_Single01 * 1000) >> 16);
            chgVoltParams_DataArray[3] = (byte)((ulong)(decValue_Single01 * 1000) >> 8);
            chgVoltParams_DataArray[4] = (byte)(ulong)(decValue_Single01 * 1000);
            decValue_Single02 = Convert.ToDecimal(parameterText_6.Text);
            chgVoltParams_DataArray[5] = (byte)((ulong)(decValue_Single02 * 1000) >> 24);//报警值
            chgVoltParams_DataArray[6] = (byte)((ulong)(decValue_Single02 * 1000) >> 16);
            chgVoltParams_DataArray[7] = (byte)((ulong)(decValue_Single02 * 1000) >> 8);
            chgVoltParams_DataArray[8] = (byte)(ulong)(decValue_Single02 * 1000);
            decValue_Single03 = Convert.ToDecimal(parameterText_7.Text);
            chgVoltParams_DataArray[9] = (byte)((ulong)(decValue_Single03 * 1000) >> 24);//保护恢复值
            chgVoltParams_DataArray[10] = (byte)((ulong)(decValue_Single03 * 1000) >> 16);
            chgVoltParams_DataArray[11] = (byte)((ulong)(decValue_Single03 * 1000) >> 8);
            chgVoltParams_DataArray[12] = (byte)(ulong)(decValue_Single03 * 1000);
            decValue_Single04 = Convert.ToDecimal(parameterText_8.Text);
            chgVoltParams_DataArray[13] = (byte)(int)(decValue_Single04 / 100);             //延时时间

            //这里需要把相应的保护值做判断--统一规定：如果过压恢复值大于等于充电过压值--保护值，则执行报警动作
            if (decValue_Single03 >= decValue_Single02)
            {
                // The group is rejected when the recovery value (parameterText_7) is greater than
                // or equal to the alarm value (parameterText_6). Equal values are rejected too.
                MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(142));
                return;
            }

            // The middle groups all share this frame shape. Only Info_Send and CID2 differ, and
            // here the code is 0xC3.
            storeQueue.Enqueue(new FrameInfo()
            {
                Adr = Display_addr,
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = chgVoltParams_DataArray,
                CID2 = 0xC3,
                CmdIndex = CmdIndex.Other
            });

            #endregion (2)充电过压

            #region (3)充电低压

            // Charge low-voltage group. It uses the same 8-byte layout as the cell group: a flag,
            // three 16-bit values scaled by 1000, and the delay divided by 100. The following
            // check runs the opposite way: the third value must be strictly greater than the
            // second.
            var chgLowVoltParams_DataArray = new byte[8];
            chgLowVoltParams_DataArray[0] = checkBox3.Checked ? (byte)1 : (byte)0;      //开启/关闭
            decValue_Single01 = Convert.ToDecimal(parameterText_9.Text);
            chgLowVoltParams_DataArray[1] = (byte)((int)(decValue_Single01 * 1000) >> 8);
            chgLowVoltParams_DataArray[2] = (byte)(int)(decValue_Single01 * 1000);
            decValue_Single02 = Convert.ToDecimal(parameterText_10.Text);
            chgLowVoltParams_DataArray[3] = (byte)((int)(decValue_Single02 * 1000) >> 8);
            chgLowVoltParams_DataArray[4] = (byte)(int)(decValue_Single02 * 1000);
            decValue_Single03 = Convert.ToDecimal(parameterText_11.Text);
            chgLowVoltParams_DataArray[5] = (byte)((int)(decValue_Single03 * 1000) >> 8);
            chgLowVoltParams_DataArray[6] = (byte)(int)(decValue_Single03 * 1000);
            decValue_Single04 = Convert.ToDecimal(parameterText_12.Text);
            chgLowVoltParams_DataArray[7] = (byte)(int)(decValue_Single04 / 100);             //延时时间

            //这里需要把相应的保护值做判断--统一规定：如果欠压恢复值--保护值，则执行报警动作
            if (decValue_Single03 <= decValue_Single02)
            {
                // Shown when parameterText_11 is less than or equal to parameterText_10. Returning
                // here drops every frame queued so far.
                MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(143));
                return;
            }

            storeQueue.Enqueue(new FrameInfo()
            {
                Adr = Display_addr,
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = chgLowVoltParams_DataArray,
                CID2 = 0xC1,
                CmdIndex = CmdIndex.Other
            });

            #endregion (3)充电低压

            #region (4)总体过压

            // Total over-voltage group. It has the same 14-byte layout and 32-bit ×1000 encoding
            // as the charge over-voltage group. Unlike that group, the check below rejects when
            // the third value is less than or equal to the second.
            var totalVoltHighParams_DataArray = new byte[14];
            totalVoltHighParams_DataArray[0] = checkBox4.Checked ? (byte)1 : (byte)0;   //开启/关闭
            decValue_Single01 = Convert.ToDecimal(parameterText_13.Text);
            totalVoltHighParams_DataArray[1] = (byte)((ulong)(decValue_Single01 * 1000) >> 24);//保护值第一级
            totalVoltHighParams_DataArray[2] = (byte)((ulong)(decValue_Single01 * 1000) >> 16);
            totalVoltHighParams_DataArray[3] = (byte)((ulong)(decValue_Single01 * 1000) >> 8);
            totalVoltHighParams_DataArray[4] = (byte)(ulong)(decValue_Single01 * 1000);
            decValue_Single02 = Convert.ToDecimal(parameterText_14.Text);
            totalVoltHighParams_DataArray[5] = (byte)((ulong)(decValue_Single02 * 1000) >> 24);//报警值
            totalVoltHighParams_DataArray[6] = (byte)((ulong)(decValue_Single02 * 1000) >> 16);
            totalVoltHighParams_DataArray[7] = (byte)((ulong)(decValue_Single02 * 1000) >> 8);
            totalVoltHighParams_DataArray[8] = (byte)(ulong)(decValue_Single02 * 1000);
            decValue_Single03 = Convert.ToDecimal(parameterText_15.Text);
            totalVoltHighParams_DataArray[9] = (byte)((ulong)(decValue_Single03 * 1000) >> 24);//保护恢复值
            totalVoltHighParams_DataArray[10] = (byte)((ulong)(decValue_Single03 * 1000) >> 16);
            totalVoltHighParams_DataArray[11] = (byte)((ulong)(decValue_Single03 * 1000) >> 8);
            totalVoltHighParams_DataArray[12] = (byte)(ulong)(decValue_Single03 * 1000);
            decValue_Single04 = Convert.ToDecimal(parameterText_16.Text);
            totalVoltHighParams_DataArray[13] = (byte)(int)(decValue_Single04 / 100);             //延时时间

            //这里需要把相应的保护值做判断--统一规定：如果欠压恢复值--保护值，则执行报警动作
            if (decValue_Single03 <= decValue_Single02)
            {
                // Shown when the recovery value (parameterText_15) is not strictly greater than
                // the alarm value (parameterText_14).
                MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(144));
                return;
            }

            storeQueue.Enqueue(new FrameInfo()
            {
                Adr = Display_addr,
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = totalVoltHighParams_DataArray,
                CID2 = 0xC5,
                CmdIndex = CmdIndex.Other
            });

            #endregion (4)总体过压

            #region (5)总体欠压

            // Total under-voltage group, 6 bytes. The two values are not scaled, and the int cast
            // drops any fractional part: 48.7 becomes 48 and is sent as 0x00, 0x30. The delay is
            // divided by 100. No cross-field check runs for this group.
            var totalVoltLowParams_DataArray = new byte[6];
            totalVoltLowParams_DataArray[0] = checkBox8.Checked ? (byte)1 : (byte)0;    //开启/关闭
            decValue_Single01 = Convert.ToDecimal(parameterText_17.Text);
            totalVoltLowParams_DataArray[1] = (byte)((int)decValue_Single01 >> 8);
            totalVoltLowParams_DataArray[2] = (byte)(int)decValue_Single01;
            decValue_Single02 = Convert.ToDecimal(parameterText_18.Text);
            totalVoltLowParams_DataArray[3] = (byte)((int)decValue_Single02 >> 8);
            totalVoltLowParams_DataArray[4] = (byte)(int)decValue_Single02;
            decValue_Single03 = Convert.ToDecimal(parameterText_19.Text);
            totalVoltLowParams_DataArray[5] = (byte)(int)(decValue_Single03 / 100);             //延时时间

            storeQueue.Enqueue(new FrameInfo()
            {
                Adr = Display_addr,
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = totalVoltLowParams_DataArray,
                CID2 = 0xC7,
                CmdIndex = CmdIndex.Other
            });

            #endregion (5)总体欠压

            #region (6)压差告警

            // Voltage-difference group. It uses the same unscaled 6-byte layout as the
            // under-voltage group, with CID2 0xC9 and no pairwise validation.
            var totalVoltDiffParams_DataArray = new byte[6];
            totalVoltDiffParams_DataArray[0] = checkBox7.Checked ? (byte)1 : (byte)0;    //开启/关闭
            decValue_Single01 = Convert.ToDecimal(parameterText_20.Text);
            totalVoltDiffParams_DataArray[1] = (byte)((int)decValue_Single01 >> 8);
            totalVoltDiffParams_DataArray[2] = (byte)(int)decValue_Single01;
            decValue_Single02 = Convert.ToDecimal(parameterText_21.Text);
            totalVoltDiffParams_DataArray[3] = (byte)((int)decValue_Single02 >> 8);
            totalVoltDiffParams_DataArray[4] = (byte)(int)decValue_Single02;
            decValue_Single03 = Convert.ToDecimal(parameterText_22.Text);
            totalVoltDiffParams_DataArray[5] = (byte)(int)(decValue_Single03 / 100);             //延时时间

            storeQueue.Enqueue(new FrameInfo()
            {
                Adr = Display_addr,
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = totalVoltDiffParams_DataArray,
                CID2 = 0xC9,
                CmdIndex = CmdIndex.Other
            });
            #endregion (6)压差告警

            #region (7)SOC
            // SOC payload, 3 bytes. The first value is an unscaled 16-bit big-endian integer. The
            // second value is divided by 25 and truncated into a single byte, so 100 becomes 4 and
            // 60 becomes 2. This payload has no enable flag.
            var soc = new byte[3];
            decValue_Single01 = Convert.ToDecimal(parameterText_23.Text);
            soc[0] = (byte)((int)decValue_Single01 >> 8);
            soc[1] = (byte)(int)decValue_Single01;
            decValue_Single02 = Convert.ToDecimal(parameterText_24.Text);
            soc[2] = (byte)(int)(decValue_Single02 / 25);
            storeQueue.Enqueue(new FrameInfo()
            {
                Adr = Display_addr,
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = soc,
                CID2 = 0xD1,
                CmdIndex = CmdIndex.Other
            });

            // The SOH payload is a single byte, also divided by 25, and goes out as its own frame
            // with CID2 0xD3. This region therefore adds two frames to the batch.
            var soh = new byte[1];
            decValue_Single01 = Convert.ToDecimal(parameterText_25.Text);
            soh[0] = (byte)(int)(decValue_Single01 / 25);
            storeQueue.Enqueue(new FrameInfo()
            {
                Adr = Display_addr,
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = soh,
                CID2 = 0xD3,
                CmdIndex = CmdIndex.Other
            });

            #endregion (7)SOC

            #region (8)温度过高 范围为0 -105
            // High-temperature group, 4 bytes, with no enable flag. The first value is scaled by
            // 1000 into 16 bits; for example, 60 becomes 60000 = 0xEA60, sent as 0xEA, 0x60. The
            // second value is sent unscaled as a 16-bit integer. No pairwise check runs here.
            var highDischargeTempParams_DataArray = new byte[4];
            decValue_Single01 = Convert.ToDecimal(parameterText_26.Text);
            highDischargeTempParams_DataArray[0] = (byte)((int)(decValue_Single01 * 1000) >> 8);
            highDischargeTempParams_DataArray[1] = (byte)(int)(decValue_Single01 * 1000);
            decValue_Single02 = Convert.ToDecimal(parameterText_27.Text);
            highDischargeTempParams_DataArray[2] = (byte)((int)decValue_Single02 >> 8);
            highDischargeTempParams_DataArray[3] = (byte)(int)decValue_Single02;
            storeQueue.Enqueue(new FrameInfo()
            {
                Adr = Display_addr,
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = highDischargeTempParams_DataArray,
                CID2 = 0xA4,
                CmdIndex = CmdIndex.Other
            });

            #endregion (8)温度过高  

            #region (9)温度过低
            // Low-temperature group. It uses the same 4-byte layout as the high-temperature group
            // (first value ×1000, second raw), with CID2 0x97.
            var lowDischargeTemp_DataArray = new byte[4];
            decValue_Single01 = Convert.ToDecimal(parameterText_28.Text);
            lowDischargeTemp_DataArray[0] = (byte)((int)(decValue_Single01 * 1000) >> 8);
            lowDischargeTemp_DataArray[1] = (byte)(int)(decValue_Single01 * 1000);
            decValue_Single02 = Convert.ToDecimal(parameterText_29.Text);
            lowDischargeTemp_DataArray[2] = (byte)((int)decValue_Single02 >> 8);
            lowDischargeTemp_DataArray[3] = (byte)(int)decValue_Single02;
            storeQueue.Enqueue(new FrameInfo()
            {
                Adr = Display_addr,
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = lowDischargeTemp_DataArray,
                CID2 = 0x97,
                CmdIndex = CmdIndex.Other
            });

            #endregion (9)温度过低  

            #region (10)温度告警
            // Temperature-alarm group, 5 bytes. The first four bytes follow the same layout as the
            // two groups above.
            var diffDischargeTemp_DataArray = new byte[5];
            decValue_Single01 = Convert.ToDecimal(parameterText_30.Text);
            diffDischargeTemp_DataArray[0] = (byte)((int)(decValue_Single01 * 1000) >> 8);
            diffDischargeTemp_DataArray[1] = (byte)(int)(decValue_Single01 * 1000);
            decValue_Single02 = Convert.ToDecimal(parameterText_31.Text);
            diffDischargeTemp_DataArray[2] = (byte)((int)decValue_Single02 >> 8);
            diffDischargeTemp_DataArray[3] = (byte)(int)decValue_Single02;
            // Convert.ToByte needs whole-number text from 0 to 255. Other text throws a
            // FormatException or an OverflowException instead of showing a warning.
            diffDischargeTemp_DataArray[4] = Convert.ToByte(parameterText_53.Text);
            storeQueue.Enqueue(new FrameInfo()
            {
                Adr = Display_addr,
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = diffDischargeTemp_DataArray,
                CID2 = 0x9D,
                CmdIndex = CmdIndex.Other
            });

            #endregion (10)温度告警

            #region (11)放电温度过高
            // Group of 13 bytes: the enable flag, then six temperatures, each encoded as (value +
            // 273) × 10 in 16 bits, high byte first. For example, 55 becomes 3280 = 0x0CD0, sent
            // as 0x0C, 0xD0, and -20 becomes 2530 = 0x09E2. The locals decValue_Single05 and
            // decValue_Single06 declared here are reused by the last group.
            var highChargeTempParams_DataArray = new byte[13];
            highChargeTempParams_DataArray[0] = checkBox5.Checked ? (byte)1 : (byte)0;  //开启/关闭
            decValue_Single01 = Convert.ToDecimal(parameterText_32.Text);
            highChargeTempParams_DataArray[1] = (byte)((int)((decValue_Single01 + 273) * 10) >> 8);//保护值
            highChargeTempParams_DataArray[2] = (byte)((int)((decValue_Single01 + 273) * 10));
            decValue_Single02 = Convert.ToDecimal(parameterText_33.Text);
            highChargeTempParams_DataArray[3] = (byte)((int)((decValue_Single02 + 273) * 10) >> 8);//报警值
            highChargeTempParams_DataArray[4] = (byte)((int)((decValue_Single02 + 273) * 10));
            decValue_Single03 = Convert.ToDecimal(parameterText_34.Text);
            highChargeTempParams_DataArray[5] = (byte)((int)((decValue_Single03 + 273) * 10) >> 8);//保护恢复值
            highChargeTempParams_DataArray[6] = (byte)((int)((decValue_Single03 + 273) * 10));
            decValue_Single04 = Convert.ToDecimal(parameterText_35.Text);
            highChargeTempParams_DataArray[7] = (byte)((int)((decValue_Single04 + 273) * 10) >> 8);//告警恢复值
            highChargeTempParams_DataArray[8] = (byte)((int)((decValue_Single04 + 273) * 10));
            decimal decValue_Single05 = Convert.ToDecimal(parameterText_36.Text);
            highChargeTempParams_DataArray[9] = (byte)((int)((decValue_Single05 + 273) * 10) >> 8);//充电禁止阀值
            highChargeTempParams_DataArray[10] = (byte)((int)((decValue_Single05 + 273) * 10));
            decimal decValue_Single06 = Convert.ToDecimal(parameterText_37.Text);
            highChargeTempParams_DataArray[11] = (byte)((int)((decValue_Single06 + 273) * 10) >> 8);//充电禁止恢复阀值
            highChargeTempParams_DataArray[12] = (byte)((int)((decValue_Single06 + 273) * 10));

            //这里需要把相应的保护值做判断--统一规定：如果过压恢复值大于等于放电过温保护值，则执行报警动作
            if (decValue_Single03 >= decValue_Single02)
            {
                // The group is rejected when the third temperature is greater than or equal to the
                // second. The comparison uses the entered values, not the +273 encoding.
                MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(145));
                return;
            }
            if (decValue_Single06 >= decValue_Single05)
            {
                // This check alone uses MyInvokeSet.MessageBox, stores the result in MyDialog and
                // reactivates the form. It fires when the sixth value (parameterText_37) is
                // greater than or equal to the fifth (parameterText_36).
                MyDialog = MyInvokeSet.MessageBox(this, Translate.GetText(146));
                MyInvokeSet.FormActivate(this);
                return;
            }
            // This group's frame uses CID2 0xCB. Like every middle frame it is tagged
            // CmdIndex.Other.
            storeQueue.Enqueue(new FrameInfo()
            {
                Adr = Display_addr,
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = highChargeTempParams_DataArray,
                CID2 = 0xCB,
                CmdIndex = CmdIndex.Other
            });

            #endregion (11)放电温度过高

            #region (12)温度过低
            // This group is built, validated and queued only while tableLayoutPanel24 is visible.
            // When the panel is hidden, its fields are never parsed or checked, and the batch
            // holds one frame fewer.
            if (tableLayoutPanel24.Visible)
            {
                // Payload of 7 bytes: the enable flag, then three temperatures using the (value +
                // 273) × 10 encoding. The group is rejected when the third value is greater than
                // or equal to the second.
                var lowChargeTempParams_DataArray = new byte[7];
                lowChargeTempParams_DataArray[0] = checkBox9.Checked ? (byte)1 : (byte)0;   //开启/关闭
                decValue_Single01 = Convert.ToDecimal(parameterText_44.Text);
                lowChargeTempParams_DataArray[1] = (byte)((int)((decValue_Single01 + 273) * 10) >> 8);
                lowChargeTempParams_DataArray[2] = (byte)((int)((decValue_Single01 + 273) * 10));
                decValue_Single02 = Convert.ToDecimal(parameterText_45.Text);
                lowChargeTempParams_DataArray[3] = (byte)((int)((decValue_Single02 + 273) * 10) >> 8);
                lowChargeTempParams_DataArray[4] = (byte)((int)((decValue_Single02 + 273) * 10));
                decValue_Single03 = Convert.ToDecimal(parameterText_46.Text);
                lowChargeTempParams_DataArray[5] = (byte)((int)((decValue_Single03 + 273) * 10) >> 8);
                lowChargeTempParams_DataArray[6] = (byte)((int)((decValue_Single03 + 273) * 10));
                //这里需要把相应的保护值做判断--统一规定：如果欠压恢复值--保护值，则执行报警动作
                if (decValue_Single03 >= decValue_Single02)
                {
                    // Returning here also drops the frames already queued for the earlier groups.
                    MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(149));
                    return;
                }
                storeQueue.Enqueue(new FrameInfo()
                {
                    Adr = Display_addr,
                    Reading_Type = ReadingType.ByBtn,
                    GetOrSet = Get_or_Set.Set,
                    Info_Send = lowChargeTempParams_DataArray,
                    CID2 = 0xCF,
                    CmdIndex = CmdIndex.Other
                });
            }
            // This group is included only while tableLayoutPanel26 is visible. It uses fresh
            // decValue1_* locals, so the shared decValue_Single* variables are left untouched.
            if (tableLayoutPanel26.Visible)
            {
                // It has the same 13-byte layout and encoding as the CID2 0xCB group. The first
                // check below runs the other way, though: the third value must be strictly greater
                // than the second.
                var highDischargeTemp1_DataArray = new byte[13];
                highDischargeTemp1_DataArray[0] = checkBox10.Checked ? (byte)1 : (byte)0;   //开启/关闭
                decimal decValue1_Single01 = Convert.ToDecimal(parameterText_47.Text);
                highDischargeTemp1_DataArray[1] = (byte)((int)((decValue1_Single01 + 273) * 10) >> 8);//保护值
                highDischargeTemp1_DataArray[2] = (byte)((int)((decValue1_Single01 + 273) * 10));
                decimal decValue1_Single02 = Convert.ToDecimal(parameterText_48.Text);
                highDischargeTemp1_DataArray[3] = (byte)((int)((decValue1_Single02 + 273) * 10) >> 8);//报警值
                highDischargeTemp1_DataArray[4] = (byte)((int)((decValue1_Single02 + 273) * 10));
                decimal decValue1_Single03 = Convert.ToDecimal(parameterText_49.Text);
                highDischargeTemp1_DataArray[5] = (byte)((int)((decValue1_Single03 + 273) * 10) >> 8);//保护恢复值
                highDischargeTemp1_DataArray[6] = (byte)((int)((decValue1_Single03 + 273) * 10));
                decimal decValue1_Single04 = Convert.ToDecimal(parameterText_50.Text);
                highDischargeTemp1_DataArray[7] = (byte)((int)((decValue1_Single04 + 273) * 10) >> 8);//告警恢复值
                highDischargeTemp1_DataArray[8] = (byte)((int)((decValue1_Single04 + 273) * 10));
                decimal decValue1_Single05 = Convert.ToDecimal(parameterText_51.Text);
                highDischargeTemp1_DataArray[9] = (byte)((int)((decValue1_Single05 + 273) * 10) >> 8);//放电禁止阀值
                highDischargeTemp1_DataArray[10] = (byte)((int)((decValue1_Single05 + 273) * 10));
                decimal decValue1_Single06 = Convert.ToDecimal(parameterText_52.Text);
                highDischargeTemp1_DataArray[11] = (byte)((int)((decValue1_Single06 + 273) * 10) >> 8);//放电禁止恢复阀值
                highDischargeTemp1_DataArray[12] = (byte)((int)((decValue1_Single06 + 273) * 10));

                //这里需要把相应的保护值做判断--统一规定：如果过压恢复值大于等于充电过温保护值，则执行报警动作
                if (decValue1_Single03 <= decValue1_Single02)
                {
                    // Shown when parameterText_49 is less than or equal to parameterText_48.
                    MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(181));
                    return;
                }
                if (decValue1_Single06 >= decValue1_Single05)
                {
                    // Shown when the sixth value (parameterText_52) is greater than or equal to
                    // the fifth (parameterText_51).
                    MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(182));
                    return;
                }
                storeQueue.Enqueue(new FrameInfo()
                {
                    Adr = Display_addr,
                    Reading_Type = ReadingType.ByBtn,
                    GetOrSet = Get_or_Set.Set,
                    Info_Send = highDischargeTemp1_DataArray,
                    CID2 = 0xD5,
                    CmdIndex = CmdIndex.Other
                });
            }
            #endregion
            #region (13)温度告警

            // The last group is always built, whatever the two panels show. It has 13 bytes with
            // the same (value + 273) × 10 encoding. Both of its checks require the later value to
            // be strictly greater: third above second, and sixth above fifth.
            var diffChargeTempParams_DataArray = new byte[13];
            diffChargeTempParams_DataArray[0] = checkBox6.Checked ? (byte)1 : (byte)0;  //开启/关闭
            decValue_Single01 = Convert.ToDecimal(parameterText_38.Text);
            diffChargeTempParams_DataArray[1] = (byte)((int)((decValue_Single01 + 273) * 10) >> 8);//保护值
            diffChargeTempParams_DataArray[2] = (byte)((int)((decValue_Single01 + 273) * 10));
            decValue_Single02 = Convert.ToDecimal(parameterText_39.Text);
            diffChargeTempParams_DataArray[3] = (byte)((int)((decValue_Single02 + 273) * 10) >> 8);//报警值
            diffChargeTempParams_DataArray[4] = (byte)((int)((decValue_Single02 + 273) * 10));
            decValue_Single03 = Convert.ToDecimal(parameterText_40.Text);
            diffChargeTempParams_DataArray[5] = (byte)((int)((decValue_Single03 + 273) * 10) >> 8);//保护恢复值
            diffChargeTempParams_DataArray[6] = (byte)((int)((decValue_Single03 + 273) * 10));
            decValue_Single04 = Convert.ToDecimal(parameterText_41.Text);
            diffChargeTempParams_DataArray[7] = (byte)((int)((decValue_Single04 + 273) * 10) >> 8);//告警恢复值
            diffChargeTempParams_DataArray[8] = (byte)((int)((decValue_Single04 + 273) * 10));
            decValue_Single05 = Convert.ToDecimal(parameterText_42.Text);
            diffChargeTempParams_DataArray[9] = (byte)((int)((decValue_Single05 + 273) * 10) >> 8);//放电禁止阀值
            diffChargeTempParams_DataArray[10] = (byte)((int)((decValue_Single05 + 273) * 10));
            decValue_Single06 = Convert.ToDecimal(parameterText_43.Text);
            diffChargeTempParams_DataArray[11] = (byte)((int)((decValue_Single06 + 273) * 10) >> 8);//放电禁止恢复阀值
            diffChargeTempParams_DataArray[12] = (byte)((int)((decValue_Single06 + 273) * 10));

            //这里需要把相应的保护值做判断--统一规定：如果过压恢复值大于等于充电过温保护值，则执行报警动作
            if (decValue_Single03 <= decValue_Single02)
            {
                // Shown when parameterText_40 is less than or equal to parameterText_39.
                MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(147));
                return;
            }
            if (decValue_Single06 <= decValue_Single05)
            {
                // Shown when parameterText_43 is less than or equal to parameterText_42. Equal
                // values are also rejected.
                MsgFrmShowAndCloseByThread(ImageName.Warning, Translate.GetText(148));
                return;
            }

            // Because this frame is unconditional and queued last, the CmdIndex.Last tag always
            // sits on the final frame, whichever optional groups were included.
            storeQueue.Enqueue(new FrameInfo()
            {
                Adr = Display_addr,
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = diffChargeTempParams_DataArray,
                CID2 = 0xCD,
                CmdIndex = CmdIndex.Last
            });

            #endregion (13)温度告警
            // The count is 13 when both optional panels are hidden and 15 when both are visible.
            // It is recorded before ParamsSend starts, alongside the _paramsFinishedCount reset
            // done at the top.
            _paramsTotalCount = storeQueue.Count;
            // The queue is handed to ParamsSend on a thread-pool thread, and this method does not
            // touch it again after the handoff.
            ThreadPool.QueueUserWorkItem(_ => ParamsSend(storeQueue));
            Thread.Sleep(1);
        }

        /// <summary>
        /// 总电压较准值设置（两个校准值）
        /// </summary>
        void button33_Click(object sender, EventArgs e)
        {
            // Same IsBtnRequesting guard: the click is ignored while a request is pending.
            if (IsBtnRequesting) return;

            string promptStr = "";
            // The key selects the min/max entry in ProtectParams_RangeDic. Both bounds are
            // inclusive, because only values strictly outside them are rejected.
            const string matchStr = "VoltageReference";
            // int.TryParse rejects decimal text such as "3.3". That case falls to the else branch
            // and shows the same range message.
            if (int.TryParse(this.textBox65.Text, out int temp))
            {
                if (temp > ProtectParams_RangeDic[matchStr].max || temp < ProtectParams_RangeDic[matchStr].min)
                {
                    promptStr = string.Format(Translate.GetText(514), ProtectParams_RangeDic[matchStr].min, ProtectParams_RangeDic[matchStr].max);
                    MsgFrmShowAndCloseByThread(ImageName.Warning, promptStr);
                    return;
                }
                // Payload of two bytes, high byte first. For example, 3300 is sent as 0x0C, 0xE4.
                byte[] sendArr = {
                    (byte)(temp >> 8),  //参考电压校准值 单位 mv
                    (byte)(temp)
                };
                // Single-command frames set no CmdIndex. They also do not touch _paramsTotalCount
                // or _paramsFinishedCount, which belong to the batch path.
                var tmpSendInfo = new FrameInfo()
                {
                    Reading_Type = ReadingType.ByBtn,
                    GetOrSet = Get_or_Set.Set,
                    Info_Send = sendArr,
                    Adr = Display_addr,
                    CID2 = 0x98
                };
                // The sender is cast to Button inside the work item, so this handler must be
                // attached to a Button. SendCmd_ByBtn receives both the button and the frame.
                ThreadPool.QueueUserWorkItem(_ => SendCmd_ByBtn((Button)sender, tmpSendInfo));
                Thread.Sleep(1);
            }
            else
            {
                promptStr = string.Format(Translate.GetText(514), ProtectParams_RangeDic[matchStr].min, ProtectParams_RangeDic[matchStr].max);
                MsgFrmShowAndCloseByThread(ImageName.Warning, promptStr);
            }
        }

        /// <summary>
        /// 总电压校准
        /// </summary>
        void button34_Click(object sender, EventArgs e)
        {
            if (IsBtnRequesting) return;

            string promptStr = "";
            const string matchStr = "TotalVoltage";
            // uint.TryParse rejects negative text, so a negative entry takes the else branch.
            // Values that parse are then limited by the TotalVoltage range.
            if (uint.TryParse(this.textBox66.Text, out uint temp))
            {
                if (temp > ProtectParams_RangeDic[matchStr].max || temp < ProtectParams_RangeDic[matchStr].min)
                {
                    promptStr = string.Format(Translate.GetText(513), ProtectParams_RangeDic[matchStr].min, ProtectParams_RangeDic[matchStr].max);
                    MsgFrmShowAndCloseByThread(ImageName.Warning, promptStr);
                    return;
                }
                // The value is sent as a 4-byte big-endian payload. For example, 52000 =
                // 0x0000CB20 goes out as 00 00 CB 20.
                byte[] byte4_arr = {
                    (byte)(temp >> 24), //总电压校准 单位mv
                    (byte)(temp >> 16),
                    (byte)(temp >> 8),
                    (byte)temp
                };
                var tempSendInfo = new FrameInfo()
                {
                    Reading_Type = ReadingType.ByBtn,
                    GetOrSet = Get_or_Set.Set,
                    Info_Send = byte4_arr,
                    Adr = Display_addr,
                    CID2 = 0x9C
                };
                ThreadPool.QueueUserWorkItem(_ => SendCmd_ByBtn((Button)sender, tempSendInfo));
                Thread.Sleep(1);
            }
            else
            {
                promptStr = string.Format(Translate.GetText(513), ProtectParams_RangeDic[matchStr].min, ProtectParams_RangeDic[matchStr].max);
                MsgFrmShowAndCloseByThread(ImageName.Warning, promptStr);
            }
        }

        /// <summary>
        /// 恢复默认参数
        /// </summary>
        void ResetToDefault_Click(object sender, EventArgs e)
        {
            // Same guard as the other handlers.
            if (IsBtnRequesting) return;

            // The frame carries no payload (Info_Send is null); CID2 0x93 alone identifies the
            // request. No confirmation is asked before it is queued.
            var tempSendInfo = new FrameInfo()
            {
                Reading_Type = ReadingType.ByBtn,
                GetOrSet = Get_or_Set.Set,
                Info_Send = null,
                CID2 = 0x93,
                Adr = Display_addr
            };
            ThreadPool.QueueUserWorkItem(_ => SendCmd_ByBtn((Button)sender, tempSendInfo));
            Thread.Sleep(1);
        }

        /// <summary>
        /// 充电电流校准
        /// </summary>
        void ChgCali_Click(object sender, EventArgs e)
        {
            // Same guard as the other handlers.
            if (IsBtnRequesting) return;

            string promptStr = "";
            const string matchStr = "ChgCurrent";
            // The range check runs on the raw entered integer, before the division by 10 below.
            if (int.TryParse(this.textBox67.Text, out int temp))
            {
                if (temp > ProtectParams_RangeDic[matchStr].max || temp < ProtectParams_RangeDic[matchStr].min)
                {
                    promptStr = string.Format(Translate.GetText(512), ProtectParams_RangeDic[matchStr].min, ProtectParams_RangeDic[matchStr].max);
                    MsgFrmShowAndCloseByThread(ImageName.Warning, promptStr);
                    return;
                }
                // Integer division truncates toward zero before the ushort cast, so 1234 and 1239
                // both become 123. That is sent as 0x00, 0x7B.
                temp = (ushort)(temp / 10);        //除10单位显示为A
                byte[] sendArr = {
                    (byte)(temp >> 8),  //充电电流校准
                    (byte)(temp)
                };
                var tempSendInfo = new FrameInfo()
                {
                    Reading_Type = ReadingType.ByBtn,
                    GetOrSet = Get_or_Set.Set,
                    Info_Send = sendArr,
                    Adr = Display_addr,
                    CID2 = 0x9B
                };
                ThreadPool.QueueUserWorkItem(_ => SendCmd_ByBtn((Button)sender, tempSendInfo));
                Thread.Sleep(1);
            }
            else
            {
                promptStr = string.Format(Translate.GetText(512), ProtectParams_RangeDic[matchStr].min, ProtectParams_RangeDic[matchStr].max);
                MsgFrmShowAndCloseByThread(ImageName.Warning, promptStr);
            }
        }

        /// <summary>
        /// 放电电流设置
        /// </summary>
        void DsgCurrSet_Click(object sender, EventArgs e)
        {
            // Same guard as the other handlers.
            if (IsBtnRequesting) return;

            string promptStr = "";
            // Same flow as the charge-current handler, but it uses the HighRangeDsgCurrent range
            // and message 511, divides by 10 the same way, and sends with CID2 0x99.
            const string matchStr = "HighRangeDsgCurrent";
            if (int.TryParse(this.textBox68.Text, out int temp))
            {
                if (temp > ProtectParams_RangeDic[matchStr].max || temp < ProtectParams_RangeDic[matchStr].min)
                {
                    promptStr = string.Format(Translate.GetText(511), ProtectParams_RangeDic[matchStr].min, ProtectParams_RangeDic[matchStr].max);
                    MsgFrmShowAndCloseByThread(ImageName.Warning, promptStr);
                    return;
                }
                temp = (ushort)(temp / 10);        //除10单位显示为A
                byte[] sendArr = {
                    (byte)(temp >> 8),  //放电电流校准
                    (byte)(temp)
                };
                var tempSendInfo = new FrameInfo()
                {
                    Reading_Type = ReadingType.ByBtn,
                    GetOrSet = Get_or_Set.Set,
                    Info_Send = sendArr,
                    Adr = Display_addr,
                    CID2 = 0x99
                };
                ThreadPool.QueueUserWorkItem(_ => SendCmd_ByBtn((Button)sender, tempSendInfo));
                Thread.Sleep(1);
            }
            else
            {
                promptStr = string.Format(Translate.GetText(511), ProtectParams_RangeDic[matchStr].min, ProtectParams_RangeDic[matchStr].max);
                MsgFrmShowAndCloseByThread(ImageName.Warning, promptStr);
            }
        }

        /// <summary>
        /// 电流较准功能
        /// </summary>
        void DsgCurrCali_Click(object sender, EventArgs e)
        {
            // Same guard as the other handlers.
            if (IsBtnRequesting) return;

            string promptStr = "";
            // It uses the LowRangeDsgCurrent range and message 510, applies the same truncating
            // division by 10, and sends the two-byte value with CID2 0x9A.
            const string matchStr = "LowRangeDsgCurrent";
            if (int.TryParse(this.textBox69.Text, out int temp))
            {
                if (temp > ProtectParams_RangeDic[matchStr].max || temp < ProtectParams_RangeDic[matchStr].min)
                {
                    promptStr = string.Format(Translate.GetText(510), ProtectParams_RangeDic[matchStr].min, ProtectParams_RangeDic[matchStr].max);
                    MsgFrmShowAndCloseByThread(ImageName.Warning, promptStr);
                    return;
                }
                temp = (ushort)(temp / 10);        //除10单位显示为A
                byte[] sendArr = {
                    (byte)(temp >> 8),  //下量程放电电流校准
                    (byte)(temp)
                };
                var tempSendInfo = new FrameInfo()
                {
                    Reading_Type = ReadingType.ByBtn,
                    GetOrSet = Get_or_Set.Set,
                    Info_Send = sendArr,
                    Adr = Display_addr,
                    CID2 = 0x9A
                };
                ThreadPool.QueueUserWorkItem(_ => SendCmd_ByBtn((Button)sender, tempSendInfo));
                Thread.Sleep(1);
            }
            else
            {
                promptStr = string.Format(Translate.GetText(510), ProtectParams_RangeDic[matchStr].min, ProtectParams_RangeDic[matchStr].max);
                MsgFrmShowAndCloseByThread(ImageName.Warning, promptStr);
            }
        }
        #endregion 保护参数设置
    }
}
