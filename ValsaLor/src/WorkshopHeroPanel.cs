using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ValsaLor
{
    /// <summary>
    /// The workshop header: a dark diagonal gradient with a thin accent line at the bottom.
    /// </summary>
    internal sealed class WorkshopHeroPanel : Panel
    {
        public WorkshopHeroPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.FromArgb(16, 22, 29);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(18, 34, 44), Color.FromArgb(12, 16, 21), LinearGradientMode.ForwardDiagonal))
                e.Graphics.FillRectangle(brush, ClientRectangle);
            using (SolidBrush accent = new SolidBrush(Color.FromArgb(98, 232, 160)))
                e.Graphics.FillRectangle(accent, 0, ClientSize.Height - 2, ClientSize.Width, 2);
        }
    }
}
