/*
 * Runs DMLicense.Check, the safety licence and the expired-trial dialogs against a stub that
 * refuses every code. Check returns false in every case here, so the tests tell the paths apart by
 * sError (QUIT or DEMO) and by the order of the dialogs shown.
 */
using System.IO;
using DorleRa;
using Xunit;

namespace DorleRa.Tests
{
    public class LicenseCheckTests : LicenseTest
    {
        [Fact]
        public void MenuCheckOfARefusedCodeOffersTheLicenceFormThenANewLicenceId()
        {
            StoreCode("ABCD-1234");
            string sError;
            using (var dialogs = new Dialogs(Dialogs.Click("Cancel")))
            {
                // With true (the menu check) and a stored code, the licence form opens first.
                // Cancel there gives QUIT.
                Assert.False(DMLicense.Check(true, Program, ReleaseDate, out sError));
                Assert.Equal("QUIT", sError);
                Assert.StartsWith("LicenseForm: DorleRa Electrical", dialogs.All);
            }

            // OK on the licence form leads to the invalid-ID dialog. Enter new license ID opens
            // the activation form, and cancelling it returns to the invalid-ID dialog. Ignore and
            // continue working then closes it, four dialogs in all.
            using (var dialogs = new Dialogs(Dialogs.Click("OK"), Dialogs.Click("Enter new license ID"),
                Dialogs.Click("Cancel"), Dialogs.Click("Ignore and continue working")))
            {
                Assert.False(DMLicense.Check(true, Program, ReleaseDate, out sError));
                Assert.Equal(4, dialogs.Seen.Count);
                Assert.Contains("Your license ID is not valid.", dialogs.Seen[1]);
                Assert.StartsWith("LicenseActivateForm", dialogs.Seen[2]);
                Assert.Contains("Your license ID is not valid.", dialogs.Seen[3]);
            }
        }

        [Fact]
        public void StartupCheckOfACodeThatIsNotStoredOpensTheLicenceForm()
        {
            DMLicense.Load(Program);
            // The code is set only in memory and never saved. Even so, a startup check (false)
            // opens the licence form and nothing else.
            DMLicense.cl.LicenseCode = "ABCD-1234";
            string sError;
            using (var dialogs = new Dialogs(Dialogs.Click("Cancel")))
            {
                Assert.False(DMLicense.Check(false, Program, ReleaseDate, out sError));
                Assert.Equal("QUIT", sError);
                Assert.Single(dialogs.Seen);
                Assert.StartsWith("LicenseForm", dialogs.All);
            }
        }

        [Fact]
        public void UnreadablePPLicenceFallsBackToTheSafetyLicenceWhichIsRefusedEveryTime()
        {
            DMLicense.Load(Program);
            // The Protection Plus file exists but is not a licence, so Check turns to the safety
            // licence. That licence is refused on both calls, and each call shows its own expiry
            // dialog.
            WriteFile(PPLicenseFile, "not a licence");
            using (var browser = new Browser())
            using (var dialogs = new Dialogs(Dialogs.Click("Ask for help"), Dialogs.Click("Close")))
            {
                Assert.False(DMLicense.Check(false, Program, ReleaseDate));
                Assert.False(DMLicense.Check(false, Program, ReleaseDate));

                Assert.Equal(2, dialogs.Seen.Count);
                Assert.All(dialogs.Seen, d => Assert.Contains("Safety License Has Expired", d));
                // Ask for help on the first dialog opens one URL whose escaped text contains
                // Loading Error.
                Assert.Contains("Loading%20Error", browser.Opened(1)[0]);
            }
        }

        [Fact]
        public void SafetyLicenceReplacesAStoredCodeAndIsStillRefused()
        {
            StoreCode("ABCD-1234");
            // The safety licence is saved in place of the stored code, so afterwards a different,
            // non-null code is found.
            DMLicense.SetFallbackLicense(Program);
            Assert.NotEqual("ABCD-1234", StoredCode());
            Assert.NotNull(StoredCode());

            using (var dialogs = new Dialogs(Dialogs.Click("Close")))
            {
                Assert.False(DMLicense.UseFallbackLicense(Program, ReleaseDate, "Error refreshing your license.", "Refresh Error"));
                Assert.Contains("Safety License Has Expired", dialogs.All);
            }
        }

        [Fact]
        public void ExpiredTrialCanBeIgnoredOrGoToANewLicenceId()
        {
            using (var dialogs = new Dialogs(Dialogs.Click("Ignore and continue working")))
            {
                // Either answer leaves the expired trial unlicensed. The second answer goes
                // through the activation form first.
                Assert.False(DMLicense.TaskDialog_ExpiredDemo(Program, ReleaseDate));
                Assert.Contains("Your 30 day trial license has expired.", dialogs.All);
            }
            using (var dialogs = new Dialogs(Dialogs.Click("Enter new license ID"), Dialogs.Click("Cancel")))
            {
                Assert.False(DMLicense.TaskDialog_ExpiredDemo(Program, ReleaseDate));
                Assert.Equal(2, dialogs.Seen.Count);
                Assert.StartsWith("LicenseActivateForm", dialogs.Seen[1]);
            }
        }
    }
}
