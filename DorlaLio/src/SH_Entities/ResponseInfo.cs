/*
 * Holds one reply (decoded object, raw frame bytes, message text and request status) and is
 * serializable, so ObjectCopy can deep-copy it.
 */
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
        public object RecObj { get; set; }
        public byte[] RecFrameBytes { get; set; }
        public string ResponseMessage { get; set; }
        public RequestStatus Result_Status { get; set; }
    }
}
