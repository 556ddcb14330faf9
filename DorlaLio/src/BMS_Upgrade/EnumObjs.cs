namespace BMS_Upgrade
{
    public class EnumObjs
    {
        /// <summary>
        /// None is 0, the default for an unset upgrade kind.
        /// </summary>
        public enum UpType
        {
            None,
            P,
            R
        }
        /// <summary>
        /// None is declared first, so it is 0 and an unset field stays apart from Exit. Values
        /// follow declaration order, so reordering members changes any stored or compared integers.
        /// </summary>
        public enum RuningType
        {
            None,
            /// <summary>
            /// 退出
            /// </summary>
            Exit,
            /// <summary>
            /// 正在执行
            /// </summary>
            Runing,
            /// <summary>
            /// 升级成功
            /// </summary>
            Success
        }
        public enum RequestType
        {
            None,
            G_askMain,
            G_askMain_success
        }
        /// <summary>
        /// None is 0, so a default or fresh RequestStatus means not requested.
        /// </summary>
        public enum RequestStatus
        {
            /// <summary>
            /// 未请求
            /// </summary>
            None,
            /// <summary>
            /// 请求中
            /// </summary>
            Requesting,
            /// <summary>
            /// 请求完成：取得Json
            /// </summary>
            Ok,
            /// <summary>
            /// 请求失败
            /// </summary>
            Error
        }
    }
}
