/*
 * Draws a compact black readout of connection, forward and reflected watts, temperature and
 * status. CompactDisplay keeps the last values passed to SetData, repaints only when they change,
 * and scales its layout from a 520x210 design size. Text is fitted by measuring, shrinking the
 * font and measuring again, for up to eight attempts. TelemetryStrip and DrawInline put small
 * labels and larger numbers on one shared baseline. They take ascent and descent from PixelText,
 * which asks GDI for font metrics and caches them, or derives them from the font family's design
 * metrics. DisplayPalette supplies the day and night colors used by the display and its buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JalneNo {
    internal sealed class CompactDisplay : Control {
        internal readonly CommandButton ExpandButton, SetupButton;
        private bool night, transmitting, warning;
        private double pulse;
        /// <summary>
        /// These placeholders show until the first SetData call, and SetData compares new values
        /// against them to decide whether to repaint.
        /// </summary>
        private string forward = "--", reflected = "--", temperature = "--", status = "NO DATA", connection = "Disconnected";
        public CompactDisplay() {
            // With UserPaint, OnPaint draws the whole surface, and ResizeRedraw repaints after
            // every size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Black;
            ExpandButton = new CommandButton(){Text="FULL VIEW", Name="expand_button", TabIndex=0};
            SetupButton = new CommandButton(){Text="SETUP", Name="compact_setup_button", TabIndex=1};
            Controls.Add(ExpandButton); Controls.Add(SetupButton);
        }
        internal void SetData(string power, string reverse, string temp, string state, string link, bool isNight, bool tx, bool alert, double seconds) {
            double newPulse = 0.0;
            // Any change in text, mode or flag, or a pulse shift of at least 0.015, counts as a
            // change.
            bool changed = forward != power || reflected != reverse || temperature != temp || status != state || connection != link ||
                night != isNight || transmitting != tx || warning != alert || Math.Abs(newPulse - pulse) >= 0.015;
            forward = power; reflected = reverse; temperature = temp; status = state; connection = link; night = isNight; transmitting = tx; warning = alert; pulse = newPulse;
            // The button setter returns early when the mode is unchanged, so assigning on every
            // call is cheap.
            ExpandButton.NightMode = SetupButton.NightMode = night;
            // Invalidating only on change avoids a redraw on every poll that delivers identical
            // readings.
            if (changed) { Invalidate(); ExpandButton.Invalidate(); SetupButton.Invalidate(); }
        }
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            // Returns while the buttons are still unassigned, for example if a resize arrives
            // before the constructor has created them.
            if (ExpandButton == null) return;
            // Button height is one sixth of the height, clamped to 23..31. A height of 210 gives
            // 35, clamped to 31. A height of 120 gives 20, raised to 23. SETUP ends 12 pixels from
            // the right edge.
            int height = Math.Max(23, Math.Min(31, Height / 6));
            ExpandButton.Bounds = new Rectangle(12, Height - height - 10, 105, height);
            SetupButton.Bounds = new Rectangle(Width - 107, Height - height - 10, 95, height);
        }
        /// <summary>
        /// Starts at the requested pixel size (at least 6) and draws only when the text fits both
        /// width and height, or when the size has reached 6. Otherwise it shrinks by the fit ratio
        /// times 0.95 and tries again. For example, text 200 wide in a 100-wide cell at size 20
        /// gives a fit of 0.5, so the next size is 9.5.
        /// </summary>
        private static void TextCell(Graphics g, string text, RectangleF bounds, float size, Color color, FontStyle style = FontStyle.Regular) {
            using (StringFormat format = new StringFormat()){
                format.Alignment = StringAlignment.Center; format.LineAlignment = StringAlignment.Center; format.FormatFlags = StringFormatFlags.NoWrap;
                size = Math.Max(6, size);
                for (int attempt = 0; attempt < 8; attempt++) {
                    using (Font f = new Font("Arial", size, style, GraphicsUnit.Pixel)) {
                        SizeF measured = g.MeasureString(text, f);
                        // The Math.Max(1, ...) keeps an empty measurement from dividing by zero.
                        float fit = Math.Min(bounds.Width / Math.Max(1, measured.Width), bounds.Height / Math.Max(1, measured.Height));
                        if (fit >= 1 || size <= 6) { using (Brush b = new SolidBrush(color)) g.DrawString(text, f, b, bounds, format); return; }
                        size = Math.Max(6, size * fit * 0.95f);
                    }
                }
            }
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(BackColor); g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // The smaller axis ratio sets the scale, so a 1040x315 control gives min(2, 1.5) =
            // 1.5.
            float scale = Math.Min(Width / 520f, Height / 210f);
            // The lower row stops 5 pixels above the buttons, which relies on OnResize having
            // already placed them.
            float footer = ExpandButton.Top - 5;
            float half = Width / 2f;
            Color caption = DisplayPalette.Caption(night);
            TextCell(g, connection, new RectangleF(12, 4, Width - 24, 23 * scale), 12 * scale, caption);
            float labelTop = 30 * scale, valueTop = 48 * scale;
            TextCell(g, "FORWARD POWER", new RectangleF(8, labelTop, half - 16, 20 * scale), 12 * scale, caption, FontStyle.Italic);
            TextCell(g, "REFLECTED POWER", new RectangleF(half + 8, labelTop, half - 16, 20 * scale), 12 * scale, caption, FontStyle.Italic);
            Color reading = DisplayPalette.Reading(night);
            TextCell(g, forward + " W", new RectangleF(8, valueTop, half - 16, 56 * scale), 43 * scale, reading, FontStyle.Italic);
            TextCell(g, reflected + " W", new RectangleF(half + 8, valueTop, half - 16, 56 * scale), 43 * scale, reading, FontStyle.Italic);
            float stripTop = 110 * scale;
            // The temperature goes through DrawInline so that its numbers appear larger and in the
            // temperature color. The row is kept at least 16 pixels tall.
            using (Font strip = new Font("Arial", Math.Max(6, 21 * scale), FontStyle.Italic, GraphicsUnit.Pixel))
                TelemetryStrip.DrawInline(g, temperature, strip, caption, new RectangleF(10, stripTop, half - 20, Math.Max(16, footer - stripTop)), DisplayPalette.Temperature(night));
            RectangleF statusBounds = new RectangleF(half + 5, stripTop, half - 15, Math.Max(16, footer - stripTop));
            // A warning color outranks the transmitting color, which outranks the plain caption
            // color.
            TextCell(g, status, statusBounds, 20 * scale, warning ? DisplayPalette.Warning(night) : (transmitting ? reading : caption), FontStyle.Italic);
            using (Pen line = new Pen(night ? Color.FromArgb(65,16,13) : Color.FromArgb(37,65,69))) { g.DrawLine(line,half,labelTop+3,half,stripTop-6); g.DrawLine(line,12,stripTop-4,Width-12,stripTop-4); }
        }
    }

    /// <summary>
    /// Night colors are all reds, and the night temperature color is the same as the night reading
    /// color.
    /// </summary>
    internal static class DisplayPalette {
        internal static Color Caption(bool night) { return night ? Color.FromArgb(222,57,43) : Color.Silver; }
        internal static Color Reading(bool night) { return night ? Color.FromArgb(239,67,48) : Color.Lime; }
        internal static Color Temperature(bool night) { return night ? Reading(true) : Color.DeepSkyBlue; }
        internal static Color Warning(bool night) { return night ? Color.FromArgb(255,105,76) : Color.Red; }
    }

    // Flat command button drawn in the display palette, switched with NightMode.
    internal sealed class CommandButton : Button {
        /// <summary>
        /// Starting at true lets the constructor's NightMode = false get past the early return and
        /// apply the day colors.
        /// </summary>
        private bool night = true;
        public CommandButton() { FlatStyle = FlatStyle.Flat; UseVisualStyleBackColor = false; BackColor = Color.Black; Cursor = Cursors.Hand; NightMode = false; }
        internal bool NightMode {
            get { return night; }
            set { if (night == value) return; night = value; ForeColor = DisplayPalette.Caption(value); FlatAppearance.BorderColor = night ? Color.FromArgb(65,16,13) : Color.FromArgb(37,65,69); FlatAppearance.MouseOverBackColor = night ? Color.FromArgb(40,9,8) : Color.FromArgb(16,46,55); }
        }
    }

    // One telemetry text item drawn at a fixed baseline.
    public sealed class AlignedIndicatorLabel : Label {
        /// <summary>
        /// A positive Baseline fixes the text's baseline y. Zero or a negative value centers the
        /// text vertically.
        /// </summary>
        public float Baseline { get; set; }
        /// <summary>
        /// Converts the point size to pixels at the given dpi and multiplies by the ratio of cell
        /// ascent to em height. A 12 pt font at 96 dpi is 16 pixels, times that ratio.
        /// </summary>
        internal static float Ascent(Font font, float dpi = 96) { return font.SizeInPoints * dpi / 72f * font.FontFamily.GetCellAscent(font.Style) / font.FontFamily.GetEmHeight(font.Style); }
        internal static float Descent(Font font, float dpi = 96) { return font.SizeInPoints * dpi / 72f * font.FontFamily.GetCellDescent(font.Style) / font.FontFamily.GetEmHeight(font.Style); }
        protected override void OnPaint(PaintEventArgs e) {
            int ascent = PixelText.Ascent(Font);
            // Centers the ascent-plus-descent box. With a height of 30, ascent 15 and descent 3,
            // the baseline is 21, so the glyphs span 6 to 24.
            float baseline = Baseline > 0 ? Baseline : ((Height + ascent - PixelText.Descent(Font)) / 2f);
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding | (TextAlign == ContentAlignment.MiddleRight ? TextFormatFlags.Right : 0);
            // The rectangle's top is the baseline minus the ascent, and its doubled height keeps
            // descenders from being clipped.
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(2, (int)Math.Round(baseline) - ascent, Math.Max(1, Width - 4), Height * 2), ForeColor, flags);
        }
    }
    // Draws the SWR, drain and status segments on a shared baseline, shrinking them to fit the panel.
    internal sealed class TelemetryStrip : Label {
        private bool nightMode;
        internal bool NightMode { get { return nightMode; } set { nightMode = value; Invalidate(); } }
        protected override void OnPaint(PaintEventArgs e) {
            // Splits the text at '|' into SWR, drain and status. A missing drain becomes "--" and
            // a missing status becomes empty.
            string[] parts=Text.Split('|');
            string swr=parts[0].Replace("SWR","").Trim(), drain=parts.Length>1?parts[1].Replace("DRAIN","").Replace("A","").Trim():"--", status=parts.Length>2?parts[2].Trim():"";
            string[] full={"SWR",swr,"|","DRAIN",drain,"A","|",status};
            // Segment widths come from these wide sample strings rather than the live values, so
            // the layout does not jump as numbers change. When the status is empty, only the first
            // six segments are used.
            string[] probe={"SWR","9.99","|","DRAIN","100.0","A","|","TRANSMIT"};
            int count=string.IsNullOrEmpty(status)?6:8;
            float scale=1;
            TextFormatFlags plain=TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.PreserveGraphicsClipping|TextFormatFlags.NoPadding;
            for (int attempt=0;attempt<8;attempt++){
                // The value segments, at indices 1 and 4, use a font 1.2 times larger than the
                // labels.
                using(Font small=new Font(Font.FontFamily,Math.Max(1,Font.Size*scale),Font.Style)) using(Font large=new Font(Font.FontFamily,Math.Max(1,Font.Size*1.2f*scale),Font.Style)){
                    // The gap after each segment is half the small point size, and at least 2.
                    int[] segment=new int[probe.Length]; int spacer=Math.Max(2,(int)Math.Round(small.SizeInPoints/2f)),total=0;
                    for(int i=0;i<count;i++){segment[i]=TextRenderer.MeasureText(e.Graphics,probe[i],i==1||i==4?large:small,Size.Empty,plain).Width+spacer;total+=segment[i];}
                    int ascent=PixelText.Ascent(large),descent=PixelText.Descent(large);
                    float fit=Math.Min((Width-8f)/Math.Max(1,total),(float)Height/Math.Max(1,ascent+descent));
                    // Shrinks and retries while the strip overflows. On the eighth attempt it
                    // draws at whatever size it has reached.
                    if(fit<1 && attempt<7){scale*=fit*0.96f;continue;}
                    // Centers the row horizontally, and places the baseline so that the large
                    // font's ascent plus descent is centered vertically.
                    int x=(Width-total)/2,drainX=x,baseline=(int)Math.Round((Height-ascent-descent)/2f+ascent);
                    for(int i=0;i<count;i++){
                        Font f=(i==1||i==4)?large:small;
                        Color color=i==1||i==4?DisplayPalette.Reading(nightMode):ForeColor;
                        // The "A" at index 5 is drawn from drainX, right after the measured drain
                        // value, so the unit stays next to the number instead of in its sample
                        // slot.
                        TextRenderer.DrawText(e.Graphics,full[i],f,new Rectangle(i==5?drainX:x,baseline-PixelText.Ascent(f),Math.Max(1,segment[i]-spacer),Height*2),color,plain);
                        if(i==4) drainX=x+TextRenderer.MeasureText(e.Graphics,full[i],f,Size.Empty,plain).Width+spacer;
                        x+=segment[i];
                    } break;}}
        }
        /// <summary>
        /// Because the pattern has a capture group, Regex.Split keeps the matched numbers. "TEMP
        /// 41.5 C" splits into "TEMP ", "41.5" and " C". Numbers and "--" are drawn larger in
        /// valueColor, and the other pieces in color.
        /// </summary>
        internal static void DrawInline(Graphics g, string content, Font baseFont, Color color, RectangleF bounds, Color? valueColor = null) {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            string[] pieces=Regex.Split(content, @"(\d+(?:\.\d+)?|--)");
            float scale=1; using(StringFormat format=(StringFormat)StringFormat.GenericTypographic.Clone()) using(Brush label=new SolidBrush(color), value=new SolidBrush(valueColor ?? color)){
                format.FormatFlags|=StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
                for(int attempt=0; attempt<8; attempt++){
                    using(Font small=new Font(baseFont.FontFamily,Math.Max(1,baseFont.Size*scale),baseFont.Style,baseFont.Unit))
                    using(Font large=new Font(baseFont.FontFamily,Math.Max(1,baseFont.Size*scale*1.2f),baseFont.Style,baseFont.Unit)){
                        float total=0; foreach(string piece in pieces) total+=g.MeasureString(piece,IsValue(piece)?large:small,int.MaxValue,format).Width;
                        // Line height here uses design metrics at the Graphics' vertical dpi, not
                        // GDI metrics.
                        float lineHeight=AlignedIndicatorLabel.Ascent(large,g.DpiY)+AlignedIndicatorLabel.Descent(large,g.DpiY);
                        float fit=Math.Min((bounds.Width-8f)/Math.Max(1,total),bounds.Height/Math.Max(1,lineHeight));
                        // Shrinks to 96 percent of the fit ratio and retries. On the last attempt
                        // it draws regardless of fit.
                        if(fit<1 && attempt<7){scale*=fit*0.96f; continue;}
                        float x=bounds.X+(bounds.Width-total)/2f;
                        float baseline=bounds.Y+(bounds.Height-lineHeight)/2f+AlignedIndicatorLabel.Ascent(large,g.DpiY);
                        foreach(string piece in pieces){Font font=IsValue(piece)?large:small; g.DrawString(piece,font,IsValue(piece)?value:label,x,baseline-AlignedIndicatorLabel.Ascent(font,g.DpiY),format); x+=g.MeasureString(piece,font,int.MaxValue,format).Width;}
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Split can produce empty pieces at the ends, and these count as label text.
        /// </summary>
        private static bool IsValue(string piece) { return piece.Length>0 && (char.IsDigit(piece[0])||piece=="--"); }
    }

    internal static class PixelText {
        /// <summary>
        /// The sequential layout with Unicode chars matches GDI's wide TEXTMETRIC structure, so
        /// GetTextMetrics can fill it directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
        private struct TextMetric {public int Height,Ascent,Descent,InternalLeading,ExternalLeading,AverageWidth,MaximumWidth,Weight,Overhang,AspectX,AspectY;public char FirstChar,LastChar,DefaultChar,BreakChar;public byte Italic,Underlined,StruckOut,PitchAndFamily,CharacterSet;}
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr item);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr item);
        [DllImport("gdi32.dll",CharSet=CharSet.Unicode)] private static extern bool GetTextMetrics(IntPtr dc, out TextMetric metric);
        /// <summary>
        /// Keyed by name, round-trip point size and style, and guarded by a lock because painting
        /// may happen on more than one thread.
        /// </summary>
        private static readonly Dictionary<string,TextMetric> cache=new Dictionary<string,TextMetric>();
        private static TextMetric Metrics(Font font){
            string key=font.Name+":"+font.SizeInPoints.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+":"+font.Style.ToString();
            // The font is selected into a memory DC and read there. The previous object is
            // restored before the font handle and DC are deleted.
            lock(cache){ TextMetric found; if(cache.TryGetValue(key,out found)) return found; IntPtr dc=IntPtr.Zero, handle=IntPtr.Zero, previous=IntPtr.Zero;
                // If gdi32 is missing, or the DC or GetTextMetrics fails, ascent and descent are
                // rounded up from the design metrics.
                try{dc=CreateCompatibleDC(IntPtr.Zero); handle=font.ToHfont(); previous=SelectObject(dc,handle); if(dc==IntPtr.Zero || !GetTextMetrics(dc,out found)) found=DesignMetrics(font);}
                catch(Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException){found=DesignMetrics(font);}
                finally{if(previous!=IntPtr.Zero)SelectObject(dc,previous);if(handle!=IntPtr.Zero)DeleteObject(handle);if(dc!=IntPtr.Zero)DeleteDC(dc);}
                // When the cache reaches 128 entries it is emptied entirely rather than trimmed.
                if(cache.Count>=128) cache.Clear(); cache[key]=found; return found; }
        }
        /// <summary>
        /// Fills only Ascent and Descent, rounded up at 96 dpi, and leaves every other field zero.
        /// </summary>
        private static TextMetric DesignMetrics(Font font){TextMetric found=new TextMetric();found.Ascent=(int)Math.Ceiling(AlignedIndicatorLabel.Ascent(font));found.Descent=(int)Math.Ceiling(AlignedIndicatorLabel.Descent(font));return found;}
        /// <summary>
        /// Returns pixel ascent, which TelemetryStrip and AlignedIndicatorLabel use to place text
        /// tops relative to a baseline.
        /// </summary>
        internal static int Ascent(Font font){return Metrics(font).Ascent;}
        internal static int Descent(Font font){return Metrics(font).Descent;}
    }


}
