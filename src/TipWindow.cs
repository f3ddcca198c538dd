/*
 * A fixed-size, screen-centred dialog titled with the product name; its only content is a centred
 * label that fills it, and TipText reads and writes that label's text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RENROVEL.InstallerHelper
{
    /// <summary>
    /// The small window that InstallThenCleanup shows while it works.
    /// </summary>
    class TipWindow : Form
    {
        Label tipLabel = new Label();

        public TipWindow()
        {
            Text = InstallerConstant.ProductName;
            ClientSize = new Size(360, 60);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            // With no control box there is no close button.
            ControlBox = false;
            tipLabel.Dock = DockStyle.Fill;
            tipLabel.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(tipLabel);
        }

        public string TipText
        {
            get { return tipLabel.Text; }
            set { tipLabel.Text = value; }
        }
    }
}
