/*
 * Holds one setting's name with its allowed minimum, maximum, step and default value, all as
 * doubles.
 */
namespace TelsaTec
{
    /// <summary>
    /// 参数范围（ParamSetting.xml 的一项）
    /// </summary>
    public class Param
    {
        public string name { get; set; }
        public double min { get; set; }
        public double max { get; set; }
        public double interval { get; set; }
        public double defaultval { get; set; }
    }
}
