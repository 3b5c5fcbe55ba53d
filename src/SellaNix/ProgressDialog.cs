/*
 * Shows a progress bar, a status label and a Cancel button for the installer. Worker threads call
 * SetProgress, which runs SetProgressSafe on the dialog's UI thread. After Cancel is clicked, the
 * next update throws and so ends the caller's work.
 */
namespace SellaNix
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class ProgressDialog : Form
    {
        private ProgressBar pb;
        private Label statusLabel;
        private Button cancelButton;
        public bool Cancelled = false;
        private IContainer components = null;

        private delegate void setProg(int n, string text);

        public ProgressDialog()
        {
            InitializeComponent();
        }

        public void SetProgress(int n, string text)
        {
            // Control.Invoke waits for the UI thread and rethrows the cancellation exception on
            // the calling thread.
            this.Invoke(new setProg(SetProgressSafe), n, text);
        }

        public void SetProgressSafe(int n, string text)
        {
            if (statusLabel.Text != text)
                statusLabel.Text = text;
            pb.Value = n;
            pb.Maximum = 100;
            if (Cancelled)
                throw new ApplicationException("The user canceled the installation");
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            Cancelled = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pb = new ProgressBar();
            this.statusLabel = new Label();
            this.cancelButton = new Button();
            this.SuspendLayout();
            // 
            // pb
            // 
            this.pb.BackColor = Color.White;
            this.pb.ForeColor = Color.FromArgb(192, 255, 192);
            this.pb.Location = new Point(16, 40);
            this.pb.Name = "pb";
            this.pb.Size = new Size(432, 23);
            this.pb.TabIndex = 0;
            this.pb.UseWaitCursor = true;
            // 
            // statusLabel
            // 
            this.statusLabel.AutoSize = true;
            this.statusLabel.Location = new Point(16, 16);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new Size(73, 13);
            this.statusLabel.TabIndex = 1;
            this.statusLabel.Text = "Please Wait...";
            this.statusLabel.UseWaitCursor = true;
            // 
            // CancelButton
            // 
            this.cancelButton.Location = new Point(344, 72);
            this.cancelButton.Name = "CancelButton";
            this.cancelButton.Size = new Size(104, 32);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.UseWaitCursor = true;
            this.cancelButton.Click += new EventHandler(this.CancelButton_Click);
            // 
            // ProgressDialog
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(463, 111);
            this.ControlBox = false;
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.pb);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProgressDialog";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Installation Progress";
            this.UseWaitCursor = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
