using System;
using DorlaLio.Common;
using static SH_Entities.EnumObj;

namespace SH_Entities
{
    /// <summary>
    /// 一次请求的帧信息
    /// </summary>
    [Serializable]
    public class FrameInfo
    {
        public byte Adr { get; set; }
        public byte CID2 { get; set; }
        public string CID2_Name { get; set; }
        public CmdIndex CmdIndex { get; set; }
        public Get_or_Set GetOrSet { get; set; }
        public byte[] Info_Send { get; set; }
        public ReadingType Reading_Type { get; set; }
        public DateTime SendAtTime { get; set; }
        public string Message { get; set; }
        public byte[] RecBytes { get; set; }
        public object RecObj { get; set; }
        public RequestStatus RecStatus { get; set; }
        public bool IsMonitorBytesAllRec { get; set; }

        public byte[] GetBytes_ForSend(string ver)
        {
            return FrameSetting.GetFrame(Info_Send, Adr, CID2, ver);
        }
    }
}
