/*
 * Drives DMLicense.Activate through its dialogs with scripted answers, then checks which licence
 * code ends up stored. Each run must use up every answer. Seen[1] is the dialog opened by the
 * first answer's click.
 */
using DorleRa;
using Xunit;

namespace DorleRa.Tests
{
    public class ActivationTests : LicenseTest
    {
        /// <summary>
        /// Activate blocks while its dialogs are open. The Dialogs timer answers them from inside
        /// that modal loop, and a Left of 0 shows that every scripted answer was needed.
        /// </summary>
        static Dialogs Activate(params System.Action<System.Windows.Forms.Form>[] answers)
        {
            var dialogs = new Dialogs(answers);
            DMLicense.Activate(Program);
            dialogs.Dispose();
            Assert.Equal(0, dialogs.Left);
            return dialogs;
        }

        [Fact]
        public void ActivationRefusesEmptyAndInvalidCodesAndKeepsTheEarlierOne()
        {
            // An empty box gives a hint dialog. OK returns to the activation form, and Cancel ends
            // it with nothing stored.
            Dialogs dialogs = Activate(Dialogs.Click("Activate"), Dialogs.Click("OK"), Dialogs.Click("Cancel"));
            Assert.Contains("Copy your license ID from the email we sent to this dialog box.", dialogs.Seen[1]);
            Assert.Null(StoredCode());

            dialogs = Activate(Dialogs.Type("textLicenseCode", "NEW CODE", "Activate"), Dialogs.Click("Close"), Dialogs.Click("Close"), Dialogs.Click("Cancel"));
            Assert.Contains("Invalid License ID\nThe license ID that was entered is not valid.", dialogs.Seen[1]);
            Assert.Contains("License Loading Error\nThere was an error loading the license.", dialogs.Seen[2]);
            Assert.Null(StoredCode());

            StoreCode("EARLIER-CODE");
            // With a code already stored, a refused code shows only the invalid-ID dialog, with no
            // loading error, and the earlier code stays stored.
            dialogs = Activate(Dialogs.Type("textLicenseCode", "NEW CODE", "Activate"), Dialogs.Click("Close"), Dialogs.Click("Cancel"));
            Assert.Contains("Invalid License ID", dialogs.Seen[1]);
            Assert.Equal("EARLIER-CODE", StoredCode());
        }

        [Fact]
        public void PPActivationAsksForThePasswordAndReportsTheRefusingServer()
        {
            using (var browser = new Browser())
            {
                // A numeric code such as 12345 takes the password route. The request button opens
                // the vendor page through the recording xdg-open.
                Dialogs dialogs = Activate(Dialogs.Type("textLicenseCode", "12345", "Activate"),
                    Dialogs.Click("Request activation password"), Dialogs.Click("Cancel"));
                Assert.Contains("Activation Password Needed", dialogs.Seen[1]);
                Assert.Equal(new[] { "http://www.vendor.example/license/electrical.html" }, browser.Opened(1));
            }

            // The first answer fills textPassword before typing the code, so activation is tried
            // with a password. The failure text must name the error number and the server.
            Dialogs failed = Activate(form =>
                {
                    ((System.Windows.Forms.Control)form).Controls.Find("textPassword", true)[0].Text = "secret";
                    Dialogs.Type("textLicenseCode", "12345", "Activate")(form);
                },
                Dialogs.Click("Try activating again"), Dialogs.Click("Cancel"));
            Assert.Contains("Activation Failed", failed.Seen[1]);
            Assert.Contains("9101", failed.Seen[1]);
            Assert.Contains("dorlera.softwarekey.com", failed.Seen[1]);
            Assert.Null(StoredCode());
        }
    }
}
