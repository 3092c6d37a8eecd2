using System;
using System.IO;

namespace LimitedUserSetup
{
    /// <summary>
    /// Writes each message with a time stamp to the console and to LimitedUserSetup.log in the
    /// temp folder.
    /// </summary>
    public class Logger
    {
        public static Logger TheLogger = new Logger();

        private readonly string m_logFile = Path.Combine(Path.GetTempPath(), "LimitedUserSetup.log");

        public void WriteLog(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message;
            Console.WriteLine(line);
            File.AppendAllText(m_logFile, line + Environment.NewLine);
        }

        public void WriteLog(Exception e)
        {
            WriteLog(e.ToString());
        }
    }
}
