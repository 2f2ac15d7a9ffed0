/*
 * Starts the acad.exe host under mono with the add-in and feeds it typed commands. Also calls
 * Check directly twice, to check the startup result and that the trial is recorded only once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DorleRa;
using Xunit;

namespace DorleRa.Tests
{
    public class StartupTests : LicenseTest
    {
        [Fact]
        public void AcadLoadsTheAddInChecksAtStartupAndRunsTypedCommands()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            var start = new ProcessStartInfo("mono", "acad.exe DorleRa.dll")
            {
                WorkingDirectory = bin,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process acad = Process.Start(start))
            {
                // Closing standard input ends the command stream after QUIT. Output is read to the
                // end before waiting, so a full pipe cannot block the child process.
                acad.StandardInput.Write("DMVALIDATION\nnosuch\nQUIT\n");
                acad.StandardInput.Close();
                string output = acad.StandardOutput.ReadToEnd();
                Assert.True(acad.WaitForExit(60000));

                Assert.Equal(0, acad.ExitCode);
                // The startup check prints DEMO before the first prompt. The unknown command is
                // echoed upper-cased.
                Assert.Contains("\nDorleRa Electrical: DEMO\nCommand: \nProtection Plus license not in use.\nCommand: Unknown command \"NOSUCH\".", output);
            }
        }

        [Fact]
        public void StartupCheckWithoutLicenceIsDemoAndRecordsTheTrialOnce()
        {
            string sError;
            Assert.False(DMLicense.Check(false, Program, ReleaseDate, out sError));
            Assert.Equal("DEMO", sError);
            Assert.True(DMLicense.IsDemo);

            Assert.False(DMLicense.Check(false, Program, ReleaseDate, out sError));
            Assert.Equal("DEMO", sError);
            // Two demo checks leave a single Trial Activated event in the analytics log.
            string[] events = File.ReadAllLines(AnalyticsLog);
            Assert.Single(events);
            Assert.Contains("Trial Activated", events[0]);
        }
    }
}
