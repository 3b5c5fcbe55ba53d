/*
 * Combines a text box that fills the control with a 24-pixel "..." button docked on the right, so
 * the text box takes whatever width the button leaves. The control's Text reads and writes the
 * inner text box, and a click on the button is raised again as EllipsesClicked with this control,
 * not the button, as sender.
 */
namespace ControlLib
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// A text box with a small "..." button beside it; the button raises EllipsesClicked with the
    /// control itself as sender.
    /// </summary>
    public class TextBoxEllipsesCtl : UserControl
    {
        private TextBox textBox = new TextBox();
        private Button ellipsesButton = new Button();

        public event EventHandler EllipsesClicked;

        public TextBoxEllipsesCtl()
        {
            Height = ellipsesButton.Height;
            ellipsesButton.Text = "...";
            ellipsesButton.Width = 24;
            ellipsesButton.Dock = DockStyle.Right;
            ellipsesButton.Click += new EventHandler(ellipsesButton_Click);
            textBox.Dock = DockStyle.Fill;
            Controls.Add(textBox);
            Controls.Add(ellipsesButton);
        }

        public override string Text
        {
            get { return textBox.Text; }
            set { textBox.Text = value; }
        }

        private void ellipsesButton_Click(object sender, EventArgs e)
        {
            if (EllipsesClicked != null)
                EllipsesClicked(this, e);
        }
    }
}
