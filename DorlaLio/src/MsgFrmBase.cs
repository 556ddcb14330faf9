using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using static SH_Entities.EnumObj;

namespace DorlaLio
{
    /// <summary>
    /// 无边框的提示小窗，显示在host中央。可从任何线程调用：显示和隐藏都交给host的UI线程，
    /// 调用方不会等待UI线程。
    /// </summary>
    public class MsgFrmBase : Form
    {
        private readonly Control _host;
        private readonly InvokeSet _invokeSet;
        private readonly Panel _pic = new Panel { Name = "PicMsg", Dock = DockStyle.Left, Width = 40 };
        private readonly Label _lblMsg = new Label { Name = "LblMsg", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        private readonly System.Threading.Timer _closeTimer;
        // Counts shows; a close hides only the show it was scheduled for.
        private int _showCount, _closeFor;

        public MsgFrmBase(Control host, InvokeSet invokeSet)
        {
            _host = host;
            _invokeSet = invokeSet;
            Name = "MsgFrmBase";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Padding = new Padding(12);
            Size = new Size(260, 70);
            Controls.Add(_lblMsg);
            Controls.Add(new Panel { Dock = DockStyle.Left, Width = 10 });
            Controls.Add(_pic);
            Paint += invokeSet.Panel_Paint;
            _closeTimer = new System.Threading.Timer(_ =>
            {
                var gen = _closeFor;
                OnHostThread(() => { if (gen == _showCount) Hide(); });
            });
        }

        /// <summary>
        /// 显示提示：文字和按类型着色的图标占位（Loading灰、OK绿、Warning橙）；取消尚未执行的关闭
        /// </summary>
        public void ShowMsg(Form owner, ImageName img, string msg)
        {
            _closeTimer.Change(Timeout.Infinite, Timeout.Infinite);
            Interlocked.Increment(ref _showCount);
            OnHostThread(() =>
            {
                _pic.Visible = img != ImageName.None;
                _pic.BackColor = img == ImageName.OK ? Color.Green : img == ImageName.Warning ? Color.Orange : Color.Gray;
                _lblMsg.Text = msg;
                Width = Math.Max(260, _invokeSet.GetWidthOfWord(msg, _lblMsg.Font) + 90);
                var top = (owner ?? _host).TopLevelControl as Form;
                if (top != null && top != this && Owner != top) Owner = top;
                var p = _host.PointToScreen(Point.Empty);
                Location = new Point(p.X + (_host.Width - Width) / 2, p.Y + (_host.Height - Height) / 2);
                if (!Visible) Show();
                BringToFront();
                Refresh();
            });
        }

        /// <summary>
        /// waitTime 毫秒后隐藏
        /// </summary>
        public void MsgFrmClose(int waitTime)
        {
            _closeFor = Volatile.Read(ref _showCount);
            _closeTimer.Change(Math.Max(0, waitTime), Timeout.Infinite);
        }

        /// <summary>
        /// 显示，timeout 毫秒后隐藏
        /// </summary>
        public void ShowAndClose(Form owner, ImageName img, string msg, int timeout)
        {
            ShowMsg(owner, img, msg);
            MsgFrmClose(timeout);
        }

        private void OnHostThread(Action a)
        {
            if (_host.IsDisposed || IsDisposed) return;
            try
            {
                if (_host.InvokeRequired) _host.BeginInvoke(a);
                else a();
            }
            catch (InvalidOperationException) { } // host already closed
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _closeTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
