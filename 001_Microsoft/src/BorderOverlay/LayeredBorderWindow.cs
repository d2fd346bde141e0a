using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BorderOverlay
{
    /// <summary>
    /// A click-through, never-activated top-level window, owned by the designer's root window, that
    /// draws a rectangle border around a screen rectangle (drag outline, highlight).
    /// </summary>
    internal sealed class LayeredBorderWindow : IDisposable
    {
        private readonly BorderForm form;

        public LayeredBorderWindow(IntPtr owner)
        {
            form = new BorderForm();
            form.CreateControl();
            SetWindowLongPtr(form.Handle, -8, owner);
        }

        public void ShowBorder(Rectangle screenBounds, bool shadow, float dpiScale, Color? color, bool solid, float thickness)
        {
            if (form.IsDisposed)
                return;
            int width = Math.Max(1, (int)Math.Round(thickness * dpiScale));
            form.BorderColor = color ?? SystemColors.Highlight;
            form.LineWidth = width;
            form.Shadow = shadow;
            form.Solid = solid;
            int pad = shadow ? width + 2 : width;
            form.Bounds = Rectangle.Inflate(screenBounds, pad, pad);
            if (!form.Visible)
                form.Show();
            form.Invalidate();
        }

        public void HideBorder()
        {
            if (!form.IsDisposed)
                form.Hide();
        }

        public void Dispose()
        {
            form.Dispose();
        }

        private sealed class BorderForm : Form
        {
            public Color BorderColor;
            public int LineWidth = 1;
            public bool Shadow;
            public bool Solid;

            public BorderForm()
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                BackColor = Color.Fuchsia;
                TransparencyKey = Color.Fuchsia;
            }

            protected override bool ShowWithoutActivation => true;

            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams cp = base.CreateParams;
                    // WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
                    cp.ExStyle |= 0x00080000 | 0x00000020 | 0x00000080 | 0x08000000;
                    return cp;
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Rectangle r = ClientRectangle;
                int inset = Shadow ? LineWidth + 2 : LineWidth;
                r.Inflate(-inset + LineWidth / 2, -inset + LineWidth / 2);
                if (Shadow)
                {
                    using (Pen shade = new Pen(Color.FromArgb(96, 96, 96), LineWidth))
                        e.Graphics.DrawRectangle(shade, r.X + 2, r.Y + 2, r.Width - 1, r.Height - 1);
                }
                using (Pen pen = new Pen(BorderColor, LineWidth))
                {
                    if (!Solid)
                        pen.DashStyle = DashStyle.Dash;
                    e.Graphics.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
                }
            }
        }

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value);
    }
}
