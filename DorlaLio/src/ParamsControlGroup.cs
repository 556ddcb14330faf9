using System.Windows.Forms;
using DevComponents.DotNetBar.Controls;

namespace DorlaLio
{
    /// <summary>
    /// 保护参数的输入框和它的标签
    /// </summary>
    public class ParamsControlGroup
    {
        public TextBoxX Param_TextBoxX { get; set; }
        public Label Param_Label { get; set; }
    }
}
