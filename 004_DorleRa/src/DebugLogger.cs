/*
 * Appends timestamped lines to a file on the user's desktop, reopening it for each message.
 */
using System;
using System.IO;

namespace DorleRa
{
    public class DebugLogger
    {
        string filePath;

        public DebugLogger(string filename)
        {
            var d = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            filePath = System.IO.Path.Combine(d, filename);
        }

        /// <summary>
        /// Static, so all logger instances share one lock and their writes never interleave.
        /// </summary>
        private static readonly object fileLock = new object();
        public void Write(string message)
        {
            lock (fileLock)
            {
                // Appending mode keeps earlier lines.
                using (StreamWriter sw = new StreamWriter(filePath, true))
                {
                    sw.WriteLine(string.Format("{0}: {1}", DateTime.Now, message));
                }

            }
        }
    
    }
}
