/*
 * Appends timestamped messages to a named file on the desktop, reopening it for each message.
 */
using System;
using System.IO;

namespace DorleRa
{
    public class DebugLogger
    {
        /// <summary>
        /// Static, so writes from every instance serialize, even to different files.
        /// </summary>
        private static readonly object fileLock = new object();

        private string filePath;

        public DebugLogger(string filename)
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            filePath = Path.Combine(desktop, filename);
        }

        public void Write(string message)
        {
            lock (fileLock)
            {
                // Append mode keeps earlier lines and creates a missing file.
                using (StreamWriter sw = new StreamWriter(filePath, true))
                {
                    sw.WriteLine($"{DateTime.Now}: {message}");
                }
            }
        }
    }

}
