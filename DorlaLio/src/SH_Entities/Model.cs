using System;
using static SH_Entities.EnumObj;

namespace SH_Entities
{
    /// <summary>
    /// 待解析的帧
    /// </summary>
    [Serializable]
    public class Model
    {
        public byte Adr { get; set; }
        public byte Cmd { get; set; }
        public byte[] Info { get; set; }
        public byte[] FrameData { get; set; }
        public ReadingType OperationType { get; set; }
    }
}
