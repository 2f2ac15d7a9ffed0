/*
 * A modal prompt built in code: a message, two buttons that act without closing the form, and OK
 * and Cancel, which close it with their DialogResult. "Enter license ID" opens activation through
 * DMLicense.Activate, and the purchase button goes to DMLicense.BrowseToBuyNowPage; in both cases
 * this form stays open underneath. The caller reads the result once the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DorleRa
{
    /// <summary>
    /// Asks for a licence. OK makes DMLicense.Check look again; Cancel makes it answer "QUIT".
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    class LicenseForm : Form
    {
        public LicenseForm(string sProgramName, DateTime dtReleaseDate)
        {
            DMUtil.SetDialogStyle(this, sProgramName);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.FlowDirection = FlowDirection.TopDown;
            panel.WrapContents = false;
            panel.AutoSize = true;
            panel.Padding = new Padding(10);
            Controls.Add(panel);

            Label lblMessage = new Label();
            lblMessage.AutoSize = true;
            // 360 matches the buttons' width, so the message wraps within the column instead of
            // widening the form.
            lblMessage.MaximumSize = new Size(360, 0);
            lblMessage.Margin = new Padding(3, 3, 3, 10);
            lblMessage.Text = "A license must be entered to use DorleRa " + sProgramName + ".";
            panel.Controls.Add(lblMessage);

            Button btnActivate = new Button();
            btnActivate.Text = "Enter license ID";
            btnActivate.Size = new Size(360, 30);
            // Neither this button nor the next has a DialogResult, so the form stays open after
            // them and the user still chooses OK or Cancel.
            btnActivate.Click += (sender, e) => DMLicense.Activate(sProgramName);
            panel.Controls.Add(btnActivate);

            Button btnBuy = new Button();
            btnBuy.Text = "Visit the purchasing page on our website";
            btnBuy.Size = new Size(360, 30);
            btnBuy.Click += (sender, e) => DMLicense.BrowseToBuyNowPage(sProgramName);
            panel.Controls.Add(btnBuy);

            FlowLayoutPanel panelButtons = new FlowLayoutPanel();
            panelButtons.AutoSize = true;
            // Anchored right so that OK and Cancel sit at the right edge of the column.
            panelButtons.Anchor = AnchorStyles.Right;
            panelButtons.Margin = new Padding(0, 10, 0, 0);
            panel.Controls.Add(panelButtons);

            Button btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.DialogResult = DialogResult.OK;
            panelButtons.Controls.Add(btnOK);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            panelButtons.Controls.Add(btnCancel);

            // Enter gives OK and Esc gives Cancel.
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }
    }
}
