/*
 * Supplies shared drawing helpers through one static instance: theme colours derived from
 * ThemeBackColor, rounded-rectangle paths, linear gradient fills and a small text-entry dialog.
 * Every rounded shape comes from GetGraphicsPath, which each draw, fill, highlight or clipping
 * call builds and disposes itself. Gradient fills go through FillGradient, which gets a brush
 * stretched over the whole area from GetGradientBrush and paints only the clip part, so repainting
 * a piece of a region gives the same colours as painting all of it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections;

using System.Drawing.Imaging;

namespace calrora
{
    public class GxUtils
    {
        #region useful calrora members
        /// <summary>
        /// Static initializer, so SmallIconSize is already set when ImageReference reads it.
        /// </summary>
        public static readonly GxUtils Instance = new GxUtils();

        /// <summary>
        /// 16 by 16 after construction; ImageReference uses it for its default Size and icon bitmap
        /// size.
        /// </summary>
        public Size SmallIconSize;

        /// <summary>
        /// Recomputed on every read, so changing ThemeBackColor changes this and the three
        /// properties below; only the last CalculateColor argument differs (100, 180, 20, 50).
        /// </summary>
        public Color ThemeBackColorLight
        {
            get
            {
                return Colors.ColorUtil.CalculateColor(Color.White, ThemeBackColor,
                    100);
            }
        }
        public Color ThemeBackColorLightLight
        {
            get
            {
                return Colors.ColorUtil.CalculateColor(Color.White, ThemeBackColor,
                    180);
            }
        }
        public Color ThemeBackColorDark
        {
            get
            {
                return Colors.ColorUtil.CalculateColor(Color.Black,
                    ThemeBackColor,
                    20);
            }
        }
        public Color ThemeBackColorDarkDark
        {
            get
            {
                return Colors.ColorUtil.CalculateColor(Color.Black,
                    ThemeBackColor,
                    50);
            }
        }
        /// <summary>
        /// Extra pixels added along the gradient axis of the gradRect built by FillGradientHoriz
        /// and FillGradientVert.
        /// </summary>
        private const int fudge = 15;
        public bool GxRunningInServer = false;

        /// <summary>
        /// Passed to the gradient helpers as their lookup argument; RoundGradientHighlight chooses
        /// between the two by direction.
        /// </summary>
        private Hashtable horizGradients = new Hashtable();
        private Hashtable vertGradients = new Hashtable();

        public Color ThemeBackColor = SystemColors.Control;
        public Color ThemeSelectionBackColor = Colors.ColorUtil.VSNetSelectionColor;

        #endregion
        #region GxUtils()
        public GxUtils()
        {
            SmallIconSize = new Size(16, 16);
        }
        #endregion
        #region Image Utils
        /// <summary>
        /// Copies the image into a new bitmap of the same size, clipped to a rounded rectangle with
        /// the given radius; top, bottom and win do not affect the result. The caller owns the
        /// returned bitmap.
        /// </summary>
        public System.Drawing.Image AddCornersToImage(Control win, Image image, int radius, bool top, bool bottom)
        {
            Image im = new Bitmap(image.Width, image.Height);
            SolidBrush brush = new SolidBrush(Color.Transparent);

            Graphics gx = Graphics.FromImage(im);
            gx.FillRectangle(brush, 0, 0, image.Width, image.Height);
            gx.SetClip(GetGraphicsPath(0, 0, image.Width, image.Height, radius));
            gx.DrawImageUnscaledAndClipped(image, new Rectangle(0, 0, image.Width, image.Height));

            gx.Dispose();
            brush.Dispose();
            return im;
        }
        #endregion

        /// <summary>
        /// With line at 0 the pie sweeps 0 to 360 degrees, giving a full ellipse twice width by
        /// twice height; the flags only move its centre. With x=10, y=10, width=4, height=4:
        /// neither flag centres it on (10,10), leftRight alone on (14,10), topBottom alone on
        /// (10,14), both on (14,14).
        /// </summary>
        public GraphicsPath GetGraphicsPathForCorner(int x, int y, int width, int height, bool topBottom, bool leftRight)
        {
            GraphicsPath path = new GraphicsPath();
            path.StartFigure();

            Rectangle rc = new Rectangle(x, y, width * 2, height * 2);

            int line = 0;
            if (!topBottom && !leftRight)
            {
                rc.Offset(-width, -height);
                path.AddPie(rc, -line, 360 + line);
            }
            else if (!topBottom && leftRight)
            {
                rc.Offset(0, -height);
                path.AddPie(rc, -line, 360 + line);
            }
            else if (topBottom && !leftRight)
            {
                rc.Offset(-width, 0);
                path.AddPie(rc, -line, 360 + line);
            }
            else if (topBottom && leftRight)
            {
                path.AddPie(rc, -line, 360 + line);
            }

            path.CloseFigure();

            return path;
        }

        /// <summary>
        /// Call Init after construction to replace the designer placeholders, then read Result once
        /// it closes.
        /// </summary>
        public class GenericInput : System.Windows.Forms.Form
        {
            private System.Windows.Forms.Button cmdCancel;
            private System.Windows.Forms.Button cmdOK;
            private System.Windows.Forms.Label lblPrompt;
            private System.Windows.Forms.TextBox txtEntry;

            /// <summary>
            /// Set to the box's text on both OK and Cancel, so only DialogResult tells whether the
            /// entry was accepted.
            /// </summary>
            public string Result = "";
            private System.ComponentModel.Container components = null;

            public GenericInput()
            {
                InitializeComponent();
            }

            override protected void Dispose(bool disposing)
            {
                if (disposing)
                {
                    if (components != null)
                    {
                        components.Dispose();
                    }
                }
                base.Dispose(disposing);
            }

            private void InitializeComponent()
            {
                this.lblPrompt = new System.Windows.Forms.Label();
                this.cmdCancel = new System.Windows.Forms.Button();
                this.cmdOK = new System.Windows.Forms.Button();
                this.txtEntry = new System.Windows.Forms.TextBox();
                this.SuspendLayout();
                // 
                // lblPrompt
                // 
                this.lblPrompt.AutoSize = true;
                this.lblPrompt.Location = new System.Drawing.Point(12, 7);
                this.lblPrompt.Name = "lblPrompt";
                this.lblPrompt.Size = new System.Drawing.Size(41, 13);
                this.lblPrompt.TabIndex = 1;
                this.lblPrompt.Text = "Prompt";
                // 
                // cmdCancel
                // 
                this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                this.cmdCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
                this.cmdCancel.Location = new System.Drawing.Point(280, 59);
                this.cmdCancel.Name = "cmdCancel";
                this.cmdCancel.Size = new System.Drawing.Size(78, 28);
                this.cmdCancel.TabIndex = 2;
                this.cmdCancel.Text = "Cancel";
                this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
                // 
                // cmdOK
                // 
                this.cmdOK.DialogResult = System.Windows.Forms.DialogResult.OK;
                this.cmdOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
                this.cmdOK.Location = new System.Drawing.Point(186, 59);
                this.cmdOK.Name = "cmdOK";
                this.cmdOK.Size = new System.Drawing.Size(78, 28);
                this.cmdOK.TabIndex = 1;
                this.cmdOK.Text = "OK";
                this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
                // 
                // txtEntry
                // 
                this.txtEntry.Location = new System.Drawing.Point(14, 25);
                this.txtEntry.Name = "txtEntry";
                this.txtEntry.Size = new System.Drawing.Size(345, 20);
                this.txtEntry.TabIndex = 0;
                this.txtEntry.Text = "";
                //
                // GenericInput
                //
                this.AcceptButton = this.cmdOK;
                this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
                this.CancelButton = this.cmdCancel;
                this.ClientSize = new System.Drawing.Size(373, 98);
                this.ControlBox = false;
                this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                              this.txtEntry,
                                                                              this.cmdOK,
                                                                              this.cmdCancel,
                                                                              this.lblPrompt});
                this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.Name = "GenericInput";
                this.Text = "GenericInput";
                this.ResumeLayout(false);
            }

            public void Init(string title, string prompt, string def)
            {
                this.lblPrompt.Text = prompt;
                this.txtEntry.Text = def;
                this.Text = title;
            }

            private void cmdOK_Click(object sender, System.EventArgs e)
            {
                Result = txtEntry.Text;
                this.DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
            }

            private void cmdCancel_Click(object sender, System.EventArgs e)
            {
                Result = txtEntry.Text;
                this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                Close();
            }
        }

        #region Graphics Helper
        /// <summary>
        /// Traces the outline clockwise from the top edge: each side stops radius pixels short of
        /// the corners and each corner arc sits in a radius-by-radius box, with the path joining
        /// consecutive segments. For (0,0,100,40) and radius 10 the top edge runs (10,0) to (90,0)
        /// and the top-right arc sits in (90,0,10,10), sweeping 90 degrees from 270.
        /// </summary>
        public GraphicsPath GetGraphicsPath(int x, int y, int width, int height, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            path.AddLine(x + radius, y, x + width - radius, y);
            path.AddArc(x + width - radius, y, radius, radius, 270, 90);

            path.AddLine(x + width, y + radius, x + width, y + height - radius);
            path.AddArc(x + width - radius, y + height - radius, radius, radius, 0, 90f);

            path.AddLine(x + width - radius, y + height, x + radius, y + height);
            path.AddArc(x, y + height - radius, radius, radius, 90f, 90f);

            path.AddLine(x, y + height - radius, x, y + radius);
            path.AddArc(x, y, radius, radius, 180f, 90f);

            path.CloseFigure();
            return path;
        }
        /// <summary>
        /// Joins Color.ToString of both colours and the size with colons.
        /// </summary>
        private Object CreateKey(Color col1, Color col2, int size)
        {
            return col1.ToString() + ":" + col2.ToString() + ":" + size;
        }

        /// <summary>
        /// The end colour comes from col1 and Black with weight 240.
        /// </summary>
        public void FillGradientHoriz(Graphics gx, Color col1, Rectangle area, Rectangle clip)
        {
            Color col2 = Colors.ColorUtil.CalculateColor(col1, Color.Black, 240);

            FillGradientHoriz(gx, col1, col2, area, clip);
        }

        public void FillGradientHoriz(Graphics gx, Color col1, Color col2, Rectangle area, Rectangle clip)
        {
            Rectangle gradRect = new Rectangle(area.X, area.Y, area.Width + fudge, 1);
            FillGradient(gx, col1, col2, area, clip, horizGradients, true, gradRect);
        }

        /// <summary>
        /// col3 comes from col1 and Black (240), col2 from col1 and White (200); the gradient
        /// starts at col3.
        /// </summary>
        public void FillGradientVert(Graphics gx, Color col1, Rectangle area, Rectangle clip)
        {
            Color col2 = Colors.ColorUtil.CalculateColor(col1, Color.White, 200);
            Color col3 = Colors.ColorUtil.CalculateColor(col1, Color.Black, 240);

            FillGradientVert(gx, col3, col2, area, clip);
        }

        public void FillGradientVert(Graphics gx, Color col1, Color col2, Rectangle area, Rectangle clip)
        {
            Rectangle gradRect = new Rectangle(area.X, area.Y, 1, area.Height + fudge);
            FillGradient(gx, col1, col2, area, clip, horizGradients, false, gradRect);
        }

        private Brush GetGradientBrush(Graphics gx, Color col1, Color col2, Rectangle area,
            Hashtable lookup, bool horizVert,
            Rectangle gradRect)
        {
            return GetGradientBrush(gx, col1, col2, area, lookup, horizVert, gradRect, gradRect);
        }

        /// <summary>
        /// Returns null for an empty area, since a LinearGradientBrush can't be built on a
        /// zero-size rectangle. Otherwise the brush rectangle is clip with its extent along the
        /// gradient axis taken from area (X and Width at angle 0, Y and Height at 90), so the
        /// gradient always spans the whole area.
        /// </summary>
        private Brush GetGradientBrush(Graphics gx, Color col1, Color col2, Rectangle area,
            Hashtable lookup, bool horizVert,
            Rectangle gradRect, Rectangle clip)
        {
            if (area.Width == 0 || area.Height == 0)
                return null;

            if (!horizVert)
            {
                clip.Y = area.Y;
                clip.Height = area.Height;
            }
            else
            {
                clip.X = area.X;
                clip.Width = area.Width;
            }

            LinearGradientBrush brush = new LinearGradientBrush(
                clip, col1, col2, horizVert ? 0f : 90f, false);
            return brush;
        }

        /// <summary>
        /// The fill rectangle takes clip along the gradient and area across it. Horizontal, area
        /// (0,0,200,20), clip (50,5,30,10): the brush spans x 0 to 200 and the fill is
        /// (50,0,30,20), so x=50 gets the colour a quarter of the way along, as in a full repaint.
        /// </summary>
        private void FillGradient(Graphics gx, Color col1, Color col2, Rectangle area, Rectangle clip,
            Hashtable lookup, bool horizVert,
            Rectangle gradRect)
        {
            // Rectangle is a struct, so GetGradientBrush's changes to clip don't carry into the
            // adjustments below.
            Brush brush = GetGradientBrush(gx, col1, col2, area, lookup, horizVert, gradRect, clip);
            if (brush == null)
                return;

            if (horizVert)
            {
                clip.Y = area.Y;
                clip.Height = area.Height;
            }
            else
            {
                clip.X = area.X;
                clip.Width = area.Width;
            }

            gx.FillRectangle(brush, clip);
            brush.Dispose();
        }

        /// <summary>
        /// Fills rect shrunk one pixel per side, then outlines it one pixel narrower and shorter.
        /// With rect (0,0,20,10) the fill covers (1,1,18,8) and the outline (1,1,17,7), keeping the
        /// pen's right and bottom edges on filled pixels.
        /// </summary>
        public void RoundGradientHighlight(Graphics gx, Pen p, Color col1, Color col2, Rectangle rect, int radius, bool horizVert)
        {
            rect.Inflate(-1, -1);

            Hashtable cache = (horizVert ? horizGradients : vertGradients);

            // The seven-argument overload also uses gradRect as clip, so the brush takes rect's
            // extent along the gradient and gradRect's, from 0, across it.
            Rectangle gradRect = new Rectangle(0, 0, rect.Width, rect.Height);
            Brush gradBrush = GetGradientBrush(gx, col1, col2, rect, cache, horizVert, gradRect);
            GraphicsPath path = GetGraphicsPath(rect.X, rect.Y, rect.Width, rect.Height, radius);

            gx.FillPath(gradBrush, path);

            gradBrush.Dispose();
            path.Dispose();

            rect.Height -= 1;
            rect.Width -= 1;

            DrawRoundRect(gx, p, rect, radius);
        }

        /// <summary>
        /// Builds and disposes its own path; the Graphics, pen and brush stay with the caller.
        /// </summary>
        public void DrawRoundRect(Graphics g, Pen p, Rectangle rect, int radius)
        {
            GraphicsPath path = GetGraphicsPath(rect.X, rect.Y, rect.Width, rect.Height, radius);
            g.DrawPath(p, path);
            path.Dispose();
        }

        public void FillRoundRect(Graphics g, Brush b, Rectangle rect, int radius)
        {
            GraphicsPath path = GetGraphicsPath(rect.X, rect.Y, rect.Width, rect.Height, radius);
            g.FillPath(b, path);
            path.Dispose();
        }
        #endregion
        #region Graphics Helper 2
        public void DrawRoundRect(Graphics g, Pen p, int x, int y, int width, int height, int radius)
        {
            GraphicsPath path = GetGraphicsPath(x, y, width, height, radius);
            g.DrawPath(p, path);
            path.Dispose();
        }

        public void FillRoundRect(Graphics g, Brush b, int x, int y, int width, int height, int radius)
        {
            GraphicsPath path = GetGraphicsPath(x, y, width, height, radius);
            g.FillPath(b, path);
            path.Dispose();
        }
        #endregion
    }

}
