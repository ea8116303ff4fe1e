/*
 * Draws an installer's interface from one embedded artwork bitmap, cropping slices of it as
 * control backgrounds and adding vector frames, glows and line icons on top. InstallerSkin loads
 * the bitmap once and holds the shared drawing helpers. The button, status and check controls each
 * take an Art rectangle in a 530 by 348 layout space, paint that slice, then scale their extras by
 * control width over Art width. Buttons pick icon-only, primary or plain styling by matching
 * OriginalText against fixed captions, and the shared Pulse field sets the glow strength of every
 * primary button.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace CalvoTix
{
    public static class InstallerSkin
    {
        /// <summary>
        /// Layout space that every Art rectangle is measured in; Paint maps it onto the real bitmap
        /// size, so the artwork can have any resolution.
        /// </summary>
        public const int Width = 530, Height = 348;
        public static readonly Image Artwork;
        /// <summary>
        /// Copying into a new Bitmap lets both the stream and the decoded image be disposed,
        /// because an image from Image.FromStream needs its stream kept open. If the resource is
        /// missing the load fails, and the class fails to initialize.
        /// </summary>
        static InstallerSkin() { using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InstallerArtwork")) using (Image original = Image.FromStream(stream)) Artwork = new Bitmap(original); }
        /// <summary>
        /// Scales source from layout units to bitmap pixels; with a 1060 by 696 bitmap, source
        /// (100, 50, 40, 20) reads pixels (200, 100, 80, 40) and stretches them over target.
        /// </summary>
        public static void Paint(Graphics g, Rectangle target, Rectangle source)
        {
            // These settings stay on the Graphics after the call and affect whatever the caller
            // draws next.
            g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = PixelOffsetMode.HighQuality; // Crop exactly the selected artwork rectangle.
            g.DrawImage(Artwork, target, new RectangleF(source.X * Artwork.Width / (float)Width, source.Y * Artwork.Height / (float)Height, source.Width * Artwork.Width / (float)Width, source.Height * Artwork.Height / (float)Height), GraphicsUnit.Pixel);
        }
        /// <summary>
        /// Builds an octagon whose corners are cut diagonally by cut; Frame(0, 0, 100, 30, 4) runs
        /// its top edge from x 4 to 96. A cut above half of w or h makes the edges cross.
        /// </summary>
        public static GraphicsPath Frame(float x, float y, float w, float h, float cut)
        {
            GraphicsPath p = new GraphicsPath();
            p.AddPolygon(new PointF[] { new PointF(x + cut, y), new PointF(x + w - cut, y), new PointF(x + w, y + cut), new PointF(x + w, y + h - cut), new PointF(x + w - cut, y + h), new PointF(x + cut, y + h), new PointF(x, y + h - cut), new PointF(x, y + cut) });
            return p;
        }
        /// <summary>
        /// Values from 0 to 1 keep both alphas in Glow within range: at 1 the core alpha reaches
        /// 255, and anything larger makes Color.FromArgb throw.
        /// </summary>
        public static float Pulse;
        public static void Glow(Graphics g, GraphicsPath path, float scale)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias; // Multi-line neon bloom with an opacity pulse.
            // Seven faint strokes from 7 down to 1 times scale overlap, so colour builds up toward
            // the path; each has alpha 8 at Pulse 0 and 15 at Pulse 1.
            for (int i = 7; i >= 1; i--) using (Pen soft = new Pen(Color.FromArgb((int)(8 + Pulse * 7), 0, 135, 255), i * scale)) g.DrawPath(soft, path);
            using (Pen core = new Pen(Color.FromArgb(190 + (int)(Pulse * 65), 80, 227, 255), scale)) g.DrawPath(core, path);
        }
        public static void Icon(Graphics g, string kind, float x, float y, float size, Color color)
        {
            // Shapes are drawn in a 20 by 20 grid, scaled to size and moved to (x, y); Restore at
            // the end undoes this, so callers keep their own transform.
            GraphicsState s = g.Save(); g.TranslateTransform(x, y); g.ScaleTransform(size / 20, size / 20); g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = new Pen(color, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                if (kind == "download") { g.DrawLine(p, 10, 2, 10, 13); g.DrawLines(p, new PointF[] { new PointF(6, 9), new PointF(10, 13), new PointF(14, 9) }); g.DrawLines(p, new PointF[] { new PointF(3, 13), new PointF(3, 17), new PointF(17, 17), new PointF(17, 13) }); }
                else if (kind == "folder") g.DrawLines(p, new PointF[] { new PointF(2, 16), new PointF(2, 4), new PointF(8, 4), new PointF(10, 7), new PointF(18, 7), new PointF(15, 16), new PointF(2, 16), new PointF(5, 8), new PointF(18, 8) });
                else if (kind == "screen") { g.DrawRectangle(p, 2, 3, 16, 11); g.DrawLine(p, 10, 14, 10, 18); g.DrawLine(p, 6, 18, 14, 18); }
                else if (kind == "gear") { g.DrawEllipse(p, 5, 5, 10, 10); g.DrawEllipse(p, 8, 8, 4, 4); for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; g.DrawLine(p, 10 + (float)Math.Cos(a) * 6, 10 + (float)Math.Sin(a) * 6, 10 + (float)Math.Cos(a) * 9, 10 + (float)Math.Sin(a) * 9); } }
                else if (kind == "min") g.DrawLine(p, 5, 11, 15, 11); else { g.DrawLine(p, 5, 5, 15, 15); g.DrawLine(p, 5, 15, 15, 5); }
            }
            g.Restore(s);
        }
    }

    public class SkinButton : Button
    {
        public Rectangle Art; public string OriginalText; private bool hover;
        public SkinButton() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand; }
        /// <summary>
        /// AccessibleName follows Text because the caption is only painted, never drawn by the base
        /// control.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { AccessibleName = Text; Invalidate(); base.OnTextChanged(e); }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            InstallerSkin.Paint(e.Graphics, ClientRectangle, Art);
            // Style comes from OriginalText, not Text, so Text can change without changing style.
            // With Art 100 wide and the control 150 wide, scale is 1.5.
            float scale = Width / (float)Art.Width; bool icon = OriginalText=="Minimizar"||OriginalText=="Cerrar ventana"; bool primary=OriginalText=="Instalar"||OriginalText=="Cambiar...";
            if (icon)
            {
                if (hover)
                { using (SolidBrush b = new SolidBrush(Color.FromArgb(100, 0, 90, 170))) e.Graphics.FillRectangle(b, ClientRectangle); }
                // Centres a 14 by scale icon; icon-only buttons get no disabled overlay or focus
                // rectangle.
                InstallerSkin.Icon(e.Graphics, OriginalText=="Minimizar" ? "min" : "close", Width/2-7*scale, Height/2-7*scale, 14*scale, Color.White);
            }
            else
            {
                using (GraphicsPath path = InstallerSkin.Frame(3*scale, 2*scale, Width - 6*scale, Height - 4*scale, primary ? 4*scale : 1*scale))
                {
                    // Glow goes first so the fill covers the inner half of the bloom and only the
                    // outer part shows.
                    if (primary) InstallerSkin.Glow(e.Graphics, path, scale * (hover ? 1.3f : 1));
                    using (LinearGradientBrush fill = new LinearGradientBrush(ClientRectangle, primary ? Color.FromArgb(0,105,241): Color.FromArgb(5,16,35), primary ? Color.FromArgb(0,22,98): Color.FromArgb(4,11,25), 90f)) e.Graphics.FillPath(fill, path);
                    using (Pen edge = new Pen(primary ? Color.FromArgb(160,244,255): Color.FromArgb(190,215,239), scale*.8f)) e.Graphics.DrawPath(edge, path);
                }
                float iconSize = OriginalText=="Instalar" ? 19*scale : 13*scale; string kind = OriginalText=="Instalar" ? "download" : OriginalText=="Cambiar..." ? "folder" : "close";
                // Icon and text are centred as one group: at width 150, text 60, icon 19 and scale
                // 1, totalWidth is 86 and left is 32, so text starts at 56.
                Size textSize = TextRenderer.MeasureText(Text, Font); float totalWidth=textSize.Width+iconSize+7*scale, left=(Width-totalWidth)/2f;
                InstallerSkin.Icon(e.Graphics, kind, left, (Height-iconSize)/2f, iconSize, Color.White); TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle((int)(left+iconSize+5*scale),0,(int)(Width-left-iconSize-5*scale),Height), Color.White, TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
                // Drawn after everything else so the whole face darkens when disabled.
                if (!Enabled) using (SolidBrush b = new SolidBrush(Color.FromArgb(105, 4,10,25))) e.Graphics.FillRectangle(b, ClientRectangle);
                if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -5, -5), Color.Cyan, Color.Transparent);
            }
        }
    }

    public class SkinStatus : Control
    {
        public Rectangle Art; public string OriginalText;
        public SkinStatus() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        /// <summary>
        /// The Art slice is painted again on every repaint, so the new text never draws over the
        /// old.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { InstallerSkin.Paint(e.Graphics, ClientRectangle, Art); TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter); }
    }

    public class SkinProgress : Control
    {
        /// <summary>
        /// Clamps to 0 through 100, so 150 becomes 100 and -5 becomes 0, and mirrors the value to
        /// screen readers.
        /// </summary>
        private int value; public int Value { get { return value; } set { this.value = Math.Max(0, Math.Min(100, value)); AccessibleDescription = this.value+"%"; Invalidate(); } }
        public SkinProgress() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); AccessibleRole=AccessibleRole.ProgressBar; AccessibleName="Progreso de instalación"; TabStop=false; }
        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush track = new SolidBrush(Color.FromArgb(214, 219, 227))) e.Graphics.FillRectangle(track, ClientRectangle);
            // The bar fits inside the one-pixel border: width 202 at 50 gives 100 pixels. Skipping
            // a zero bar avoids LinearGradientBrush, which rejects an empty rectangle.
            int bar = (Width-2) * value / 100; if (bar>0) { Rectangle fill=new Rectangle(1,1,bar,Height-2); using (LinearGradientBrush brush=new LinearGradientBrush(fill,Color.FromArgb(56,230,255),Color.FromArgb(0,81,216),90)) e.Graphics.FillRectangle(brush,fill); }
            using (Pen edge = new Pen(Color.FromArgb(135, 224, 255))) e.Graphics.DrawRectangle(edge,0,0,Width-1,Height-1);
        }
    }

    public class SkinCheck : CheckBox
    {
        public Rectangle Art;
        public SkinCheck() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Cursor=Cursors.Hand; }
        protected override void OnPaint(PaintEventArgs e)
        {
            InstallerSkin.Paint(e.Graphics, ClientRectangle, Art);
            // The box is 11 by 11 layout units at (1, 2), scaled like the artwork; the label
            // starts at 19 units.
            float s=Width/(float)Art.Width; RectangleF box=new RectangleF(1*s,2*s,11*s,11*s); e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            using (SolidBrush fill=new SolidBrush(Checked ? Color.FromArgb(0,115,237) : Color.FromArgb(2,33,67))) e.Graphics.FillRectangle(fill,box);
            using (Pen p=new Pen(Color.FromArgb(100,224,255),s)) e.Graphics.DrawRectangle(p,box.X,box.Y,box.Width,box.Height);
            if (Checked) using (Pen white=new Pen(Color.White,s*1.4f)) e.Graphics.DrawLines(white,new PointF[]{new PointF(3*s,7*s),new PointF(6*s,10*s),new PointF(10*s,5*s)});
            TextRenderer.DrawText(e.Graphics,Text,Font,new Rectangle((int)(19*s),0,Width-(int)(19*s),Height),Color.White,TextFormatFlags.VerticalCenter);
            if (!Enabled) using(SolidBrush d=new SolidBrush(Color.FromArgb(70,4,10,25)))e.Graphics.FillRectangle(d,ClientRectangle);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle, Color.Cyan, Color.Transparent);
        }
    }
}
