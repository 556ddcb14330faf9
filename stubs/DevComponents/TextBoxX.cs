// Stand-in for TextBoxX of the commercial DevComponents DotNetBar WinForms control suite: a plain TextBox.
using System.Windows.Forms;

namespace DevComponents.DotNetBar.Controls
{
    public class TextBoxX : TextBox
    {
    }
}
