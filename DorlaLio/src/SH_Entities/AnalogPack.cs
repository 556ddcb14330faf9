using System;
using System.Collections.Generic;

namespace SH_Entities
{
    /// <summary>
    /// 模拟量
    /// </summary>
    [Serializable]
    public class AnalogPack
    {
        public int C_Count { get; set; }
        public int T_Count { get; set; }
        public Dictionary<int, int> Volts_Dic { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, double> Temperatures_Dic { get; set; } = new Dictionary<int, double>();
        public bool Has_EnvT { get; set; }
        public bool Has_MosT { get; set; }
        public double? EnvT { get; set; }
        public double? MosT { get; set; }
        public double Curr { get; set; }
        public double TotalVolt { get; set; }
        public uint Rcc { get; set; }
        public uint Fcc { get; set; }
        public uint Dcc { get; set; }
        public ushort CycleTimes { get; set; }
        public ushort SOH { get; set; }
        public byte SOC { get; set; }
    }
}
