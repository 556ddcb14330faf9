using System;
using static SH_Entities.EnumObj;

namespace SH_Entities
{
    /// <summary>
    /// 应答信息
    /// </summary>
    [Serializable]
    public class ResponseInfo
    {
        public object RecBoj { get; set; }
        public byte[] RecFrameBytes { get; set; }
        public string ResponeMessage { get; set; }
        public RequestStatus Result_Status { get; set; }
    }
}
