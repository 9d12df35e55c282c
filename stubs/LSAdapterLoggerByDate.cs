// Stand-in for the Utils library's logger, which did not come with this program.
using System;
using System.IO;

namespace Utils
{
    /// <summary>
    /// Writes each line with its time to the console in the given colour, and appends it to a log
    /// file named by the day's date in the working directory.
    /// </summary>
    public class LSAdapterLoggerByDate
    {
        public static readonly LSAdapterLoggerByDate Instance = new LSAdapterLoggerByDate();
        private readonly object writeLock = new object();

        public void log(string message, ConsoleColor color)
        {
            var now = DateTime.Now;
            var line = now.ToString("HH:mm:ss.fff") + " " + message;
            // Called from the socket's thread and the main loop at once.
            lock (writeLock)
            {
                Console.ForegroundColor = color;
                Console.WriteLine(line);
                File.AppendAllText(now.ToString("yyyy-MM-dd") + ".log", line + Environment.NewLine);
            }
        }
    }
}
