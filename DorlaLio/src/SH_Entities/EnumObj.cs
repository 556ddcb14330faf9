namespace SH_Entities
{
    /// <summary>
    /// 枚举集合
    /// </summary>
    [System.Serializable]
    public class EnumObj
    {
        public enum RequestStatus { None, Reqesting, Success, Fail, TimeOut, Error, MisP }
        public enum ImageName { None, Loading, OK, Warning }
        public enum ReadingType { None, Monitoring, ByBtn }
        public enum Get_or_Set { Get, Set }
        public enum CmdIndex { None, First, Other, Last }
        public enum HistoryResult { None, Ok, NoMore, Faild }
        public enum CommunicationType { RS485, RS232 }
        public enum Communication { None, OK, TimeOut, MisP }
        public enum CellsWaringStatus { None, Normal, Low, Hig, OtherError }
        public enum LoginType { None, SuperAdmin, Admin, User, 生产工程师 }
    }
}
