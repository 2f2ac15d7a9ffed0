/*
 * A fixed-size dialog built in code with three labelled text boxes and two buttons. Activate has
 * no DialogResult, so clicking it leaves the form open and passes the form and its boxes to
 * DMLicense.btnActivate_Click. Cancel closes the form through DialogResult.Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DorleRa
{
    /// <summary>
    /// Enters a licence ID, activation password and email. Activate hands them to
    /// DMLicense.btnActivate_Click, which closes the form when a licence is installed.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    class LicenseActivateForm : Form
    {
        TextBox textLicenseCode;
        TextBox textPassword;
        TextBox textEmail;

        public LicenseActivateForm(string sProgramName)
        {
            DMUtil.SetDialogStyle(this, sProgramName);
            // The size fits three rows 30 pixels apart starting at 15, plus the button row at 112.
            ClientSize = new Size(420, 150);

            textLicenseCode = AddField("License ID:", "textLicenseCode", 15);
            textPassword = AddField("Activation password:", "textPassword", 45);
            textEmail = AddField("Email:", "textEmail", 75);

            Button btnActivate = new Button();
            btnActivate.Text = "Activate";
            // At x 252 and 333 with the default button width of 75 pixels, Cancel ends at 408, the
            // right edge of the text boxes (140 + 268).
            btnActivate.Location = new Point(252, 112);
            btnActivate.Click += (sender, e) => DMLicense.btnActivate_Click(this, textLicenseCode, textPassword, sProgramName, textEmail);
            Controls.Add(btnActivate);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.Location = new Point(333, 112);
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnCancel);

            // Enter presses Activate and Esc presses Cancel.
            AcceptButton = btnActivate;
            CancelButton = btnCancel;
        }

        //<- Label on the left, text box on the right, at height nTop
        TextBox AddField(string sLabel, string sName, int nTop)
        {
            Label lbl = new Label();
            lbl.Text = sLabel;
            lbl.AutoSize = true;
            // The label sits 3 pixels lower than its box so that its text lines up with the text
            // in the box.
            lbl.Location = new Point(12, nTop + 3);
            Controls.Add(lbl);

            TextBox text = new TextBox();
            // Each box gets a control name as well as the field that holds it.
            text.Name = sName;
            text.Location = new Point(140, nTop);
            text.Width = 268;
            Controls.Add(text);
            return text;
        }
    }
}
