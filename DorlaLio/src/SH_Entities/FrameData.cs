using System;

namespace SH_Entities
{
    /// <summary>
    /// 收发记录的一行
    /// </summary>
    [Serializable]
    public class FrameData
    {
        public string Time_Str { get; set; }
        public string Direction { get; set; }
        public string Data_Str { get; set; }
        public string Cmd_Hex { get; set; }
        public string About { get; set; }
    }
}
