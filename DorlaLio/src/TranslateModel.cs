/*
 * Key is a double, which keeps keys such as 612.01 and 612.1 apart, and Msg holds the text of the
 * loaded language.
 */
namespace DorlaLio
{
    /// <summary>
    /// 翻译表的一行：键、类型(ui/msg)、控件全名、备注和所选语言的文字
    /// </summary>
    public class TranslateModel
    {
        public string TranslateAs { get; set; }
        public string MsgType { get; set; }
        public string ControlFullName { get; set; }
        public string Note { get; set; }
        public string Msg { get; set; }
        public double Key { get; set; }
    }
}
