/*
 * Holds a pack's warning state: the counts C_Count and T_Count, balance flags and cell voltage and
 * temperature warning states in dictionaries keyed by int, raw status bytes and three status
 * texts. The class is serializable, so ObjectCopy can deep-copy a whole pack, dictionaries
 * included.
 */
using System;
using System.Collections.Generic;
using static SH_Entities.EnumObj;

namespace SH_Entities
{
    /// <summary>
    /// 告警量
    /// </summary>
    [Serializable]
    public class WarningPack
    {
        public int C_Count { get; set; }
        public int T_Count { get; set; }
        /// <summary>
        /// The dictionaries start empty rather than null, so callers can add entries or iterate
        /// them without a null check.
        /// </summary>
        public Dictionary<int, bool> BalanceStatus_Dic { get; set; } = new Dictionary<int, bool>();
        public Dictionary<int, CellsWaringStatus> VoltWarningStatus_Dic { get; set; } = new Dictionary<int, CellsWaringStatus>();
        public Dictionary<int, CellsWaringStatus> TempWarningStatus_Dic { get; set; } = new Dictionary<int, CellsWaringStatus>();
        public byte Chg_Curr_Status { get; set; }
        public byte TotalVolt_Status { get; set; }
        public byte Dsg_Curr_Status { get; set; }
        public byte Status1 { get; set; }
        public byte Status2 { get; set; }
        public byte Status3 { get; set; }
        public byte Status4 { get; set; }
        public byte Status5 { get; set; }
        public byte Status6 { get; set; }
        public byte Status7 { get; set; }
        public byte Status8 { get; set; }
        public byte Status9 { get; set; }
        public string ProtectStatus { get; set; }
        public string FailureStatus { get; set; }
        public string WarningStatus { get; set; }
    }
}
