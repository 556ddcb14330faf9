// Stand-in for ProgressBarX of the commercial DevComponents DotNetBar WinForms control suite: a bar in ChunkColor with its Text over it.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DevComponents.DotNetBar.Controls
{
    public class ProgressBarX : Control
    {
        private int _maximum = 100, _value;
        private Color _chunkColor = Color.FromArgb(46, 197, 102);

        public ProgressBarX()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        public int Maximum
        {
            get => _maximum;
            set { _maximum = value; Value = _value; }
        }

        /// <summary>Clamped to 0…Maximum.</summary>
        public int Value
        {
            get => _value;
            set { _value = Math.Max(0, Math.Min(_maximum, value)); Invalidate(); }
        }

        public Color ChunkColor
        {
            get => _chunkColor;
            set { _chunkColor = value; Invalidate(); }
        }

        /// <summary>Advances by 10, the control's default step.</summary>
        public void PerformStep() => Value = _value + 10;

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            var w = _maximum <= 0 ? 0 : (int)((long)(Width - 2) * _value / _maximum);
            using (var b = new SolidBrush(_chunkColor))
                g.FillRectangle(b, 1, 1, w, Height - 2);
            ControlPaint.DrawBorder(g, ClientRectangle, Color.Gray, ButtonBorderStyle.Solid);
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
