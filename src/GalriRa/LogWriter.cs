/*
 * Appends lines of the form "time date [LEVEL] message" to log.txt in the assembly's folder,
 * opening and closing the file on every call. Info, Debug and Log go through Write and are dropped
 * until setLogEnabled(true) is called. Error goes through WriteError, which ignores that switch.
 * Any exception while writing is swallowed.
 */
using System;
using System.IO;
using System.Reflection;

namespace GalriRa
{
    public class LogWriter
    {
        /// <summary>
        /// Shared instance handed to ConfigManager and RTDServer by getInstance; the public
        /// constructors can still create separate writers, each with its own logEnabled flag.
        /// </summary>
        private static LogWriter instance = null;

        public LogWriter()
        {            
        }

        public LogWriter(string message)
        {
            Log(message);
        }

        public static LogWriter getInstance()
        {
            if (instance == null) instance = new LogWriter();
            return instance;
        }

        /// <param name="message">The message.</param>
        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public void Error(string message)
        {
            WriteError("ERROR", message);
        }

        public void Log(string message)
        {
            Write("LOG", message);
        }

        /// <summary>
        /// Returns without touching the file while logEnabled is false, so on first start the
        /// opening message of RTDServer.loadProperty, logged before setLogEnabled, is not written.
        /// </summary>
        private void Write(string level, string message)
        {
            if (logEnabled)
            {
                try
                {
                    using (var fs = File.AppendText(m_exePath + "\\log.txt"))
                    {
                        fs.WriteLine("{0} {1} [{2}] {3}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString(), level, message);
                    }
                }
                catch (Exception e)
                {
                    // Fail silently
                }
            }
        }

        /// <summary>
        /// Same format and target as Write, but writes whatever the logEnabled setting is.
        /// </summary>
        private void WriteError(string level, string message)
        {
            try
            {
                using (StreamWriter fs = File.AppendText(m_exePath + "\\log.txt"))
                {
                    fs.WriteLine("{0} {1} [{2}] {3}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString(), level, message);
                }
            }
            catch (Exception e)
            {
                // Fail silently
            }
        }

        private string m_exePath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Starts false; RTDServer.loadProperty sets it from the RTDLogEnabled config value.
        /// </summary>
        private bool logEnabled = false;

        public void setLogEnabled(bool enabled)
        {
            logEnabled = enabled;
        }
    }
}
