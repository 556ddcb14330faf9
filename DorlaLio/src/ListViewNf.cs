using System.Windows.Forms;

namespace DorlaLio
{
    /// <summary>
    /// 不闪烁的ListView（双缓冲绘制）
    /// </summary>
    public class ListViewNf : ListView
    {
        public ListViewNf()
        {
            DoubleBuffered = true;
        }
    }
}
