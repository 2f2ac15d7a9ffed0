/*
 * Shared helpers for the add-in's dialogs and settings: a modal button dialog built at run time, a
 * mail-to-support dialog layered on it, URL opening, per-user registry values, and small string
 * and number helpers. The shorter DoTaskDialog overloads fill the missing buttons with empty text,
 * so every call reaches the four-button version. EmailTaskDialog and EmailDiagnosticTaskDialog add
 * support text on top of it and open the mail through Browse. Settings are named values under one
 * key in HKEY_CURRENT_USER, with booleans stored as DWORD 1 or 0 so that RegGetBool can recognise
 * them. Every member is static and nothing is kept between calls.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.Win32;

namespace DorleRa
{
    [System.Reflection.Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    class DMUtil
    {
        /// <summary>
        /// Return values of DoTaskDialog: each equals the number of the button that was pressed,
        /// counting from 1.
        /// </summary>
        public const int TASKDIALOG_OPTION_1 = 1;
        public const int TASKDIALOG_OPTION_2 = 2;
        public const int TASKDIALOG_OPTION_3 = 3;

        /// <summary>
        /// Subkey of HKEY_CURRENT_USER that RegPut writes and RegGetBool and RegGet read;
        /// CreateSubKey makes it on the first write.
        /// </summary>
        const string sRegKey = @"Software\DorleRa";

        #region Task Dialogs

        public static int DoTaskDialog(string sProgramName, string sMainInstruction, string sContent,
                    string sButton1, string sButton2, int iDefault)
        {
            // Empty texts for buttons 3 and 4 leave those buttons out.
            return DoTaskDialog(sProgramName, sMainInstruction, sContent, sButton1, sButton2, "", "", iDefault);
        }

        public static int DoTaskDialog(string sProgramName, string sMainInstruction, string sContent,
                    string sButton1, string sButton2, string sButton3, int iDefault)
        {
            return DoTaskDialog(sProgramName, sMainInstruction, sContent, sButton1, sButton2, sButton3, "", iDefault);
        }

        /// <summary>
        /// Modal dialog with one button per non-empty text. Returns the number (from 1) of the
        /// button pressed, or iDefault when closed without one. iDefault has the focus.
        /// </summary>
        public static int DoTaskDialog(string sProgramName, string sMainInstruction, string sContent,
                    string sButton1, string sButton2, string sButton3, string sButton4, int iDefault)
        {
            // Starts at iDefault so that closing the window without pressing a button still yields
            // it.
            int nResult = iDefault;
            using (Form form = new Form())
            {
                SetDialogStyle(form, sProgramName);
                // The form grows and shrinks to the panel, and the panel in turn sizes to its
                // labels and buttons.
                form.AutoSize = true;
                form.AutoSizeMode = AutoSizeMode.GrowAndShrink;

                FlowLayoutPanel panel = new FlowLayoutPanel();
                panel.FlowDirection = FlowDirection.TopDown;
                panel.WrapContents = false;
                panel.AutoSize = true;
                panel.Padding = new Padding(10);
                form.Controls.Add(panel);

                Label lblMain = new Label();
                lblMain.AutoSize = true;
                // Width is capped at 440 and height 0 means no limit, so long text wraps onto more
                // lines instead of widening the dialog; the buttons use the same width.
                lblMain.MaximumSize = new Size(440, 0);
                lblMain.Font = new Font(form.Font.FontFamily, 11f, FontStyle.Bold);
                lblMain.Text = sMainInstruction;
                lblMain.Margin = new Padding(3, 3, 3, 10);
                panel.Controls.Add(lblMain);

                Label lblContent = new Label();
                lblContent.AutoSize = true;
                lblContent.MaximumSize = new Size(440, 0);
                lblContent.Text = sContent;
                lblContent.Margin = new Padding(3, 3, 3, 10);
                panel.Controls.Add(lblContent);

                string[] asButtons = { sButton1, sButton2, sButton3, sButton4 };
                for (int i = 0; i < asButtons.Length; i++)
                {
                    // Empty or null texts are skipped but keep their number, so with only buttons
                    // 1 and 3 given, pressing the second visible button returns 3.
                    if (String.IsNullOrEmpty(asButtons[i]))
                    {
                        continue;
                    }

                    // Copied into a variable declared inside the loop so that each click handler
                    // keeps its own number; capturing i would give every handler the value the
                    // loop ended with.
                    int nButton = i + 1;
                    Button btn = new Button();
                    btn.Text = asButtons[i];
                    btn.AutoSize = true;
                    // At least 440 by 30 and at most 440 wide, so every button spans the dialog
                    // and long text wraps by growing the button's height.
                    btn.MinimumSize = new Size(440, 30);
                    btn.MaximumSize = new Size(440, 0);
                    btn.Click += (sender, e) => { nResult = nButton; form.Close(); };
                    panel.Controls.Add(btn);

                    // The default button is also AcceptButton, CancelButton and the focused
                    // control, so Enter and Esc both press it and return iDefault.
                    if (nButton == iDefault)
                    {
                        form.AcceptButton = btn;
                        form.CancelButton = btn;
                        form.ActiveControl = btn;
                    }
                }

                // Blocks until a button handler or the window's close box ends the dialog; the
                // using block then disposes the form and its controls.
                form.ShowDialog();
            }
            return nResult;
        }

        /// <summary>
        /// Caption "DorleRa " + sProgramName (plain "DorleRa" when empty) and a fixed, centred dialog.
        /// </summary>
        internal static void SetDialogStyle(Form form, string sProgramName)
        {
            form.Text = ("DorleRa " + sProgramName).TrimEnd();
            // A fixed border with no minimise or maximise box keeps the dialog at the size its
            // layout gives it.
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.ShowInTaskbar = false;
        }

        public static void EmailTaskDialog(string sMainInstruction, string sContent, string sSubject, string sBody)
        {
            EmailTaskDialog("", sMainInstruction, sContent, sSubject, sBody, "Close");
        }

        public static void EmailTaskDialog(string sProgramName, string sMainInstruction, string sContent,
                    string sSubject, string sBody)
        {
            EmailTaskDialog(sProgramName, sMainInstruction, sContent, sSubject, sBody, "Close");
        }

        /// <summary>
        /// Task dialog with "Ask for help", which opens a mail to support with the subject and
        /// body, and a close button named by sCloseButton.
        /// </summary>
        public static void EmailTaskDialog(string sProgramName, string sMainInstruction, string sContent,
                    string sSubject, string sBody, string sCloseButton)
        {
            // Button 2, the close button, is the default, so Enter, Esc and the close box all skip
            // the mail; only pressing "Ask for help" returns 1.
            int nTD = DoTaskDialog(sProgramName, sMainInstruction, sContent, "Ask for help", sCloseButton, 2);
            if (nTD == TASKDIALOG_OPTION_1)
            {
                // Subject and body are percent-escaped, so spaces, line breaks and & in them can't
                // break the mailto: query.
                Browse("mailto:support@vendor.example?subject=" + Uri.EscapeDataString(sSubject) +
                    "&body=" + Uri.EscapeDataString(sBody));
            }
        }

        /// <summary>
        /// EmailTaskDialog with system details and the stored licence IDs added to the body.
        /// </summary>
        public static void EmailDiagnosticTaskDialog(string sProgramName, string sMainInstruction, string sContent,
                    string sSubject, string sBody)
        {
            // Missing licence IDs read as empty text: RegGet returns null when the key or value is
            // absent, and string concatenation turns null into nothing.
            string sDiagnostics = "\n\n--- Diagnostics ---" +
                "\nProgram: DorleRa " + sProgramName +
                "\nOS: " + Environment.OSVersion +
                "\n.NET: " + Environment.Version +
                "\nUser: " + Environment.UserName +
                "\nMachine: " + Environment.MachineName +
                "\nPP License ID: " + RegGet("LicenseIdPP") +
                "\nCL License ID: " + RegGet("LicenseIdCrypto");

            EmailTaskDialog(sProgramName, sMainInstruction, sContent, sSubject, sBody + sDiagnostics);
        }

        #endregion //<- End Task Dialogs

        #region Helpers

        /// <summary>
        /// Opens a web or mailto: URL. Mono on Linux cannot start a URL, so xdg-open does it.
        /// </summary>
        public static void Browse(string sURL)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Quoting keeps a URL that contains spaces as one argument to xdg-open, and with
                // UseShellExecute off it runs as a plain program.
                ProcessStartInfo psi = new ProcessStartInfo("xdg-open", "\"" + sURL + "\"");
                psi.UseShellExecute = false;
                Process.Start(psi);
            }
            else
            {
                // On every other platform the URL goes straight to Process.Start, which relies on
                // the shell to open it with the handler registered for its scheme.
                Process.Start(sURL);
            }
        }

        public static void RegPut(string sName, string sValue)
        {
            // CreateSubKey opens the key with write access and makes it if it is absent; the using
            // block closes it.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(sRegKey))
            {
                key.SetValue(sName, sValue);
            }
        }

        public static void RegPut(string sName, bool bValue)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(sRegKey))
            {
                // Stored as a DWORD 1 or 0, the only form that RegGetBool reads as true or false.
                key.SetValue(sName, bValue ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        //<- A value never set reads false
        public static bool RegGetBool(string sName)
        {
            // Registry.GetValue returns null when the key is missing and the default 0 when the
            // value is missing, and neither is a non-zero int. A value written as a string also
            // reads false, since it is not an int.
            object oValue = Registry.GetValue(@"HKEY_CURRENT_USER\" + sRegKey, sName, 0);
            return oValue is int && (int)oValue != 0;
        }

        static string RegGet(string sName)
        {
            // The as cast gives null both when the key is missing and when the value is not a
            // string, for example a DWORD.
            return Registry.GetValue(@"HKEY_CURRENT_USER\" + sRegKey, sName, "") as string;
        }

        public static string MakePlural(int n, string sSingular, string sPlural)
        {
            // Only exactly 1 takes the singular; 0 and negative counts take the plural.
            return n == 1 ? sSingular : sPlural;
        }

        //<- The leading digits as a number, 0 when there are none
        public static int atoi(string s)
        {
            int nResult = 0;
            foreach (char c in s)
            {
                // Stops at the first non-digit, so "42abc" gives 42, while "-5" and "" give 0; a
                // sign is never read.
                if (c < '0' || c > '9')
                {
                    break;
                }
                // Each digit shifts the total one decimal place: "305" goes 3, then 30, then 305.
                nResult = nResult * 10 + (c - '0');
            }
            return nResult;
        }

        #endregion //<- End Helpers
    }
}
