/*
 * Builds a modal multi-page wizard dialog. Callers add pages with AddPage, optionally call Init
 * for title, icon and size, then call Start, and afterwards read the entered values with
 * GetResults. Each page's control is added to the form the first time it is shown, seeded with its
 * default, and placed below the measured message text. Next and Finish run the ValidatePage
 * handler before moving on, and Finish also raises ValidateWizard and then checks IsValid.
 * Gradient, wave and line painting decorate the side, title and button areas.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using Welvilor.Utilities;

namespace calrora {
    public class WizardCtl : Form {
        #region form components

        private PictureBox sideBox;
        private Panel buttonPanel;
        private Button finishedButton;
        private Button nextButton;
        private Button backButton;
        private Button cancelButton;
        private PictureBox titleBox;
        private PictureBox textBox;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		#endregion

		/// <summary>
		/// Width is counted in widths of the letter X, or is -1 to match the message area;
		/// FillHeight stretches the control down to the button panel.
		/// </summary>
		public class WizardPage
		{
			public string Name;
			public string Title;
			public string Message;
            public Control Control;
            /// <summary>
            /// Used both to seed Default when the control is first created and to read the page's
            /// result in GetResults.
            /// </summary>
            public IControlWithValue ControlValue;
			public bool Mandatory;
			public object Default;
			public int Width;
			public bool FillHeight = false;
		}

		/// <summary>
		/// Reads or writes a named public property of the control by reflection, so any control can
		/// supply a page value without implementing IControlWithValue itself.
		/// </summary>
		public class ValueWrapper : IControlWithValue
		{
			public Control Ctl;
			public string Property;

			public ValueWrapper(Control ctl, string property)
			{
				Ctl = ctl;
				Property = property;
			}

			#region IControlWithValue Members

			public object Value
			{
				get
				{
					// A null property name makes the page valueless: reads give null and writes
					// are ignored.
					if (Property == null) return null;
					// The name must match a public property on the control's runtime type; it is
					// looked up again on every access.
					return Ctl.GetType().GetProperty(Property).GetValue(Ctl, new object[] {} );
				}
				set
				{
					if (Property == null) return;
					Ctl.GetType().GetProperty(Property).SetValue(Ctl, value, new object[] {});
				}
			}

			#endregion
		}

		/// <summary>
		/// Holds WizardPage items in display order; PageNumber is the index of the page on screen.
		/// </summary>
		public ArrayList Pages = new ArrayList();
		public int PageNumber = 0;
		/// <summary>
		/// Read by Finish after ValidateWizard runs; a handler sets it to false to keep the dialog
		/// open.
		/// </summary>
		public bool IsValid = true;

        /// <summary>
        /// Control of the page shown last, hidden when CreatePage switches to another page.
        /// </summary>
        private Control currentCtl = null;

		public WizardCtl() {
			InitializeComponent();
		}

		public WizardPage AddPage(string name, string title, string message, Control ctl, string valueProperty,
			bool mandatory, object def, int width)
		{
			// Wraps the control in a ValueWrapper bound to valueProperty and delegates to the
			// accessor overload.
			return AddPage(name, title, message, ctl, new ValueWrapper(ctl, valueProperty),
				mandatory, def, width);
		}

		public WizardPage AddPage(string name, string title, string message, Control ctl, 
			IControlWithValue valueAccessor, bool mandatory, object def, int width)
		{
			WizardPage page = new WizardPage();
			page.Name = name;
			page.Title = title;
			page.Width = width;
			page.Mandatory = mandatory;
			// Each <P> marker becomes a blank line, so "One<P>Two" shows as two paragraphs;
			// message must not be null.
			page.Message = message.Replace("<P>", "\r\n\r\n");
			page.Control = ctl;
			page.ControlValue = valueAccessor;
			page.Default = def;
			Pages.Add(page);
			return page;
		}

        public DialogResult Start(IWin32Window owner)
        {
			// With no pages, OK is returned without showing anything.
			if (Pages.Count == 0) return DialogResult.OK;

			// Resets to the first page so the dialog always opens there, whatever PageNumber held
			// before.
			PageNumber = 0;
            SetUpButtons();
            CreatePage();
            return this.ShowDialog(owner);
        }

        /// <summary>
        /// Maps each page name to its control's current value. Pages without a control are left
        /// out, and a later page with the same name overwrites an earlier one.
        /// </summary>
        public Hashtable GetResults()
        {
			Hashtable res = new Hashtable();
			foreach (WizardPage page in Pages)
			{
				if (page.Control != null)
					res[page.Name] = page.ControlValue.Value;
			}
			return res;
        }

		private void CreatePage()
		{
			WizardPage page = CurrentPage();

			Graphics gx = this.CreateGraphics();
			// Only measures the message; textBox_Paint does the drawing.
			int textHeight = DrawTextBox(gx, true);

			if (currentCtl != null) currentCtl.Hide();

			if (page.Control != null)
			{
				// Kept hidden while it is added and laid out, so it appears only in its final
				// position.
				page.Control.Hide();				
				
				// This runs on first display only, so values entered on a page survive going Back
				// and returning to it.
				if (!page.Control.Created)
				{
					page.Control.CreateControl();
					this.Controls.Add(page.Control);
					if (page.ControlValue != null) page.ControlValue.Value = page.Default;

					page.Control.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
					if (page.FillHeight) page.Control.Anchor |= AnchorStyles.Bottom;
				}
				// For example, Width 40 with an X that is 7 pixels wide gives 280 pixels.
				if (page.Width == -1)
				    page.Control.Width = textBox.Width;
				else 
				    page.Control.Width = page.Width * Utility.GetTextWidth("X", this);
				
				// Places the control 16 pixels below the message; a text top of 58 and a text
				// height of 30 give a top of 104.
				int top = textBox.Top + textHeight + 16;
                if (page.FillHeight)
                {
                    // Stops 16 pixels above the button panel; a top of 104 and a panel top of 295
                    // give a height of 175.
                    page.Control.Height = buttonPanel.Top - top - 16;
                }
				page.Control.SetBounds(textBox.Left, top, page.Control.Width, page.Control.Height);

				page.Control.Show();
				page.Control.BringToFront();
				page.Control.TabIndex = 0;
				page.Control.Focus();
			}
			else
			{
				// A page without a control focuses Next, or Finish on the last page.
				if (nextButton.Enabled) nextButton.Focus(); else finishedButton.Focus();
			}
            // Stored even when null, so the next call has nothing to hide.
            currentCtl = page.Control;
			gx.Dispose();
		}

        public void Init(string title, ImageLookup picLookup, string icon)
        {
            // Applies the default client size of 509 by 303.
            Init(title, picLookup, icon, 509, 303);
        }

		public void Init(string title, ImageLookup picLookup, string icon, int width, int height)
		{
			this.Text = title;
			if (picLookup != null)
			{
				ImageReference iref = picLookup.FindImage(ImageLookup.GetGroup(icon), 
					ImageLookup.GetItem(icon), false);
				// The reference is given the lookup before it builds the icon.
				iref.PicLookup = picLookup;
				this.Icon = iref.GetIcon();
			}

			// Enter triggers Next and Escape triggers Cancel; SetUpButtons later moves
			// AcceptButton to Finish on the last page.
			this.AcceptButton = nextButton;
			this.CancelButton = cancelButton;
			this.ClientSize = new System.Drawing.Size(width, height);
		}

        #region Windows Form Designer generated code
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.sideBox = new System.Windows.Forms.PictureBox();
            this.buttonPanel = new System.Windows.Forms.Panel();
            this.finishedButton = new System.Windows.Forms.Button();
            this.nextButton = new System.Windows.Forms.Button();
            this.backButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.titleBox = new System.Windows.Forms.PictureBox();
            this.textBox = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.sideBox)).BeginInit();
            this.buttonPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.titleBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.textBox)).BeginInit();
            this.SuspendLayout();
            // 
            // sideBox
            // 
            this.sideBox.BackColor = System.Drawing.Color.White;
            this.sideBox.Dock = System.Windows.Forms.DockStyle.Left;
            this.sideBox.Location = new System.Drawing.Point(0, 0);
            this.sideBox.Name = "sideBox";
            this.sideBox.Size = new System.Drawing.Size(121, 351);
            this.sideBox.TabIndex = 0;
            this.sideBox.TabStop = false;
            this.sideBox.Resize += new System.EventHandler(this.sideBox_Resize);
            this.sideBox.Paint += new System.Windows.Forms.PaintEventHandler(this.sideBox_Paint);
            // 
            // buttonPanel
            // 
            this.buttonPanel.Anchor = (((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)) ;
            this.buttonPanel.BackColor = System.Drawing.SystemColors.Control;
            this.buttonPanel.Controls.Add(this.finishedButton);
            this.buttonPanel.Controls.Add(this.nextButton);
            this.buttonPanel.Controls.Add(this.backButton);
            this.buttonPanel.Controls.Add(this.cancelButton);
            this.buttonPanel.Location = new System.Drawing.Point(122, 295);
            this.buttonPanel.Name = "buttonPanel";
            this.buttonPanel.Size = new System.Drawing.Size(453, 56);
            this.buttonPanel.TabIndex = 1;
            this.buttonPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.buttonPanel_Paint);
            // 
            // finishedButton
            // 
            this.finishedButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.finishedButton.Enabled = false;
            this.finishedButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.finishedButton.Location = new System.Drawing.Point(272, 17);
            this.finishedButton.Name = "finishedButton";
            this.finishedButton.Size = new System.Drawing.Size(81, 29);
            this.finishedButton.TabIndex = 4;
            this.finishedButton.Text = "&Finish";
            this.finishedButton.Click += new System.EventHandler(this.finishedButton_Click);
            // 
            // nextButton
            // 
            this.nextButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.nextButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.nextButton.Location = new System.Drawing.Point(177, 17);
            this.nextButton.Name = "nextButton";
            this.nextButton.Size = new System.Drawing.Size(82, 29);
            this.nextButton.TabIndex = 5;
            this.nextButton.Text = "&Next >>";
            this.nextButton.Click += new System.EventHandler(this.nextButton_Click);
            // 
            // backButton
            // 
            this.backButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.backButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.backButton.Location = new System.Drawing.Point(86, 17);
            this.backButton.Name = "backButton";
            this.backButton.Size = new System.Drawing.Size(82, 29);
            this.backButton.TabIndex = 2;
            this.backButton.Text = "&Back";
            this.backButton.Click += new System.EventHandler(this.backButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cancelButton.Location = new System.Drawing.Point(358, 17);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(81, 29);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "&Cancel";
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // titleBox
            // 
            this.titleBox.Anchor = ( ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)) ;
            this.titleBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.titleBox.Location = new System.Drawing.Point(144, 18);
            this.titleBox.Name = "titleBox";
            this.titleBox.Size = new System.Drawing.Size(409, 25);
            this.titleBox.TabIndex = 2;
            this.titleBox.TabStop = false;
            this.titleBox.Click += new System.EventHandler(this.titleBox_Click);
            this.titleBox.Resize += new System.EventHandler(this.titleBox_Resize);
            this.titleBox.Paint += new System.Windows.Forms.PaintEventHandler(this.titleBox_Paint);
            // 
            // textBox
            // 
            this.textBox.Anchor = ( ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)) );
            this.textBox.Location = new System.Drawing.Point(153, 58);
            this.textBox.Name = "textBox";
            this.textBox.Size = new System.Drawing.Size(386, 200);
            this.textBox.TabIndex = 3;
            this.textBox.TabStop = false;
            this.textBox.Resize += new System.EventHandler(this.textBox_Resize);
            this.textBox.Paint += new System.Windows.Forms.PaintEventHandler(this.textBox_Paint);
            // 
            // WizardCtl
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(574, 351);
            this.Controls.Add(this.textBox);
            this.Controls.Add(this.titleBox);
            this.Controls.Add(this.buttonPanel);
            this.Controls.Add(this.sideBox);
            this.Name = "WizardCtl";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "WizardCtl";
            this.Resize += new System.EventHandler(this.WizardCtl_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.sideBox)).EndInit();
            this.buttonPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.titleBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.textBox)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

		/// <summary>
		/// Rect with public members
		/// </summary>
		private class Rect
		{
			/// <summary>
			/// These are mutable fields on a reference type, so SplitRectangles can write positions
			/// back through its object array; boxed Rectangle structs would only receive copies.
			/// </summary>
			public int X, Y, Height, Width;
			public Rect(Rectangle rect)
			{
				X = rect.X;
				Y = rect.Y;
				Height = rect.Height;
				Width = rect.Width;
			}
			public Rectangle GetRectangle()
			{
				return new Rectangle(X, Y, Width, Height);
			}
		}

		/// <summary>
		/// Splits a rectangle into a number of units at different positions
		/// </summary>
		/// <param name="source">the area to split</param>
		/// <param name="fraction">the starting distribution height</param>
		/// <param name="rectSteps">repeating pairs of output area and distribution height</param>
		private void SplitRectangles(System.Drawing.Rectangle source, int fraction, params object[] rectSteps)
		{
			int sy = source.Y;

			// Pixels per distribution unit, kept as a double so each step is rounded once.
			double per = (double) source.Height / fraction;
			int i = 0;
			Rect last = null;

			while (i < rectSteps.Length)
			{
				Rect rect = (Rect) rectSteps[i++];
				int step = (int) rectSteps[i++];
				rect.Y = sy;
				rect.Width = source.Width;
				// A part's height is only known once the next part's top is set, so it is filled
				// in one step late.
				if (last != null) last.Height = sy - last.Y;
				sy = rect.Y + (int) (step * per);
				// The final part always ends at source.Height. With a height of 120, fraction 12
				// and steps 2, 9, 1, the parts start at 0, 20 and 110 and are 20, 90 and 10 tall.
				if (i==rectSteps.Length) sy = source.Height;
				last = rect;
			}
			if (last != null)
				last.Height = sy - last.Y;
		}

		/// <summary>
		/// Draws fading horizontal lines into a transparent bitmap half the height of rect, then
		/// stretches it onto gx; any exception quietly ends the drawing.
		/// </summary>
		public void DrawLines(Graphics gx, System.Drawing.Rectangle rect, Color col1)
		{
			try
			{
				int w = rect.Width;
				int h = rect.Height/2;

				Bitmap bmp = new Bitmap(w, h);
				Graphics bmpGx = Graphics.FromImage(bmp);

				SolidBrush clearBrush = new SolidBrush(Color.FromArgb(0, 255, 255, 255));
				bmpGx.FillRectangle(clearBrush, 0, 0, bmp.Width, bmp.Height);
				clearBrush.Dispose();
					
				int lines = h/2;
				int start = 0;
				int end = 255;
				int band = (end-start)/lines;
				for (int i=0; i<lines; i+=2)
				{
					Color top = Color.FromArgb(start+(i*band), col1);
					Color bottom = Color.FromArgb(0, 255, 255, 255);

					int y = lines-i;
					Rectangle ar = new Rectangle(-1, y, w+10, 1);
					// Angle 0 makes each line fade from the coloured alpha on the left to
					// transparent white on the right.
					LinearGradientBrush brush2 = new LinearGradientBrush(ar, top, bottom, 0, true);
					bmpGx.FillRectangle(brush2, ar);
					brush2.Dispose();
				}
				bmpGx.Dispose();
				gx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				ImageAttributes imgatt = new ImageAttributes();
				Rectangle target = rect;
				// The image is drawn 20% taller than rect, so 351 becomes 421.
				target.Height =(int) (target.Height * 1.2);
				gx.DrawImage(bmp, target, 0, 0, w, h, GraphicsUnit.Pixel, imgatt);
				imgatt.Dispose();
				bmp.Dispose();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Fills two overlapping translucent curved shapes from the top-left corner. X positions
		/// are fourteenths of width; for a width of 121, slice is 8, x1 is 49, x2 is 57 and x4 is
		/// 105. The second shape ends a tenth of the height higher.
		/// </summary>
		private void DrawWaves(Graphics gx, Color col1, Color col2, int width, int height)
		{
			try
			{		
				int slice = width/14;
				int x1 = width-(slice*9);
				int x2 = width-(slice*8);
				int x3 = width-(slice*3);
				int x4 = width-(slice*2);
				int x5 = width-(slice*1);

				int y1 = height;
				int ySlice = height / 10;

				// The gradients span the form's client area rather than width and height, so a
				// point's colour depends on where it lies in the form.
				System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush(this.ClientRectangle, 
					Color.FromArgb(20, col1), Color.FromArgb(50, col2), 45.0f, false);
					
				System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath();
				// The point list ends back at (0,0), and tension 1.0 rounds the corners into a
				// curve.
				gp.AddClosedCurve(new Point[] {new Point(0, 0), new Point(x1, 0), new Point(x4, y1), 
					new Point(0, 0)},
					1.0f); 	
				gx.FillPath (brush,gp);
				gp.Dispose();
				brush.Dispose();

				brush = new System.Drawing.Drawing2D.LinearGradientBrush(this.ClientRectangle, 
					Color.FromArgb(40, col2), Color.FromArgb(80, col2), 60.0f, false);
					
				gp = new System.Drawing.Drawing2D.GraphicsPath();
				gp.AddClosedCurve(new Point[] {new Point(0, 0), new Point(x2, 0), 
					new Point(x4, y1-ySlice), new Point(0, 0)},
					1.0f); 	
				gx.FillPath (brush,gp);
				gp.Dispose();
				brush.Dispose();
			}
			catch (Exception)
			{
			}
		}


		/// <summary>
		/// Paints rect in col1, then overlays three bands of col2 gradients at different alphas.
		/// The bands split rect in a 2:9:1 ratio through SplitRectangles.
		/// </summary>
		public void DrawGrad(Graphics gx, System.Drawing.Rectangle rect, Color col1, Color col2)
		{
			try
			{
				SolidBrush solidBrush = new SolidBrush(col1);
				gx.FillRectangle(solidBrush, rect);
				solidBrush.Dispose();

				Rectangle r1 = Rectangle.Empty;
				Rectangle r2 = Rectangle.Empty;
				Rectangle r3 = Rectangle.Empty;

				int fraction = 12;

				// Wrapped in Rect so SplitRectangles can write the computed bounds back.
				Rect a1 = new Rect(r1);
				Rect a2 = new Rect(r2);
				Rect a3 = new Rect(r3);

				SplitRectangles(rect, fraction, a1, 2, a2, 9, a3, 1);

				r1 = a1.GetRectangle();
				r2 = a2.GetRectangle();
				r3 = a3.GetRectangle();
				// The bottom band is stretched to the form's Height minus its own top, not to the
				// split height.
				r3.Height = this.Height-r3.Top;

				LinearGradientBrush brush1 = new LinearGradientBrush(r1, Color.FromArgb(100, col2), 
					Color.FromArgb(180, col2), 90f, true);
				LinearGradientBrush brush2 = new LinearGradientBrush(r2, Color.FromArgb(200, col2), 
					Color.FromArgb(160, col2), 90f, true);
				LinearGradientBrush brush3 = new LinearGradientBrush(r3, Color.FromArgb(140, col2), 
					Color.FromArgb(120, col2), 90f, true);

				gx.FillRectangle(brush1, r1);
				gx.FillRectangle(brush2, r2);
				gx.FillRectangle(brush3, r3);

                brush1.Dispose();
				brush2.Dispose();
				brush3.Dispose();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Layers the background gradient, then the waves, then the fading lines; each later call
		/// paints over the earlier ones.
		/// </summary>
		private void sideBox_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			Rectangle rect = new Rectangle(0, 0, sideBox.Width, sideBox.Height);
			DrawGrad(e.Graphics, rect, Color.White, System.Drawing.SystemColors.ActiveCaption);
			DrawWaves(e.Graphics, System.Drawing.SystemColors.ActiveCaption, 
				Color.White, sideBox.Width, sideBox.Height);
			DrawLines(e.Graphics, rect, System.Drawing.SystemColors.ActiveCaption);

		}

		private void WizardCtl_Resize(object sender, System.EventArgs e)
		{
		
		}

		private void sideBox_Resize(object sender, System.EventArgs e)
		{
			// Repaints immediately because the decoration is scaled to the box size.
			sideBox.Refresh();
		}

		/// <summary>
		/// Draws the title twice, first offset one pixel in a dark colour and then in place, which
		/// gives a drop shadow.
		/// </summary>
		private void titleBox_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			WizardPage page = CurrentPage();

			Font titleFont = new Font(this.Font.FontFamily, this.Font.Size, FontStyle.Bold);
			Rectangle rect = new Rectangle(0, 0, titleBox.Width, titleBox.Height);
			DrawGrad(e.Graphics, rect, Color.White, System.Drawing.SystemColors.Highlight);
			StringFormat sf = new StringFormat();
			sf.LineAlignment = StringAlignment.Center;
			rect.Offset(1, 1);
			e.Graphics.DrawString(" " + page.Title, titleFont, 
				System.Drawing.SystemBrushes.ControlDark, rect, sf);
			rect.Offset(-1, -1);
			e.Graphics.DrawString(" " + page.Title, titleFont, 
				System.Drawing.SystemBrushes.ActiveCaptionText, rect, sf);
			titleFont.Dispose();
		}

		private void titleBox_Click(object sender, System.EventArgs e)
		{
		}

		private void buttonPanel_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			Rectangle rect = new Rectangle(0, 0, buttonPanel.Width, buttonPanel.Height);
			DrawGrad(e.Graphics, rect, Color.White, System.Drawing.SystemColors.Control);
		}

		/// <summary>
		/// PageNumber must index an existing page; Start, and the button states set by
		/// SetUpButtons, keep it between 0 and Pages.Count - 1.
		/// </summary>
		private WizardPage CurrentPage()
		{
			return (WizardPage) Pages[PageNumber];
		}

		// called to draw the message, or to return the height it takes up
		private int DrawTextBox(Graphics gx, bool justLayout)
		{
			WizardPage page = CurrentPage();

			Rectangle rect = new Rectangle(0, 0, textBox.Width, textBox.Height);
			StringFormat sf = new StringFormat();
			sf.LineAlignment = StringAlignment.Near;
			sf.Trimming = StringTrimming.None;
			if (justLayout)
			{
				// Uses the box width as the wrap limit, so the height matches how textBox_Paint
				// wraps the same text.
				SizeF stringSize = gx.MeasureString(page.Message, this.Font, rect.Width, sf);
				sf.Dispose();
				return (int) stringSize.Height;
			}
			else 
			{
				gx.DrawString(page.Message, this.Font, 
					System.Drawing.SystemBrushes.ControlText, rect, sf);
				sf.Dispose();
				return 0;
			}

		}

		private void textBox_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			DrawTextBox(e.Graphics, false);
		}

		private void textBox_Resize(object sender, System.EventArgs e)
		{
			// The message wraps to the box width, so a resize redraws it.
			textBox.Refresh();
		}

		private void titleBox_Resize(object sender, System.EventArgs e)
		{
			titleBox.Refresh();
		}

        /// <summary>
        /// Returning false keeps the wizard on the current page; with several subscribers, only the
        /// last one's result counts.
        /// </summary>
        public delegate bool ValidatePageHandler(WizardCtl sender, WizardPage page);
        /// <summary>
        /// Raised on Finish with null event args; handlers report failure by setting IsValid to
        /// false.
        /// </summary>
        public event EventHandler ValidateWizard = null;
		public event ValidatePageHandler ValidatePage = null;

		private void nextButton_Click(object sender, System.EventArgs e)
		{
			if (ValidatePage != null && !ValidatePage(this, Pages[PageNumber] as WizardPage))
				return;

			// Next is enabled only below the last page, so the new index stays inside Pages.
			PageNumber ++;
            SetUpButtons();
            CreatePage();
			this.Refresh();
		}

        /// <summary>
        /// Back is enabled on all but the first page, Next on all but the last, and Finish only on
        /// the last. With three pages, index 2 enables Back and Finish, and a single page enables
        /// Finish alone.
        /// </summary>
        private void SetUpButtons()
        {
            backButton.Enabled = PageNumber > 0;
            nextButton.Enabled = PageNumber < Pages.Count - 1;
            finishedButton.Enabled = PageNumber == Pages.Count - 1;
            
            if (nextButton.Enabled) this.AcceptButton = nextButton;
            else this.AcceptButton = finishedButton;
            // Makes the chosen button draw as the default one.
            AcceptButton.NotifyDefault(true);

            nextButton.TabIndex = 0;
        }

		private void backButton_Click(object sender, System.EventArgs e)
		{
			// Back is disabled on the first page, so the index cannot drop below zero.
			PageNumber --;
            SetUpButtons();
            CreatePage();
			this.Refresh();
		}

		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			// Setting DialogResult makes ShowDialog in Start return Cancel.
			this.DialogResult = DialogResult.Cancel;
			Close();
		}

		private void finishedButton_Click(object sender, System.EventArgs e)
		{
			if (ValidatePage != null && !ValidatePage(this, Pages[PageNumber] as WizardPage))
				return;

            // IsValid is not reset here, so a handler that set it to false must set it to true
            // again before a later Finish can close.
            if (ValidateWizard != null)
            {
                ValidateWizard(this, null);
                if (!IsValid) return;
            }

			this.DialogResult = DialogResult.OK;
			Close();
		}
	}
}
