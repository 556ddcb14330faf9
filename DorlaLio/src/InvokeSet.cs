using System;
using System.Drawing;
using System.Windows.Forms;
using SH_Entities;

namespace DorlaLio
{
    /// <summary>
    /// 跨线程操作控件：每个方法在控件的UI线程上执行
    /// </summary>
    public class InvokeSet
    {
        /// <summary>
        /// .xls 一个工作表的最大行数
        /// </summary>
        public int Sheet_MaxRowCount { get; } = 65536;

        private static void Run(Control c, Action a)
        {
            if (c.InvokeRequired) c.Invoke(a);
            else a();
        }

        private static T Get<T>(Control c, Func<T> f)
        {
            return c.InvokeRequired ? (T)c.Invoke(f) : f();
        }

        public void SetText(Control c, string text) => Run(c, () => c.Text = text);

        public void SetEnabled(Control c, bool enabled) => Run(c, () => c.Enabled = enabled);

        public void SetCheckBox(CheckBox chk, bool isChecked) => Run(chk, () => chk.Checked = isChecked);

        /// <summary>
        /// 设置文字（用于参数输入框）
        /// </summary>
        public void SetComboBoxTxt(Control c, string text) => Run(c, () => c.Text = text);

        /// <summary>
        /// 选中文字相同的项，没有则不选
        /// </summary>
        public void SetComboBoxItem(ComboBox cmb, string text) => Run(cmb, () => cmb.SelectedIndex = cmb.FindStringExact(text));

        public void SetComboxSelectedObj(ComboBox cmb, object obj) => Run(cmb, () => cmb.SelectedItem = obj);

        /// <summary>
        /// 选中项的文字，没有选中项时为输入的文字
        /// </summary>
        public string GetComboxSelectedItem(ComboBox cmb) =>
            Get(cmb, () => cmb.SelectedItem != null ? cmb.GetItemText(cmb.SelectedItem) : cmb.Text);

        public void SetColor(Control c, Color color, bool isBack) => Run(c, () =>
        {
            if (isBack) c.BackColor = color;
            else c.ForeColor = color;
        });

        public void ListBoxRemoveItem(ListBox lst, string item) => Run(lst, () => lst.Items.Remove(item));

        public void FormActivate(Form frm) => Run(frm, frm.Activate);

        /// <summary>
        /// 在owner的UI线程上弹出模态提示框
        /// </summary>
        public DialogResult MessageBox(Form owner, string text, string caption = null)
        {
            return Get(owner, () => System.Windows.Forms.MessageBox.Show(
                (IWin32Window)owner.TopLevelControl ?? owner, text,
                caption ?? Translate.GetText(695, "提示", null)));
        }

        /// <summary>
        /// 收发记录加一行（时间、方向、数据、CID2、说明），并滚动到最新一行
        /// </summary>
        public void RS_ViewRowAdd(DataGridView dgv, FrameData fd) => Run(dgv, () =>
        {
            int index = dgv.Rows.Add(fd.Time_Str, fd.Direction, fd.Data_Str, fd.Cmd_Hex, fd.About);
            try { dgv.CurrentCell = dgv.Rows[index].Cells[0]; } // scrolls the new row into view
            catch { } // no display area to scroll yet
        });

        /// <summary>
        /// 返回码(RTN)不为0时的说明
        /// </summary>
        public string GetCmdMsg(byte rtn)
        {
            switch (rtn)
            {
                case 1: return Translate.GetText(681, "版本号错误(VER)", null);
                case 2: return Translate.GetText(682, "校验和错误(CHKSUM)", null);
                case 3: return Translate.GetText(683, "长度校验错误(LCHKSUM)", null);
                case 4: return Translate.GetText(684, "CID2无效", null);
                case 5: return Translate.GetText(685, "命令格式错误", null);
                case 6: return Translate.GetText(686, "无效数据", null);
                default: return string.Format(Translate.GetText(687, "未知返回码 {0}", null), rtn);
            }
        }

        public int GetWidthOfWord(string text, Font font) => TextRenderer.MeasureText(text ?? "", font).Width;

        /// <summary>
        /// 画一个像素宽的边框
        /// </summary>
        public void Panel_Paint(object sender, PaintEventArgs e) => DrawBorder(sender, e, Color.DarkGray);

        public void PanelSH_Paint(object sender, PaintEventArgs e) => DrawBorder(sender, e, Color.LightSteelBlue);

        private static void DrawBorder(object sender, PaintEventArgs e, Color color)
        {
            if (sender is Control c)
                ControlPaint.DrawBorder(e.Graphics, c.ClientRectangle, color, ButtonBorderStyle.Solid);
        }
    }
}
