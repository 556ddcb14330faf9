using System;
using System.Drawing;
using System.Windows.Forms;

namespace DorlaLio
{
    /// <summary>
    /// 询问框：显示Msg，确定返回DialogResult.OK，取消返回DialogResult.Cancel
    /// </summary>
    public class FrmAsk : Form
    {
        private readonly InvokeSet _invokeSet;
        private readonly Label _lblMsg = new Label { Name = "LblMsg", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

        public FrmAsk(InvokeSet invokeSet)
        {
            _invokeSet = invokeSet;
            Name = "FrmAsk";
            Text = Translate.GetText(695, "提示", null);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(320, 120);
            var btnOK = new Button { Name = "BtnOK", Text = Translate.GetText(691, "确定", null), DialogResult = DialogResult.OK, AutoSize = true };
            var btnCancel = new Button { Name = "BtnCancel", Text = Translate.GetText(692, "取消", null), DialogResult = DialogResult.Cancel, AutoSize = true };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(6) };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnOK);
            Controls.Add(_lblMsg);
            Controls.Add(buttons);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// 询问的文字
        /// </summary>
        public string Msg
        {
            get => _lblMsg.Text;
            set
            {
                _lblMsg.Text = value;
                ClientSize = new Size(Math.Max(320, _invokeSet.GetWidthOfWord(value, _lblMsg.Font) + 40), ClientSize.Height);
            }
        }
    }
}
