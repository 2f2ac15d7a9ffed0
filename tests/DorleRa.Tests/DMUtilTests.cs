/*
 * Checks DMUtil's purchase and help links, the default answer of its task dialog, and its number
 * and plural helpers.
 */
using DorleRa;
using Xunit;

namespace DorleRa.Tests
{
    public class DMUtilTests : LicenseTest
    {
        [Fact]
        public void PurchasePagesAndHelpEmail()
        {
            using (var browser = new Browser())
            {
                DMLicense.BrowseToBuyNowPage("Electrical");
                DMLicense.BrowseToBuyNowPage("HVAC");
                using (new Dialogs(Dialogs.Click("Ask for help")))
                {
                    DMUtil.EmailTaskDialog(Program, "License Error", "Something failed.", "Help me", "Body text");
                }
                // Opened sorts its lines, so this list is in sorted order, not call order. Spaces
                // in the mail subject and body come out as %20.
                Assert.Equal(new[]
                {
                    "https://www.vendor.example/products/electrical/index.html",
                    "https://www.vendor.example/products/hvac/index.html",
                    "mailto:support@vendor.example?subject=Help%20me&body=Body%20text"
                }, browser.Opened(3));
            }
        }

        [Fact]
        public void TaskDialogClosedWithoutAButtonAnswersItsDefault()
        {
            using (var dialogs = new Dialogs(form => form.Close()))
            {
                // Closing the dialog without a button gives the default passed last, here 3. The
                // caption must name the program as DorleRa Electrical.
                Assert.Equal(3, DMUtil.DoTaskDialog(Program, "Title", "Text", "One", "Two", "Three", 3));
                Assert.Contains("DorleRa Electrical", dialogs.All);
            }
        }

        [Fact]
        public void LicenceIdNumbersAndPlurals()
        {
            Assert.Equal(12345, DMUtil.atoi("12345"));
            // atoi reads leading digits only: "42abc" gives 42, and text with no leading digit
            // gives 0.
            Assert.Equal(42, DMUtil.atoi("42abc"));
            Assert.Equal(0, DMUtil.atoi("abc"));
            Assert.Equal("1 License", 1 + DMUtil.MakePlural(1, " License", " Licenses"));
            Assert.Equal("2 Licenses", 2 + DMUtil.MakePlural(2, " License", " Licenses"));
        }
    }
}
