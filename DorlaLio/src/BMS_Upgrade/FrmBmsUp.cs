using System.Windows.Forms;
using DorlaLio;
using static SH_Entities.EnumObj;

namespace BMS_Upgrade
{
    /// <summary>
    /// 升级页面：升级密码输入。主窗体的密码可代替它（IsPwdFromParentForm）。
    /// </summary>
    public class FrmBmsUp : Form
    {
        public Label LblUpdatePwd;
        public TextBox TxtPwd;
        public bool IsPwdFromParentForm;

        public FrmBmsUp(InvokeSet invokeSet, CommunicationType communicationType)
        {
            Name = "FrmBmsUp";
            LblUpdatePwd = new Label { Name = "LblUpdatePwd", AutoSize = true, Anchor = AnchorStyles.Left };
            // Keeps the key in Tag, so a language switch translates it too.
            Translate.GetText(694, "升级密码", LblUpdatePwd);
            TxtPwd = new TextBox { Name = "TxtPwd", PasswordChar = '*', Width = 160 };
            var panel = new FlowLayoutPanel { Name = "PnlUpPwd", Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
            panel.Controls.Add(LblUpdatePwd);
            panel.Controls.Add(TxtPwd);
            Controls.Add(panel);
        }
    }
}
