/*
 * Checks that DebugLogger appends one timestamped line per Write to a named file on the desktop,
 * even across separate logger instances.
 */
using System;
using System.IO;
using DorleRa;
using Xunit;

namespace DorleRa.Tests
{
    public class DebugLoggerTests
    {
        [Fact]
        public void WriteAppendsTimedLinesToTheDesktopFile()
        {
            string name = "dorlera-debug-" + Guid.NewGuid().ToString("N") + ".log";
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string path = Path.Combine(desktop, name);
            // A missing desktop folder is created for the test, and removed afterwards only when
            // the test made it.
            bool made = !Directory.Exists(desktop);
            Directory.CreateDirectory(desktop);
            try
            {
                new DebugLogger(name).Write("first");
                new DebugLogger(name).Write("second");
                string[] lines = File.ReadAllLines(path);
                Assert.Equal(2, lines.Length);
                Assert.EndsWith(": first", lines[0]);
                Assert.EndsWith(": second", lines[1]);
                // After ": first" is stripped, what is left must be a date-time that
                // DateTime.TryParse accepts.
                Assert.True(DateTime.TryParse(lines[0].Substring(0, lines[0].Length - ": first".Length), out _));
            }
            finally
            {
                File.Delete(path);
                if (made)
                {
                    Directory.Delete(desktop);
                }
            }
        }
    }
}
