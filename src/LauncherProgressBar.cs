/*
 * Paints a grey-bordered bar filled in proportion to Value over Max, clamped to full; a Max of
 * zero or less draws only the border.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MageLauncher
{
    public class LauncherProgressBar : Control
    {
        public long Max = 100;
        public long Value;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (Max > 0)
            {
                // Example: Width 600, Value 150 and Max 200 fill 450 pixels.
                e.Graphics.FillRectangle(Brushes.SeaGreen, 0, 0, (int) (Width * Math.Min(Value, Max) / Max), Height);
            }

            e.Graphics.DrawRectangle(Pens.Gray, 0, 0, Width - 1, Height - 1);
        }
    }
}
