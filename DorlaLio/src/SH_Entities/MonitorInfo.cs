using System;
using static SH_Entities.EnumObj;

namespace SH_Entities
{
    /// <summary>
    /// 一个地址的监控信息
    /// </summary>
    [Serializable]
    public class MonitorInfo
    {
        public string LanguageName { get; set; }
        public string Adr { get; set; }
        public string Version { get; set; }
        public string BmsSn { get; set; }
        public string PackSn { get; set; }
        public bool HasGetVersion { get; set; }
        public bool HasGetBarCode { get; set; }
        public bool HasGetAnalogPack { get; set; }
        public bool HasGetAlarmPack { get; set; }
        public Communication CommStatus { get; set; }
        public int PackNo { get; set; }
        public AnalogPack AnalogPackNinfo { get; set; }
        public WarningPack AlarmPackNinfo { get; set; }
        public DateTime CreateTime { get; set; }
        public int TimeOutNum { get; set; }
    }
}
