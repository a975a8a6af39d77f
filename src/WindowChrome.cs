/*
 * Supplies custom WinForms window chrome. It sets DWM border and caption colors, starts caption
 * drags through a system move command, paints resize edges and corners, and provides self-painted
 * caption buttons, a bitmap preview for use during resizing, and a borderless dialog built from
 * these pieces. Resize handles store flags in Tag, where 1 is left, 2 right, 4 top and 8 bottom,
 * so corner 5 is top-left and 10 is bottom-right. ChromeDialog stacks a header, caption label and
 * close button above a content panel and lays them out again whenever its client size changes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JalneNo
{
    // Presentation-only helpers shared by modal app windows and native chrome controls.
    internal static class WindowChrome
    {
        private const int DwmwaBorderColor = 34;

        private const int DwmwaCaptionColor = 35;

        /// <summary>
        /// Sending WM_SYSCOMMAND with SC_MOVE plus HTCAPTION (0xF012) makes Windows run its move
        /// loop as if the caption bar had been dragged.
        /// </summary>
        private const int WmSyscommand = 0x0112;

        private const int ScMove = 0xF010;

        private const int HtCaption = 0x0002;

        /// <summary>
        /// Also fills caption buttons, resize handles and the dialog header, so all chrome shares
        /// one black.
        /// </summary>
        internal static readonly Color HeaderBackColor = Color.Black;
        /// <summary>
        /// For DWM this is packed as a COLORREF, R | G&lt;&lt;8 | B&lt;&lt;16, so white becomes
        /// 0x00FFFFFF; the caption value 0 is black, matching HeaderBackColor.
        /// </summary>
        internal static readonly Color BorderColor = Color.White;

        /// <summary>
        /// The returned HRESULT is discarded, so an attribute the system rejects just leaves the
        /// default color; only load failures and ExternalException are caught.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
        /// <summary>
        /// Called before SendMessage so that the control that received the mouse-down gives up the
        /// mouse, letting the system move loop take it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);

        // Applying colors before an owned window is realized causes Windows to revert
        // to its ordinary caption. Apply them once the window is shown instead.
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Optional DWM caption colors must not block local app windows on unsupported Windows versions.")]
        internal static void ApplyNativeColorsWhenShown(Form form, bool colorCaption) { form.Shown += (sender, e) => { if (form.IsDisposed || !form.IsHandleCreated) return; int border = BorderColor.R | (BorderColor.G << 8) | (BorderColor.B << 16); int caption = 0; try { DwmSetWindowAttribute(form.Handle, DwmwaBorderColor, ref border, sizeof(int)); if (colorCaption) DwmSetWindowAttribute(form.Handle, DwmwaCaptionColor, ref caption, sizeof(int)); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { } catch (ExternalException) { } }; }

        // Mouse captures can be lost or initiated from a non-window child.
        internal static void BeginDrag(Form? form) { if (form == null || !form.IsHandleCreated) return; try { _ = ReleaseCapture(); _ = SendMessage(form.Handle, WmSyscommand, (IntPtr)(ScMove + HtCaption), IntPtr.Zero); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { } }

        // A resize handle for borderless resizable windows. The panel paints its
        // white edge; its Tag holds the edge flags.
        internal static Panel CreateResizeEdge(int side) { Panel edge = new Panel { BackColor = HeaderBackColor, TabStop = false, Tag = side == 0 ? 4 : side == 1 ? 8 : side == 2 ? 1 : 2, Cursor = side < 2 ? Cursors.SizeNS : Cursors.SizeWE }; edge.Paint += (sender, e) => { using (Pen border = new Pen(BorderColor)) { if (side == 0) e.Graphics.DrawLine(border, 0, 0, edge.Width - 1, 0); else if (side == 1) e.Graphics.DrawLine(border, 0, edge.Height - 1, edge.Width - 1, edge.Height - 1); else if (side == 2) e.Graphics.DrawLine(border, 0, 0, 0, edge.Height - 1); else e.Graphics.DrawLine(border, edge.Width - 1, 0, edge.Width - 1, edge.Height - 1); if (side >= 2) { e.Graphics.DrawLine(border, 0, 0, edge.Width - 1, 0); e.Graphics.DrawLine(border, 0, edge.Height - 1, edge.Width - 1, edge.Height - 1); } } }; return edge; }

        // A corner resize handle; its Tag holds the combined edge flags and it
        // paints the two white border lines that meet at that corner.
        internal static Panel CreateResizeCorner(int edges) { Panel corner = new Panel { BackColor = HeaderBackColor, TabStop = false, Tag = edges, Cursor = edges == 5 || edges == 10 ? Cursors.SizeNWSE : Cursors.SizeNESW }; corner.Paint += (sender, e) => { using (Pen border = new Pen(BorderColor)) { int x = (edges & 1) != 0 ? 0 : corner.Width - 1; int y = (edges & 4) != 0 ? 0 : corner.Height - 1; e.Graphics.DrawLine(border, x, 0, x, corner.Height - 1); e.Graphics.DrawLine(border, 0, y, corner.Width - 1, y); } }; return corner; }
    }

    // A non-focusable control that paints a scaled bitmap snapshot, centered on
    // black, in place of live content while a window is being resized.
    internal sealed class InteractiveResizePreview : Control
    {
        /// <summary>
        /// Owned by this control: ReplaceFrame disposes the previous bitmap and Dispose disposes
        /// the last one, so callers hand bitmaps over rather than keep them.
        /// </summary>
        private Bitmap? frame;

        internal InteractiveResizePreview(Bitmap frame) { this.frame = frame; Dock = DockStyle.Fill; BackColor = Color.Black; TabStop = false; SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }

        /// <summary>
        /// The field is swapped before the old bitmap is disposed, so a paint never reads a
        /// disposed frame through it.
        /// </summary>
        internal void ReplaceFrame(Bitmap next) { Bitmap? previous = frame; frame = next; previous?.Dispose(); Invalidate(); }

        /// <summary>
        /// Fits the frame while keeping its aspect ratio. For example, an 800x600 frame in a
        /// 400x400 control gets scale min(0.5, 0.667) = 0.5 and is drawn at 400x300 at y = 50, with
        /// black bars above and below.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { e.Graphics.Clear(Color.Black); if (frame == null || Width < 1 || Height < 1) return; float scale = Math.Min((float)Width / frame.Width, (float)Height / frame.Height); SizeF size = new SizeF(frame.Width * scale, frame.Height * scale); RectangleF target = new RectangleF((Width - size.Width) / 2f, (Height - size.Height) / 2f, size.Width, size.Height); e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality; e.Graphics.DrawImage(frame, target); }

        protected override void Dispose(bool disposing) { if (disposing && frame != null) { frame.Dispose(); frame = null; } base.Dispose(disposing); }
    }

    internal enum WindowCaptionGlyph { Minimize, Maximize, Close }

    // Flat caption button that paints its own minimize, maximize/restore or close glyph.
    internal sealed class WindowCaptionButton : Button
    {
        private readonly WindowCaptionGlyph glyph;

        /// <summary>
        /// Hover and press state only choose the background color in OnPaint.
        /// </summary>
        private bool hovering;
        private bool pressed;
        /// <summary>
        /// Used only by the Maximize glyph, to switch to the two-square restore icon.
        /// </summary>
        private bool restore;

        internal bool Restore
        {
            get => restore;
            // The accessible name is updated together with the drawn glyph so that both describe
            // the same action.
            set { restore = value; AccessibleName = value ? "Restore" : "Maximize"; Invalidate(); }
        }

        internal WindowCaptionButton(WindowCaptionGlyph glyph)
        {
            this.glyph = glyph;
            Text = string.Empty;
            // Starts as the enum name, for example "Close".
            AccessibleName = glyph.ToString();
            AccessibleRole = AccessibleRole.PushButton;
            BackColor = WindowChrome.HeaderBackColor;
            ForeColor = Color.White;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            TabStop = false;
            // The 40x34 size matches the close-button slot that ChromeDialog lays out (40 wide,
            // HeaderHeight 34).
            Size = new Size(40, 34);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseEnter(EventArgs e) { hovering = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears pressed, so moving off with the button held drops the pressed color.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hovering = pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { pressed = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        /// <summary>
        /// When capture is lost, MouseUp may never arrive here, so pressed is cleared at this
        /// point.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e) { pressed = false; Invalidate(); base.OnMouseCaptureChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Color background = WindowChrome.HeaderBackColor;
            if (Enabled && hovering)
                background = glyph == WindowCaptionGlyph.Close ? Color.FromArgb(196, 43, 43) : Color.FromArgb(44, 44, 44);
            // Checked after hovering, so the pressed shade wins when both are set; Close uses red
            // shades and the other glyphs use greys.
            if (Enabled && pressed)
                background = glyph == WindowCaptionGlyph.Close ? Color.FromArgb(158, 30, 30) : Color.FromArgb(64, 64, 64);
            e.Graphics.Clear(background);
            // Clamps the smaller dimension minus 10 into the range 6 to 10: a 40x34 button gives
            // min(10, max(6, 24)) = 10, and a 14-pixel-tall one gives 6.
            int size = Math.Min(10, Math.Max(6, Math.Min(Width, Height) - 10));
            int left = (Width - size) / 2;
            int top = (Height - size) / 2;
            using (Pen pen = new Pen(Enabled ? Color.White : Color.Gray))
            {
                if (glyph == WindowCaptionGlyph.Minimize)
                {
                    e.Graphics.DrawLine(pen, left, top + size / 2, left + size, top + size / 2);
                }
                else if (glyph == WindowCaptionGlyph.Close)
                {
                    e.Graphics.DrawLine(pen, left, top, left + size, top + size);
                    e.Graphics.DrawLine(pen, left + size, top, left, top + size);
                }
                else if (restore)
                {
                    // Draws only the visible top and right edges of the rear square, 3 pixels up
                    // and right, then the front square below and to the left of it.
                    e.Graphics.DrawLines(pen, new[] { new Point(left + 3, top + 2), new Point(left + 3, top), new Point(left + size, top), new Point(left + size, top + size - 3), new Point(left + size - 2, top + size - 3) });
                    e.Graphics.DrawRectangle(pen, left, top + 3, size - 3, size - 3);
                }
                else
                {
                    e.Graphics.DrawRectangle(pen, left, top, size, size);
                }
            }
        }
    }

    // Borderless dialog with a black caption bar, a close button and a one-pixel white border.
    internal class ChromeDialog : Form
    {
        /// <summary>
        /// Callers place dialog content here; it is inset one pixel on each side and sits below the
        /// header.
        /// </summary>
        internal readonly Panel ContentPanel;

        private const int HeaderHeight = 34;
        private readonly Panel header;
        private readonly Label caption;
        private readonly WindowCaptionButton closeCaption;

        internal Size ContentSize
        {
            get => ContentPanel.ClientSize;
            // Adds two border pixels and the header: content of 560x300 gives a client size of
            // 562x336.
            set => ClientSize = new Size(value.Width + 2, value.Height + HeaderHeight + 2);
        }

        internal ChromeDialog()
        {
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            // This white shows through the one-pixel gaps that LayoutChrome leaves around the
            // header and content, which forms the border.
            BackColor = WindowChrome.BorderColor;
            DoubleBuffered = true;
            ContentPanel = new Panel { BackColor = Color.FromArgb(12, 19, 24) };
            header = new Panel { BackColor = WindowChrome.HeaderBackColor };
            caption = new Label { ForeColor = Color.White, BackColor = WindowChrome.HeaderBackColor, Font = new Font("Segoe UI", 10f), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            // With CancelButton also set, both Esc and the close button end with
            // DialogResult.Cancel.
            closeCaption = new WindowCaptionButton(WindowCaptionGlyph.Close) { DialogResult = DialogResult.Cancel };
            // Calling Close here also closes the form when it is shown without ShowDialog, where
            // DialogResult alone would not close it.
            closeCaption.Click += (sender, e) => Close();
            CancelButton = closeCaption;
            header.Controls.Add(caption);
            header.Controls.Add(closeCaption);
            Controls.Add(ContentPanel);
            Controls.Add(header);
            // The label covers most of the header and receives its own mouse events, so both
            // controls start the drag.
            header.MouseDown += DragHeader;
            caption.MouseDown += DragHeader;
            // A borderless form shows no system title, so the label mirrors Text.
            TextChanged += (sender, e) => caption.Text = Text;
            ClientSizeChanged += (sender, e) => LayoutChrome();
            // This must come after the ClientSizeChanged subscription, because the resulting size
            // change performs the first layout.
            ContentSize = new Size(560, 300);
        }

        private void DragHeader(object? sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) WindowChrome.BeginDrag(this); }

        private void LayoutChrome()
        {
            // Excludes the two border pixels; clamping to 1 keeps bounds positive on a tiny form.
            int width = Math.Max(1, ClientSize.Width - 2);
            header.Bounds = new Rectangle(1, 1, width, HeaderHeight);
            // At width 560 the caption spans 12 to 508 and the close button 520 to 560, leaving a
            // 12-pixel gap between them.
            caption.Bounds = new Rectangle(12, 0, Math.Max(1, width - 64), HeaderHeight);
            closeCaption.Bounds = new Rectangle(Math.Max(0, width - 40), 0, 40, HeaderHeight);
            // The height subtracts the header and both border pixels: 336 - 34 - 2 = 300.
            ContentPanel.Bounds = new Rectangle(1, HeaderHeight + 1, width, Math.Max(1, ClientSize.Height - HeaderHeight - 2));
        }
    }
}
