    namespace TelsaTec
    {
        /// <summary>
        /// Plain data record with public setters and no validation. Hex holds the function code as
        /// text, so nothing checks its format. Unset string properties stay null.
        /// </summary>
        public class InterverProtocolInfo
        {
            /// <summary>
            /// 终端寄存器ID
            /// </summary>
            public int Id { get; set; }

            /// <summary>
            /// 类型名称
            /// </summary>
            public string TypeName { get; set; }

            /// <summary>
            /// 功能码
            /// </summary>
            public string Hex { get; set; }

            /// <summary>
            /// 英文名称
            /// </summary>
            public string EnName { get; set; }

            /// <summary>
            /// 中文名称
            /// </summary>
            public string CnName { get; set; }

            /// <summary>
            /// 显示名称
            /// </summary>
            public string DisplayName { get; set; }
        }
    }
