/*
 * Paints a label's text as a glyph path, scaled to fit the control and centred, filled with a
 * vertical gradient and drawn with a faint edge and highlight. NightMode chooses between a
 * dark-red and a grey-blue palette.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace JalneNo {
    internal sealed class GradientTitleLabel : Label {
		public GradientTitleLabel() {
			// User painting with double buffering and ResizeRedraw makes every size change repaint
			// the text cleanly through OnPaint.
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
				ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}

		internal bool NightMode { get; set; }

		protected override void OnPaint(PaintEventArgs e) {
			// At 4 px wide or 6 px high or less, the 4 and 6 px margins used in the scale would
			// leave no room or a negative size.
			if (Width <= 4 || Height <= 6 || string.IsNullOrEmpty(Text)) return;
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;
			using (GraphicsPath path = new GraphicsPath())
			using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone()) {
				// The path is built at a fixed em size of 100, and the real size is then derived
				// from its measured bounds.
				path.AddString(Text, Font.FontFamily, (int)Font.Style, 100f,
					PointF.Empty, format);
				RectangleF bounds = path.GetBounds();
				if (bounds.Width <= 0 || bounds.Height <= 0) return;
				// The scale fits the text inside 4 px horizontal and 6 px vertical margins. For
				// example, a 204×56 control and 400×100 bounds give min(200/400, 50/100) = 0.5.
				float scale = Math.Min((Width - 4) / bounds.Width,
					(Height - 6) / bounds.Height);
				// The scale is also capped so the glyphs are no taller than the font's pixel
				// height. For example, a 12 pt font at 96 dpi gives 16 px, so 16/100 = 0.16.
				scale = Math.Min(scale, Font.SizeInPoints * g.DpiY / 72f / bounds.Height);
				using (Matrix matrix = new Matrix()) {
					// Matrix.Scale prepends by default, so points are scaled first and then
					// translated. The translation subtracts the scaled bounds.Left and bounds.Top
					// because glyph bounds do not start at the origin.
					matrix.Translate((Width - bounds.Width * scale) / 2f -
						bounds.Left * scale, (Height - bounds.Height * scale) / 2f -
						bounds.Top * scale);
					matrix.Scale(scale, scale);
					path.Transform(matrix);
				}
				// The bounds are measured again after the transform so the gradient spans the text
				// as drawn.
				bounds = path.GetBounds();
				Color top = NightMode ? Color.FromArgb(76, 43, 38) : Color.FromArgb(100, 111, 119);
				Color mid = NightMode ? Color.FromArgb(59, 30, 27) : Color.FromArgb(72, 86, 96);
				Color low = NightMode ? Color.FromArgb(37, 19, 17) : Color.FromArgb(47, 58, 68);
				using (Pen edge = new Pen(Color.FromArgb(10, mid),
					Math.Max(1, Height * 0.035f)))
					g.DrawPath(edge, path);
				using (LinearGradientBrush brush = new LinearGradientBrush(
					bounds, top, low, LinearGradientMode.Vertical)) {
					ColorBlend blend = new ColorBlend();
					// The third stop, just past mid, is slightly lighter than mid and gives a thin
					// band across the text.
					blend.Positions = new[] { 0f, 0.42f, 0.53f, 1f };
					blend.Colors = new[] { top, mid,
						NightMode ? Color.FromArgb(82, 42, 36) : Color.FromArgb(86, 99, 108),
						low };
					brush.InterpolationColors = blend;
					g.FillPath(brush, path);
				}
				using (Pen highlight = new Pen(Color.FromArgb(95, top), 0.5f))
					g.DrawPath(highlight, path);
			}
		}
	}
}
