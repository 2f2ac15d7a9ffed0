/*
 * Checks what DMLicense reports when no licence is present or it has been removed, and how expiry
 * and removal change the stored files. Also checks that closing a floating seat shows no dialog.
 */
using System;
using System.IO;
using DorleRa;
using Xunit;

namespace DorleRa.Tests
{
    public class LicenseInfoTests : LicenseTest
    {
        [Fact]
        public void WithoutLicenceTheInformationIsEmpty()
        {
            Assert.Equal("", DMLicense.AboutString(Program));
            Assert.Equal("", DMLicense.NameString(Program));
            Assert.Equal("License is not currently installed.", DMLicense.GetExpirationText());
            Assert.False(DMLicense.Expired(Program));
        }

        [Fact]
        public void ExpiredLicenceDropsThePPLicenceAndRemoveLeavesNothingStored()
        {
            StoreCode("ABCD-1234");
            WriteFile(PPLicenseFile, "not a licence");
            // Only the Protection Plus file is deleted. The CryptoLicensing code stays stored.
            DMLicense.CreateExpiredLicense(Program);
            Assert.False(File.Exists(PPLicenseFile));
            Assert.Equal("ABCD-1234", StoredCode());

            // RemoveLicenseCommand deletes the stored code. After that, a startup check reports
            // DEMO instead of opening the licence form.
            new DorleRaApp().RemoveLicenseCommand();
            Assert.Null(StoredCode());

            string sError;
            Assert.False(DMLicense.Check(false, Program, ReleaseDate, out sError));
            Assert.Equal("DEMO", sError);
        }

        [Fact]
        public void PrintValidationWithoutPPLicence()
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Console is restored in finally, so later tests write to the real console. The
            // expected text starts with a newline and has none at the end.
            Console.SetOut(output);
            try
            {
                DMLicense.PrintValidation(Program);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Equal("\nProtection Plus license not in use.", output.ToString());
        }

        [Fact]
        public void ClosingAFloatingSeatFromItsCertificateAsksTheServerQuietly()
        {
            DMLicense.Load(Program);
            // A certificate file marks a floating seat. Terminate must release it without a
            // dialog, clear session and delete the file.
            WriteFile(DMLicense.pp.sAppDataFloatingLicense, "<Certificate />");
            using (var dialogs = new Dialogs())
            {
                new DorleRaApp().Terminate();
                Assert.Empty(dialogs.Seen);
            }
            Assert.Null(DMLicense.session);
            Assert.False(File.Exists(DMLicense.pp.sAppDataFloatingLicense));
        }
    }
}
