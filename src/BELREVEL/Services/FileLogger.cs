/*
 * Appends one timestamped line per Info, Warning or Error call to client.log under the user's
 * local application data folder. Writes are serialized by a lock, and I/O and access-denied
 * failures are dropped so callers do not see them.
 */
using System;
using System.IO;

namespace BELREVEL.Services
{
    public sealed class FileLogger
    {
        private readonly string _logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BELREVEL", "logs", "client.log");
        private readonly object _sync = new object();

        public void Info(string message) { Write("INFO", message); }
        public void Warning(string message) { Write("WARN", message); }
        public void Error(string message) { Write("ERROR", message); }

        private void Write(string level, string message)
        {
            try
            {
                lock (_sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_logPath));
                    // The O format writes local time with its UTC offset. Because the directory is
                    // created on each write, logging resumes if the folder is removed.
                    File.AppendAllText(_logPath, DateTimeOffset.Now.ToString("O") + " [" + level + "] " + message + Environment.NewLine);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
