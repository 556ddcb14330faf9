/*
 * Decodes ASCII-hex reply frames from battery boards polled over a serial link, turns them into
 * per-pack data for the form, and runs the UI helpers around that polling. DeFrame_Polling handles
 * monitoring replies. It checks that a monitoring request is pending, reads the address, return
 * code and data bytes, and fills _monitorCache, _analogDic and _alarmDic. An alarm reply then
 * copies these into a MonitorInfo snapshot in UiMonitorDic and reports the outcome through
 * SerialPort_Info.RecStatus. DeFrame_BtnRead_1 does the same for replies to button commands. A
 * self-rearming one-shot timer reads UiMonitorDic to colour and step the progress bar, and the
 * address combo boxes set the polled range and the shown address.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Security.Cryptography;
using System.Timers;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using SqlHelperLB;
using DevComponents.DotNetBar.Controls;

using NPOI.XSSF.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;


namespace DorlaLio
{
    public partial class FrmMain : Form
    {
        #region DeFrame Coordinates

        /// <summary>
        /// Handles one reply frame received during monitoring. Fields are ASCII hex text:
        /// characters 3–4 hold the board address, 7–8 the return code and 9–12 a length field, and
        /// the data runs from character 13 up to the last five characters. The result is reported
        /// only through SerialPort_Info.RecStatus (Success, MisP or Error). Any exception, such as
        /// an index past the end of a short data block, is swallowed by the outer catch and leaves
        /// RecStatus as it was.
        /// </summary>
        private void DeFrame_Polling(SH_Entities.Model md)
        {
            try
            {
                // A reply is handled only while monitoring runs, the frame came from a monitoring
                // read and a request is still pending. A reply arriving once RecStatus has already
                // left Reqesting is ignored.
                bool IsOkToWrite = IsMonitoringRunning && md.OperationType == SH_Entities.EnumObj.ReadingType.Monitoring &&
                        SerialPort_Info.RecStatus == SH_Entities.EnumObj.RequestStatus.Reqesting;
                if (!IsOkToWrite) return;

                // Two hex characters make the address, e.g. "0A" gives 10. An empty file-code
                // entry is added for each new address, so the indexer writes in the 0x11 paths
                // below always find the key.
                byte rcvAddr = byte.Parse(Encoding.ASCII.GetString(md.FrameData, 3, 2), System.Globalization.NumberStyles.HexNumber);
                if (!Addr_fileCode_dic.ContainsKey(rcvAddr))
                {
                    Addr_fileCode_dic.Add(rcvAddr, "");
                }
                byte retc = byte.Parse(Encoding.ASCII.GetString(md.FrameData, 7, 2), System.Globalization.NumberStyles.HexNumber);
                // The field is four hex digits, and only its low 12 bits are kept, e.g. "E00C"
                // gives 0x00C = 12.
                ushort lenField = ushort.Parse(Encoding.ASCII.GetString(md.FrameData, 9, 4), System.Globalization.NumberStyles.HexNumber);
                int lenInt = lenField & 0x0FFF;//含校验和
                // A nonzero return code ends handling here. For a failed protocol-version read
                // (0x11), the stored file code is blanked and MisP is reported, so the address
                // counts as unmatched. For any other command, the code is turned into a message
                // and Error is reported.
                if (retc != 0)//命令不正常
                {
                    if (md.Cmd == 0x11)//无此协议
                    {
                        Addr_fileCode_dic[rcvAddr] = "";//降低影响  置空不匹配
                        SerialPort_Info.RecStatus = SH_Entities.EnumObj.RequestStatus.MisP;
                    }
                    else
                    {
                        SerialPort_Info.Message = MyInvokeSet.GetCmdMsg(retc);
                        SerialPort_Info.RecStatus = SH_Entities.EnumObj.RequestStatus.Error;
                    }
                    return;
                }
                // The length is Length − 18, i.e. the 13 header characters and the last 5
                // characters are left out. Each pair of hex characters becomes one byte, e.g.
                // "0C1A" gives {0x0C, 0x1A}, and an odd last character is dropped by the halving.
                // A pair that is not valid hex reports Error and stops.
                string dataHex = Encoding.ASCII.GetString(md.FrameData, 13, md.FrameData.Length - 18);
                byte[] val = new byte[(dataHex.Length / 2)];
                for (int i = 0; i < dataHex.Length / 2; i++)
                {
                    try { val[i] = byte.Parse(dataHex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber); }
                    catch (Exception) { SerialPort_Info.RecStatus = SH_Entities.EnumObj.RequestStatus.Error; return; }
                }
                switch (md.Cmd)
                {
                    // Protocol-version reply. The first ten data bytes are read as ASCII with NULs
                    // and spaces removed, stored for the address, and looked up in the file-code
                    // list for the current link type. An empty code, a code not in the list, or a
                    // link type other than RS485 or RS232 reports MisP.
                    case 0x11://读协议版本号
                        string fileCode = Encoding.ASCII.GetString(val, 0, 10).Replace("\0", "").Replace(" ", "");
                        // SerialPort_Info serves as the lock object here, so the file-code write
                        // and the status change happen together under it.
                        lock (SerialPort_Info)
                        {
                            Addr_fileCode_dic[rcvAddr] = fileCode;
                            bool match = false;
                            switch (MyCommunicationType)
                            {
                                case SH_Entities.EnumObj.CommunicationType.RS485:
                                    if (!string.IsNullOrEmpty(fileCode) && FileCodeList_RS485.Contains(fileCode)) match = true;
                                    break;
                                case SH_Entities.EnumObj.CommunicationType.RS232:
                                    if (!string.IsNullOrEmpty(fileCode) && FileCodeList_RS232.Contains(fileCode)) match = true;
                                    break;
                            }
                            if (match)
                            {
                                SerialPort_Info.RecStatus = SH_Entities.EnumObj.RequestStatus.Success;
                            }
                            else
                            {
                                SerialPort_Info.RecStatus = SH_Entities.EnumObj.RequestStatus.MisP;
                            }
                        }
                        break;
                    // Version reply. The whole data block is read as ASCII with NULs and spaces
                    // removed. HasGetVersion is later copied into the snapshot built by the alarm
                    // reply.
                    case 0xb0://读软件版本号
                        string verInfo = Encoding.ASCII.GetString(val).Replace("\0", "").Replace(" ", "");
                        _monitorCache.Version = (verInfo ?? "");
                        _monitorCache.HasGetVersion = true;
                        lock (SerialPort_Info) { SerialPort_Info.RecStatus = SH_Entities.EnumObj.RequestStatus.Success; }
                        break;
                    case 0xb1://读BMS的SN
                        // The first 30 bytes are the BMS serial, and any bytes after them form the
                        // pack serial. With exactly 30 bytes, _packSnLength is 0 and PackSn stays
                        // empty. A block shorter than 30 bytes makes GetString throw, and the
                        // outer catch drops the reply.
                        string bmsSn = Encoding.ASCII.GetString(val, 0, 30).Replace("\0", "").Replace(" ", "");
                        _monitorCache.BmsSn = bmsSn;

                        string packSn = "";
                        _packSnLength = val.Length - 30;
                        if (_packSnLength > 0)
                        {
                            packSn = Encoding.ASCII.GetString(val, 30, _packSnLength).Replace("\0", "").Replace(" ", "");
                        }
                        _monitorCache.PackSn = packSn;
                        _monitorCache.HasGetBarCode = true;
                        lock (SerialPort_Info) { SerialPort_Info.RecStatus = SH_Entities.EnumObj.RequestStatus.Success; }
                        break;
                    // Analog layout: byte 1 is the pack address, byte 2 the cell count N, then N
                    // big-endian 16-bit cell voltages from byte 3, then the temperature count M, M
                    // 16-bit temperatures, and the fixed-size fields read below. Example: N = 16
                    // puts the temperature count at byte 3 + 32 = 35.
                    case 0x31://读模拟量数据
                        int analogPackAddr = val[1];
                        int vBCount = 0;
                        // A new dictionary is made for each reply, so _analogDic only holds the
                        // pack from the latest analog reply, and the ContainsKey check always
                        // finds a fresh AnalogPack to add.
                        _analogDic = new Dictionary<int, SH_Entities.AnalogPack>();
                        if (!_analogDic.ContainsKey(analogPackAddr))
                        {
                            _analogDic.Add(analogPackAddr, new SH_Entities.AnalogPack());
                        }
                        vBCount = val[2];
                        _analogDic[analogPackAddr].C_Count = vBCount;
                        for (int i = 1; i <= vBCount; i++)
                        {
                            // High byte first, e.g. 0x0C, 0xE4 gives 3300. Cell keys start at 1.
                            int volt = (val[3 + 2 * (i - 1)] << 8) + val[3 + 2 * (i - 1) + 1];
                            if (_analogDic[analogPackAddr].Volts_Dic.ContainsKey(i))
                            {
                                _analogDic[analogPackAddr].Volts_Dic[i] = volt;
                            }
                            else
                            {
                                _analogDic[analogPackAddr].Volts_Dic.Add(i, volt);
                            }
                        }
                        // The last two temperatures are MOS and environment, so T_Count leaves
                        // them out. With M = 6, T_Count is 4 and the cell temperatures use keys
                        // 1–4, key 5 feeds MosT and key 6 feeds EnvT.
                        int vTCount = val[3 + 2 * vBCount];
                        _analogDic[analogPackAddr].T_Count = vTCount - 2;
                        for (int i = 1; i <= vTCount; i++)
                        {
                            int temp = (val[3 + 2 * vBCount + 1 + 2 * (i - 1)] << 8) + val[3 + 2 * vBCount + 1 + 2 * (i - 1) + 1];
                            // Example: a raw value of 2980 gives (2980 − 2730) × 0.1 = 25.0.
                            double celsius = Math.Round(((temp - 2730) * 0.1), 2);//K到摄氏度
                            // A raw value of 0x8000 marks an absent sensor: the Has_ flag becomes
                            // false and the value null. The check uses the raw value, not the
                            // converted one.
                            if (i == vTCount)
                            {
                                bool has = temp != 0x8000;
                                _analogDic[analogPackAddr].Has_EnvT = has;
                                _analogDic[analogPackAddr].EnvT = has ? (double?)celsius : null;
                            }
                            else if (i == vTCount - 1)
                            {
                                bool has = temp != 0x8000;
                                _analogDic[analogPackAddr].Has_MosT = has;
                                _analogDic[analogPackAddr].MosT = has ? (double?)celsius : null;
                            }
                            else
                            {
                                if (_analogDic[analogPackAddr].Temperatures_Dic.ContainsKey(i))
                                {
                                    _analogDic[analogPackAddr].Temperatures_Dic[i] = celsius;
                                }
                                else
                                {
                                    _analogDic[analogPackAddr].Temperatures_Dic.Add(i, celsius);
                                }
                            }
                        }
                        // The four bytes are combined high byte first into a signed int. Shifting
                        // the top byte into bit 31 carries the sign, so 0xFF, 0xFF, 0xFC, 0x18
                        // gives −1000 and Curr −10.00.
                        int curr = (val[3 + 2 * vBCount + 1 + 2 * vTCount] << 24) + (val[3 + 2 * vBCount + 1 + 2 * vTCount + 1] << 16) + (val[3 + 2 * vBCount + 1 + 2 * vTCount + 2] << 8) + val[3 + 2 * vBCount + 1 + 2 * vTCount + 3];//正充负放 ，除以100为真实值
                        _analogDic[analogPackAddr].Curr = curr * 0.01;
                        // Unsigned and scaled by 0.001, e.g. a raw value of 52000 gives a
                        // TotalVolt of 52.0.
                        uint packVolt = (uint)((val[3 + 2 * vBCount + 1 + 2 * vTCount + 4] << 24) + (val[3 + 2 * vBCount + 1 + 2 * vTCount + 5] << 16) + (val[3 + 2 * vBCount + 1 + 2 * vTCount + 6] << 8) + val[3 + 2 * vBCount + 1 + 2 * vTCount + 7]);
                        _analogDic[analogPackAddr].TotalVolt = packVolt * 0.001;

                        uint vRCC = (uint)((val[3 + 2 * vBCount + 1 + 2 * vTCount + 8] << 24) + (val[3 + 2 * vBCount + 1 + 2 * vTCount + 9] << 16) + (val[3 + 2 * vBCount + 1 + 2 * vTCount + 10] << 8) + val[3 + 2 * vBCount + 1 + 2 * vTCount + 11]);//剩余容量,10mAH
                        // A raw capacity of 10000 is stored as 100000. The byte at offset 12 sits
                        // between remaining and full capacity, which is why full capacity starts
                        // at offset 13.
                        _analogDic[analogPackAddr].Rcc = vRCC * 10u;
                        byte Zero = val[3 + 2 * vBCount + 1 + 2 * vTCount + 12];
                        uint vFCC = (uint)((val[3 + 2 * vBCount + 1 + 2 * vTCount + 13] << 24) + (val[3 + 2 * vBCount + 1 + 2 * vTCount + 14] << 16) + (val[3 + 2 * vBCount + 1 + 2 * vTCount + 15] << 8) + val[3 + 2 * vBCount + 1 + 2 * vTCount + 16]);//满充容量,10mAH
                        _analogDic[analogPackAddr].Fcc = vFCC * 10u;
                        ushort vCycleTimes = (ushort)((val[3 + 2 * vBCount + 1 + 2 * vTCount + 17] << 8) + val[3 + 2 * vBCount + 1 + 2 * vTCount + 18]);//循环次数
                        _analogDic[analogPackAddr].CycleTimes = vCycleTimes;
                        uint vDCC = (uint)((val[3 + 2 * vBCount + 1 + 2 * vTCount + 19] << 24) + (val[3 + 2 * vBCount + 1 + 2 * vTCount + 20] << 16) + (val[3 + 2 * vBCount + 1 + 2 * vTCount + 21] << 8) + val[3 + 2 * vBCount + 1 + 2 * vTCount + 22]);//额定容量
                        _analogDic[analogPackAddr].Dcc = vDCC * 10u;
                        byte vSoc = val[3 + 2 * vBCount + 1 + 2 * vTCount + 23];//SOC
                        _analogDic[analogPackAddr].SOC = vSoc;
                        // SOH is full-charge capacity as a percentage of design capacity, e.g. FCC
                        // 9500 over DCC 10000 gives 95. Below 10 cycles it is forced to 100, and
                        // the result is clamped to 0–100. A DCC of 0 with a nonzero FCC gives
                        // infinity, which clamps to 100.
                        double tval = vFCC * 100.0 / vDCC;
                        if (vCycleTimes < 10) { tval = 100; }
                        if (tval < 0) tval = 0;
                        if (tval > 100) tval = 100;
                        ushort soh = (ushort)Math.Round(tval, 0);
                        _analogDic[analogPackAddr].SOH = soh;

                        // Adr records the address from this analog reply, and the alarm reply
                        // copies it into the snapshot.
                        if (_monitorCache != null)
                        {
                            _monitorCache.Adr = (analogPackAddr.ToString() ?? "");
                            _monitorCache.HasGetAnalogPack = true;
                        }

                        lock (SerialPort_Info) { SerialPort_Info.RecStatus = SH_Entities.EnumObj.RequestStatus.Success; }
                        break;
                    case 0x33://读告警数据
                        // Alarm layout: byte 1 is the pack address and byte 2 the cell count N,
                        // followed by N cell status bytes, the temperature count M and M
                        // temperature status bytes. Then come the charge-current, total-voltage
                        // and discharge-current status bytes, and nine status bytes. Example with
                        // N = 16, M = 6: the count is at byte 19, temperature statuses at 20–25,
                        // charge-current status at 26 and sta1 at 29.
                        byte alarmPackAddr = val[1];
                        int alarmCellCount = 0;
                        // As with _analogDic, the dictionary is replaced on every reply.
                        // MonitorList holds at most the single snapshot built below.
                        _alarmDic = new Dictionary<int, SH_Entities.WarningPack>();
                        List<SH_Entities.MonitorInfo> MonitorList = new List<SH_Entities.MonitorInfo>();
                        if (!_alarmDic.ContainsKey(alarmPackAddr))
                        {
                            _alarmDic.Add(alarmPackAddr, new SH_Entities.WarningPack());
                        }
                        alarmCellCount = val[2];
                        _alarmDic[alarmPackAddr].C_Count = alarmCellCount;
                        for (int i = 1; i <= alarmCellCount; i++)//告警状态
                        {
                            // The high nibble, when nonzero, means the cell is balancing. The low
                            // nibble codes 0 normal, 1 low, 2 high and 0xF other error, and any
                            // other value stays None. E.g. 0x12 gives balancing plus high.
                            byte status = val[3 + (i - 1)];
                            int equal = (status >> 4);
                            if (_alarmDic[alarmPackAddr].BalanceStatus_Dic.ContainsKey(i))
                            {
                                _alarmDic[alarmPackAddr].BalanceStatus_Dic[i] = equal > 0;
                            }
                            else
                            {
                                _alarmDic[alarmPackAddr].BalanceStatus_Dic.Add(i, equal > 0);
                            }

                            Int32 low_hig = status & 0x0F;
                            SH_Entities.EnumObj.CellsWaringStatus low_hig_status = SH_Entities.EnumObj.CellsWaringStatus.None;
                            switch (low_hig)
                            {
                                case 0: low_hig_status = SH_Entities.EnumObj.CellsWaringStatus.Normal; break;
                                case 1: low_hig_status = SH_Entities.EnumObj.CellsWaringStatus.Low; break;
                                case 2: low_hig_status = SH_Entities.EnumObj.CellsWaringStatus.Hig; break;
                                case 0xf://15单体保护故障
                                    low_hig_status = SH_Entities.EnumObj.CellsWaringStatus.OtherError;
                                    break;
                                default: break;
                            }
                            if (_alarmDic[alarmPackAddr].VoltWarningStatus_Dic.ContainsKey(i))
                            {
                                _alarmDic[alarmPackAddr].VoltWarningStatus_Dic[i] = low_hig_status;
                            }
                            else
                            {
                                _alarmDic[alarmPackAddr].VoltWarningStatus_Dic.Add(i, low_hig_status);
                            }
                        }
                        int alarmTempCount = val[3 + alarmCellCount];
                        _alarmDic[alarmPackAddr].T_Count = alarmTempCount;
                        for (int i = 1; i <= alarmTempCount; i++)
                        {
                            // Temperature statuses use the whole byte with the same codes, so a
                            // value such as 0x12 maps to None here.
                            byte status = val[3 + alarmCellCount + 1 + (i - 1)];
                            SH_Entities.EnumObj.CellsWaringStatus low_hig_status = SH_Entities.EnumObj.CellsWaringStatus.None;
                            switch (status)
                            {
                                case 0: low_hig_status = SH_Entities.EnumObj.CellsWaringStatus.Normal; break;
                                case 1: low_hig_status = SH_Entities.EnumObj.CellsWaringStatus.Low; break;
                                case 2: low_hig_status = SH_Entities.EnumObj.CellsWaringStatus.Hig; break;
                                case 0xf: low_hig_status = SH_Entities.EnumObj.CellsWaringStatus.OtherError; break;
                                default: break;
                            }
                            if (_alarmDic[alarmPackAddr].TempWarningStatus_Dic.ContainsKey(i))
                            {
                                _alarmDic[alarmPackAddr].TempWarningStatus_Dic[i] = low_hig_status;
                            }
                            else
                            {
                                _alarmDic[alarmPackAddr].TempWarningStatus_Dic.Add(i, low_hig_status);
                            }
                        }
                        _alarmDic[alarmPackAddr].Chg_Curr_Status = val[3 + alarmCellCount + 1 + alarmTempCount];
                        _alarmDic[alarmPackAddr].TotalVolt_Status = val[3 + alarmCellCount + 1 + alarmTempCount + 1];
                        _alarmDic[alarmPackAddr].Dsg_Curr_Status = val[3 + alarmCellCount + 1 + alarmTempCount + 2];
                        //告警状态
                        byte sta1 = val[3 + alarmCellCount + 1 + alarmTempCount + 3];
                        byte sta2 = val[3 + alarmCellCount + 1 + alarmTempCount + 4];
                        byte sta3 = val[3 + alarmCellCount + 1 + alarmTempCount + 5];
                        byte sta4 = val[3 + alarmCellCount + 1 + alarmTempCount + 6];
                        byte sta5 = val[3 + alarmCellCount + 1 + alarmTempCount + 7];
                        byte sta6 = val[3 + alarmCellCount + 1 + alarmTempCount + 8];
                        byte sta7 = val[3 + alarmCellCount + 1 + alarmTempCount + 9];
                        byte sta8 = val[3 + alarmCellCount + 1 + alarmTempCount + 10];
                        byte sta9 = val[3 + alarmCellCount + 1 + alarmTempCount + 11];
                        _alarmDic[alarmPackAddr].Status1 = sta1;
                        _alarmDic[alarmPackAddr].Status2 = sta2;
                        _alarmDic[alarmPackAddr].Status3 = sta3;
                        _alarmDic[alarmPackAddr].Status4 = sta4;
                        _alarmDic[alarmPackAddr].Status5 = sta5;
                        _alarmDic[alarmPackAddr].Status6 = sta6;
                        _alarmDic[alarmPackAddr].Status7 = sta7;
                        _alarmDic[alarmPackAddr].Status8 = sta8;
                        _alarmDic[alarmPackAddr].Status9 = sta9;

                        string warning1 = "";
                        // Protection text is built from the sta1 bits, highest bit first. Bit 0x40
                        // reads as reverse connection when sta3 bit 0x10 is also set, and as short
                        // circuit otherwise. Each entry gets a trailing comma, doubled commas are
                        // collapsed in one pass, and the last comma is trimmed.
                        if ((sta1 & 0x80) == 0x80) { warning1 += (Translate.GetText(158.1, "充电器高压") + ","); }
                        if ((sta1 & 0x40) == 0x40)
                        {
                            if ((sta3 & 0x10) == 0x10) { warning1 += (Translate.GetText(158.2, "反接") + ","); }
                            else { warning1 += (Translate.GetText(158, "短路") + ","); }
                        }
                        if ((sta1 & 0x20) == 0x20) { warning1 += (Translate.GetText(157, "放过流") + ","); }
                        if ((sta1 & 0x10) == 0x10) { warning1 += (Translate.GetText(156, "充过流") + ","); }
                        if ((sta1 & 0x08) == 0x08) { warning1 += (Translate.GetText(155, "总体过放") + ","); }
                        if ((sta1 & 0x04) == 0x04) { warning1 += (Translate.GetText(154, "总压过压") + ","); }
                        if ((sta1 & 0x02) == 0x02) { warning1 += (Translate.GetText(153, "单体过放") + ","); }
                        if ((sta1 & 0x01) == 0x01) { warning1 += (Translate.GetText(152, "单体过压") + ","); }
                        if (!string.IsNullOrEmpty(warning1))
                        {
                            warning1 = warning1.Replace(",,", ",").TrimEnd(',');
                        }

                        string warning2 = "";
                        // The temperature protections come from sta2 bits 0x40 down to 0x01 and
                        // are joined the same way as warning1.
                        if ((sta2 & 0x40) == 0x40) { warning2 += (Translate.GetText(173, "环境低温") + ","); }
                        if ((sta2 & 0x20) == 0x20) { warning2 += (Translate.GetText(172, "环境高温") + ","); }
                        if ((sta2 & 0x10) == 0x10) { warning2 += (Translate.GetText(171.1, "MOS过温") + ","); }
                        if ((sta2 & 0x08) == 0x08) { warning2 += (Translate.GetText(171.2, "放电欠温（电池）") + ","); }
                        if ((sta2 & 0x04) == 0x04) { warning2 += (Translate.GetText(171.3, "充电欠温（电池）") + ","); }
                        if ((sta2 & 0x02) == 0x02) { warning2 += (Translate.GetText(171.4, "放电过温（电池）") + ","); }
                        if ((sta2 & 0x01) == 0x01) { warning2 += (Translate.GetText(171.5, "充电过温") + ","); }
                        if (!string.IsNullOrEmpty(warning2))
                        {
                            warning2 = warning2.Replace(",,", ",").TrimEnd(',');
                        }

                        // ProtectStatus is warning1 alone, warning2 alone, or both joined by a
                        // comma, and it stays empty when neither has an entry.
                        string protectStatus = warning1;
                        if (string.IsNullOrEmpty(protectStatus)) protectStatus = warning2;
                        if (!string.IsNullOrEmpty(warning1) && !string.IsNullOrEmpty(warning2))
                        {
                            protectStatus = warning1 + "," + warning2;
                        }
                        _alarmDic[alarmPackAddr].ProtectStatus = protectStatus;

                        string failure = "";
                        // Failure text comes from sta5 bits 0x80–0x10 and 0x04–0x01. Each text is
                        // taken from Translate by id alone, without a default string.
                        if ((sta5 & 0x80) == 0x80) { failure += (Translate.GetText(171) + ","); }
                        if ((sta5 & 0x40) == 0x40) { failure += (Translate.GetText(170) + ","); }
                        if ((sta5 & 0x20) == 0x20) { failure += (Translate.GetText(169) + ","); }
                        if ((sta5 & 0x10) == 0x10) { failure += (Translate.GetText(168) + ","); }
                        if ((sta5 & 0x04) == 0x04) { failure += (Translate.GetText(167) + ","); }
                        if ((sta5 & 0x02) == 0x02) { failure += (Translate.GetText(166) + ","); }
                        if ((sta5 & 0x01) == 0x01) { failure += (Translate.GetText(165) + ","); }
                        if (!string.IsNullOrEmpty(failure))
                        {
                            failure = failure.Replace(",,", ",").TrimEnd(',');
                        }
                        _alarmDic[alarmPackAddr].FailureStatus = failure;

                        string warningStatus = "";
                        // Warning text combines sta8 and sta9. Unlike the strings above, doubled
                        // commas are collapsed in a loop until none remain.
                        if ((sta8 & 0x80) == 0x80) { warningStatus += (Translate.GetText(164.3) + ","); }
                        if ((sta8 & 0x40) == 0x40) { warningStatus += (Translate.GetText(164.2) + ","); }
                        if ((sta8 & 0x20) == 0x20) { warningStatus += (Translate.GetText(164.1, "放过流") + ","); }
                        if ((sta8 & 0x10) == 0x10) { warningStatus += (Translate.GetText(164, "充过流") + ","); }
                        if ((sta8 & 0x08) == 0x08) { warningStatus += (Translate.GetText(162, "总压低压") + ","); }
                        if ((sta8 & 0x04) == 0x04) { warningStatus += (Translate.GetText(161, "放过压") + ","); }
                        if ((sta8 & 0x02) == 0x02) { warningStatus += (Translate.GetText(160, "单体低压") + ","); }
                        if ((sta8 & 0x01) == 0x01) { warningStatus += (Translate.GetText(159, "单体过压") + ","); }
                        if ((sta9 & 0x80) == 0x80) { warningStatus += (Translate.GetText(164.13, "电量低") + ","); }
                        if ((sta9 & 0x40) == 0x40) { warningStatus += (Translate.GetText(164.12, "MOS高温") + ","); }
                        if ((sta9 & 0x20) == 0x20) { warningStatus += (Translate.GetText(164.11, "环境低温") + ","); }
                        if ((sta9 & 0x10) == 0x10) { warningStatus += (Translate.GetText(164.9, "环境高温") + ","); }
                        if ((sta9 & 0x08) == 0x08) { warningStatus += (Translate.GetText(164.8, "充电电池低温") + ","); }
                        if ((sta9 & 0x04) == 0x04) { warningStatus += (Translate.GetText(164.7, "放电电池低温") + ","); }
                        if ((sta9 & 0x02) == 0x02) { warningStatus += (Translate.GetText(164.6, "放电电池高温") + ","); }
                        if ((sta9 & 0x01) == 0x01) { warningStatus += (Translate.GetText(164.5, "充电电池高温") + ","); }
                        while (warningStatus.Contains(",,")) { warningStatus = warningStatus.Replace(",,", ","); }
                        warningStatus = warningStatus.TrimEnd(',');
                        _alarmDic[alarmPackAddr].WarningStatus = warningStatus;
                        _monitorCache.HasGetAlarmPack = true;
                        #region 显示通讯数据
                        // The snapshot reads _analogDic[alarmPackAddr], so the latest analog reply
                        // must be for the same address. Otherwise the lookup throws, the outer
                        // catch drops the reply and RecStatus stays Reqesting.
                        SH_Entities.MonitorInfo cache = new SH_Entities.MonitorInfo()
                        {
                            LanguageName = Translate.ToolLanguageName,
                            Adr = _monitorCache.Adr,
                            Version = _monitorCache.Version,
                            HasGetVersion = _monitorCache.HasGetVersion,
                            BmsSn = _monitorCache.BmsSn,
                            PackSn = _monitorCache.PackSn,
                            HasGetBarCode = _monitorCache.HasGetBarCode,
                            CommStatus = SH_Entities.EnumObj.Communication.OK,
                            PackNo = alarmPackAddr,
                            AnalogPackNinfo = (SH_Entities.AnalogPack)SH_Entities.ObjectCopy.Copy(_analogDic[alarmPackAddr]),
                            HasGetAnalogPack = _monitorCache.HasGetAnalogPack,
                            AlarmPackNinfo = (SH_Entities.WarningPack)SH_Entities.ObjectCopy.Copy(_alarmDic[alarmPackAddr]),
                            HasGetAlarmPack = _monitorCache.HasGetAlarmPack,
                            CreateTime = DateTime.Now,
                        };
                        // UiMonitorDic is shared with the progress timer and CommStatusReset, so
                        // every access goes through this lock.
                        lock (UiMonitorDic)
                        {
                            // The entry for this pack address is replaced or added. Its CommStatus
                            // of OK is what the progress timer counts as a success.
                            if (UiMonitorDic.ContainsKey(alarmPackAddr))
                            {
                                UiMonitorDic[alarmPackAddr] = cache;
                            }
                            else
                            {
                                UiMonitorDic.Add(alarmPackAddr, cache);
                            }
                        }
                        // A data row is written through DataRowSet only once the serial, analog
                        // and alarm data have all been read. HasGetVersion is not required.
                        if (cache.HasGetBarCode && cache.HasGetAnalogPack && cache.HasGetAlarmPack) { MonitorList.Add(cache); }
                        if (MonitorList.Count > 0)
                        {
                            DataRowSet(MonitorList);
                        }
                        // Success is reported only after UiMonitorDic and the data rows are
                        // updated.
                        lock (SerialPort_Info) { SerialPort_Info.RecStatus = SH_Entities.EnumObj.RequestStatus.Success; }
                        #endregion
                        break;
                }
            }
            catch (Exception)
            { }
        }

        #endregion DeFrame Coordinates

        #region 显示数据

        /// <summary>
        /// Sets each stored snapshot to None in place, under the same lock the poller and progress
        /// timer use. The timer then counts neither success nor timeout until new states are
        /// written.
        /// </summary>
        private void CommStatusReset()
        {
            lock (UiMonitorDic)
            {
                foreach (var item in UiMonitorDic)
                {
                    item.Value.CommStatus = SH_Entities.EnumObj.Communication.None;
                }
            }
        }

        #endregion

        #region ReadBtn Coordinates

        /// <summary>
        /// Handles replies to commands issued by buttons. The return code is at characters 7–8, and
        /// for 0x88–0x8a the first data byte at characters 13–14 drives the switch labels. A
        /// command not listed here, or a 0x88 status byte not listed, leaves msg empty and the
        /// frame goes to DeFrame_BtnRead_2. Otherwise Message and RecStatus are set, with Success
        /// only for return code 0. Exceptions are swallowed.
        /// </summary>
        private void DeFrame_BtnRead_1(SH_Entities.Model md)
        {
            try
            {
                byte retCode = byte.Parse(Encoding.ASCII.GetString(md.FrameData, 7, 2), System.Globalization.NumberStyles.HexNumber);
                string msg = "";
                switch (md.Cmd)
                {
                    case 0x88://充电设置
                        if (retCode == 0)
                        {
                            byte st = byte.Parse(Encoding.ASCII.GetString(md.FrameData, 13, 2), System.Globalization.NumberStyles.HexNumber);
                            // The status byte selects the switch: 0x0C/0x0D turn the button5 pair
                            // off/on, 0x06/0x07 turn the button11 pair on/off, and 0x0A/0x0B turn
                            // button6 on/off. 0x08 and 0x09 only set a message.
                            switch (st)
                            {
                                case 0xc:
                                    msg = Translate.GetText(59);
                                    SetSwitchState(button5, lblMainPvState, false);
                                    break;
                                case 0xd:
                                    msg = Translate.GetText(59);
                                    SetSwitchState(button5, lblMainPvState, true);
                                    break;
                                case 0x06:
                                    msg = Translate.GetText(59);
                                    SetSwitchState(button11, lblPowerDrawState, true);
                                    break;
                                case 0x07:
                                    msg = Translate.GetText(59);
                                    SetSwitchState(button11, lblPowerDrawState, false);
                                    break;
                                case 0x08:
                                    msg = Translate.GetText(178, "充电限流设置成功");
                                    break;
                                case 0x09:
                                    msg = Translate.GetText(179, "5A charge current limit set success");
                                    break;
                                case 0xa:
                                    msg = Translate.GetText(59);
                                    SetSwitchState(button6, lblBackup1State, true);
                                    break;
                                case 0xb:
                                    msg = Translate.GetText(59);
                                    SetSwitchState(button6, lblBackup1State, false);
                                    break;
                            }
                        }
                        else
                        {
                            msg = MyInvokeSet.GetCmdMsg(retCode);
                        }
                        break;
                    case 0x89://放电设置
                        if (retCode == 0)
                        {
                            byte st = byte.Parse(Encoding.ASCII.GetString(md.FrameData, 13, 2), System.Globalization.NumberStyles.HexNumber);
                            // Bit 0x02 of the status byte sets the DI1 switch. Both branches give
                            // the same message text.
                            SetSwitchState(button2, lblDI1State, (st & 0x02) != 0);
                            if ((st & 0x02) == 0x02)
                            {
                                msg = Translate.GetText(59);
                            }
                            else
                            {
                                msg = Translate.GetText(59);
                            }
                        }
                        else
                        {
                            msg = MyInvokeSet.GetCmdMsg(retCode);
                        }
                        break;
                    case 0x8a://充放电控制
                        if (retCode == 0)
                        {
                            byte st = byte.Parse(Encoding.ASCII.GetString(md.FrameData, 13, 2), System.Globalization.NumberStyles.HexNumber);
                            // Bit 0x04 of the status byte sets the DI2 switch. Both branches give
                            // the same message text.
                            SetSwitchState(button3, lblDI2State, (st & 0x04) != 0);
                            if ((st & 0x04) == 0x04)
                            {
                                msg = Translate.GetText(59);
                            }
                            else
                            {
                                msg = Translate.GetText(59);
                            }
                        }
                        else
                        {
                            msg = MyInvokeSet.GetCmdMsg(retCode);
                        }
                        break;
                    case 0x8b://充放电开关
                        if (retCode == 0)
                        {
                            // On success, MonitoringOff is queued on a pool thread if monitoring
                            // is on, so this handler returns without waiting for it.
                            if (IsMonitoringOn)
                            {
                                ThreadPool.QueueUserWorkItem(_ => MonitoringOff());
                            }
                            Thread.Sleep(1);
                            msg = Translate.GetText(59);
                        }
                        else
                        {
                            msg = MyInvokeSet.GetCmdMsg(retCode);
                        }
                        break;
                    case 0x94://电流断续式充电设置
                        if (retCode == 0)
                        {
                            msg = Translate.GetText(180, "间隙式充电门限设置成功");
                        }
                        else
                        {
                            msg = MyInvokeSet.GetCmdMsg(retCode);
                        }
                        break;
                    case 0xdd://旋转通道
                        if (retCode == 0)
                        {
                            msg = Translate.GetText(59, "设置成功");
                        }
                        else
                        {
                            msg = MyInvokeSet.GetCmdMsg(retCode);
                        }
                        break;
                }
                // An empty msg means this method did not recognise the reply, so the frame is
                // passed on to DeFrame_BtnRead_2.
                if (string.IsNullOrEmpty(msg))
                {
                    DeFrame_BtnRead_2(md);
                }
                else
                {
                    SerialPort_Info.Message = msg;
                    SerialPort_Info.RecStatus = retCode == 0 ? SH_Entities.EnumObj.RequestStatus.Success : SH_Entities.EnumObj.RequestStatus.Error;
                }
            }
            catch (Exception)
            { }
        }

        #endregion ReadBtn Coordinates

        #region 委托实现

        /// <summary>
        /// Called from any thread, this re-invokes itself on the UI thread and blocks until that
        /// finishes. The number is selected by its text, e.g. 5 selects the item "5", so it only
        /// matches string items.
        /// </summary>
        private void ComboBoxSelectedItem(ComboBox comboBox, int value)
        {
            if (comboBox.InvokeRequired)
            {
                ComboBoxSelectedItemCallback method = new ComboBoxSelectedItemCallback(ComboBoxSelectedItem);
                comboBox.Invoke(method, comboBox, value);
            }
            else
            {
                comboBox.SelectedItem = (value.ToString() ?? "");
            }
        }

        /// <summary>
        /// Runs GetParams_Click on the UI thread with button28 as sender and null event args,
        /// whichever thread calls it.
        /// </summary>
        private void SetButtonEvent()
        {
            if (button28.InvokeRequired)
            {
                ButtonEventCallback method = new ButtonEventCallback(SetButtonEvent);
                Invoke(method);
            }
            else
            {
                GetParams_Click(button28, null);
            }
        }

        /// <summary>
        /// With a value, sets the bar directly, as Progress(1) does after timeouts. With null, it
        /// steps once. At Maximum, _isNewCycle alternates, so after the first wrap the bar stays
        /// full for one extra call and then restarts at 1.
        /// </summary>
        private void Progress(int? val = null)
        {
            if (prBar.InvokeRequired)
            {
                ProgressCallback method = new ProgressCallback(Progress);
                prBar.Invoke(method, val);
            }
            else
            {
                if (val != null)
                {
                    prBar.Value = (int)val;
                }
                else
                {
                    if (prBar.Value < prBar.Maximum)
                    {
                        prBar.PerformStep();
                    }
                    else
                    {
                        if (_isNewCycle)
                        {
                            prBar.Value = prBar.Maximum;
                            _isNewCycle = false;
                        }
                        else
                        {
                            prBar.Value = 1;
                            _isNewCycle = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The one-shot timer fires first after 100 ms. The callback rearms it for 300 ms in its
        /// finally block, so a tick never starts before the previous one ends, and ticks keep
        /// running after an exception.
        /// </summary>
        private void ProgressTimerStart()
        {
            TimerCallback timerCallback = new TimerCallback(ProgressTimer_CallBack);
            _progressTimer = new System.Threading.Timer(timerCallback);
            _progressTimer.Change(100, Timeout.Infinite);
        }

        private void ProgressTimer_CallBack(object obj)
        {
            try
            {
                // The tick blocks here until the pause event is set, which also delays the next
                // rearm.
                Monitoring_PauseEvent.WaitOne();
                if (IsMonitoringRunning)
                {
                    int succ = 0;
                    int timeout = 0;
                    // Counts OK and TimeOut entries for each polled address under the UiMonitorDic
                    // lock. An address missing from the dictionary throws, the catch ends the tick
                    // and the finally rearms the timer.
                    lock (UiMonitorDic)
                    for (byte i = MonitorAddr_From; i <= MonitoringAddr_To; i++)
                    {
                        if (UiMonitorDic[i].CommStatus == SH_Entities.EnumObj.Communication.OK)
                        {
                            succ++;
                        }
                        else if (UiMonitorDic[i].CommStatus == SH_Entities.EnumObj.Communication.TimeOut)
                        {
                            timeout++;
                        }
                    }
                    // Any OK address wins over timeouts: the bar turns green, steps, and OutTime
                    // resets. When no address is OK or TimeOut, the bar is left as it is.
                    if (succ > 0)
                    {
                        OutTime = 0;
                        Translate.GetText(666, "正常", prBar);
                        SetProgressBarXColor(prBar, Color.FromArgb(46, 197, 102));
                        Progress();
                        // Writes the PC time to the board automatically, up to 3 tries.
                        if (chkBmsTimeAutoWrite.Checked && Time_AutoWrite_times < 3 && !IsBtnRequesting && !IsHistoryGetting)
                        {
                            // Info_Send carries year minus 2000, then month, day, hour, minute and
                            // second, one byte each. It is sent as CID2 0xA1 to the shown address
                            // on a pool thread.
                            DateTime time = DateTime.Now;
                            SH_Entities.FrameInfo fmInfo = new SH_Entities.FrameInfo
                            {
                                Reading_Type = SH_Entities.EnumObj.ReadingType.ByBtn,
                                GetOrSet = SH_Entities.EnumObj.Get_or_Set.Set,
                                Info_Send = new byte[] { (byte)(time.Year - 2000), (byte)time.Month, (byte)time.Day, (byte)time.Hour, (byte)time.Minute, (byte)time.Second },
                                Adr = Display_addr,
                                CID2 = 0xA1,
                                SendAtTime = time
                            };
                            ThreadPool.QueueUserWorkItem(_ => SendCmd_ByBtn(null, fmInfo, false));
                        }
                    }
                    else if (timeout > 0)
                    {
                        // OutTime counts ticks with no OK address but at least one timeout. Past
                        // 200 it drops back to 5, which is still above 4, so it stays bounded
                        // while still counting as a long outage. After more than four such ticks,
                        // Time_AutoWrite_times resets, letting the clock write run again once
                        // replies return.
                        OutTime++;
                        if (OutTime>200)OutTime = 5;
                        if (OutTime > 4)
                        {
                            Time_AutoWrite_times = 0;
                        }
                        Translate.GetText(79, "通讯超时", prBar);
                        SetProgressBarXColor(prBar, Color.Red);
                        Progress(1);
                    }
                }
            }
            catch { }
            finally
            {
                _progressTimer.Change(300, Timeout.Infinite);
            }
        }

        #endregion 委托实现
        
        #region 界面功能
        /// <summary>
        /// Re-invokes itself on the label's UI thread when needed. On shows in blue and off in
        /// gray, and the text comes from Translate.GetText with the label passed in.
        /// </summary>
        private static void SetLabelOnOff(Label label, bool isOn)
        {
            if (label.InvokeRequired)
            {
                LabelOnOffCallback method = new LabelOnOffCallback(SetLabelOnOff);
                label.Invoke(method, label, isOn);
            }
            else
            {
                if (isOn)
                {
                    label.ForeColor = Color.Blue;
                    Translate.GetText(599, "开", label);
                }
                else
                {
                    label.ForeColor = Color.Gray;
                    Translate.GetText(600, "关", label);
                }
            }
        }


        /// <summary>
        /// 开关按钮的状态：Tag 与状态标签
        /// </summary>
        private static void SetSwitchState(Button button, Label label, bool isOn)
        {
            // The Tag is written on the calling thread, and only the label update is marshalled to
            // the UI thread.
            button.Tag = isOn ? "ON" : "OFF";
            SetLabelOnOff(label, isOn);
        }

        #endregion 界面功能


        #region DataGridView Set
        /// <summary>
        /// Re-invokes itself on the UI thread with all arguments. On the first call, when the grid
        /// has no columns, the columns are built from the temperature count, so the first row fixes
        /// the layout for later rows.
        /// </summary>
        private void SetDataGridView(
            string time, List<ushort> cells, ushort maxCell, ushort minCell, List<ushort> temps,
            double current, double packVoltage, ulong spareCapacity, ulong fullCapacity,
            string protection, string fault, string alarm)
        {
            if (dataGridView1.InvokeRequired)
            {
                SetDataGridView_Callback method = new SetDataGridView_Callback(SetDataGridView);
                Invoke(method, time, cells, maxCell, minCell, temps, current, packVoltage, spareCapacity, fullCapacity,
                protection, fault, alarm);
            }
            else
            {
                if (dataGridView1.Columns.Count <= 0)
                {
                    DataGridViewAddColumn(temps.Count);
                }
                DataGridViewAddRow(time, cells, maxCell, minCell, temps, current, packVoltage, spareCapacity, fullCapacity,
                protection, fault, alarm);
            }
        }
        #endregion DataGridView Set

        #region From_To

        /// <summary>
        /// Inclusive count, e.g. From 1 and To 4 give 4.
        /// </summary>
        int PollingCount { get { return MonitoringAddr_To - MonitorAddr_From + 1; } }

        #endregion From_To

        #region 监控地址范围选择
        /// <summary>
        /// A new start address rebuilds the end list from the start up to 0x3F (63). Selecting
        /// index 0 raises CmbxAddrTo_SelectedIndexChanged, so To resets to From and the display
        /// list is rebuilt in turn. A change event from clearing the list meets that handler's
        /// SelectedIndex &lt; 0 guard.
        /// </summary>
        private void AddrFrom_Changed(object sender, EventArgs e)
        {
            if (cmbxAddrFrom.SelectedIndex < 0) return;
            MonitorAddr_From = byte.Parse(cmbxAddrFrom.SelectedItem?.ToString() ?? "");

            cmbxAddrTo.Items.Clear();
            cmbxAddrTo.SelectedIndex = -1;
            for (int i = MonitorAddr_From; i <= 0x3F; i++)
            {
                cmbxAddrTo.Items.Add(i.ToString() ?? "");
            }
            cmbxAddrTo.SelectedIndex = 0;
        }

        /// <summary>
        /// Rebuilds the display list from From to To. Selecting its first item raises
        /// CmbxDisplayAddr_SelectedIndexChanged, which sets Display_addr to From.
        /// </summary>
        private void CmbxAddrTo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cmbxAddrTo.SelectedIndex < 0) return;
            MonitoringAddr_To = byte.Parse(cmbxAddrTo.SelectedItem.ToString());
            cmbxDisplayAddr.Items.Clear();
            for (int i = MonitorAddr_From; i <= MonitoringAddr_To; i++)
            {
                cmbxDisplayAddr.Items.Add(i.ToString());
            }
            cmbxDisplayAddr.SelectedIndex = 0;
        }

        private void CmbxDisplayAddr_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cmbxDisplayAddr.SelectedIndex < 0) return;
            // The display timer skips its pass while the shown address changes.
            IsDisplay_ManualChanging = true;
            Display_addr = byte.Parse(cmbxDisplayAddr.SelectedItem.ToString());
            IsDisplay_ManualChanging = false;
        }

        private void ChkIsAutoDisplay_CheckedChanged(object sender, EventArgs e)
        {
            IsAutoDisplay = chkIsAutoDisplay.Checked;
        }
        #endregion 监控地址范围选择
    }

}
