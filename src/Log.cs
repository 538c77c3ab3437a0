/*
 * Writes each message to the console in a color chosen by keywords, then appends it with a
 * timestamp to a file in a log folder under the working directory. WriteLine keeps one open writer
 * as shared state and replaces it after a set number of messages or after any write failure. A new
 * writer comes from CreateLogFile, which records the file in the registry with its creation time.
 * When the registry holds more than the configured number of entries, CreateLogFile deletes the
 * oldest files and their entries.
 */
using System;
using System.Linq;
using System.IO;

namespace LogLib
{
    public class Log : ILog
    {
        private string programName;

        private int logCountPerFile;

        private StreamWriter sw;

        private string logFileNamePrefix;

        /// <summary>
        /// Messages written since the current file was opened; reset to zero once it reaches
        /// logCountPerFile.
        /// </summary>
        private int logCount;

        /// <summary>
        /// Upper bound on recorded files kept before the oldest are deleted.
        /// </summary>
        private int logFileCount = 10;

        public Log(int logCountPerFile, string logFileNamePrefix, string programName, int logFileCount)
        {
            this.logCountPerFile = logCountPerFile;
            this.programName = programName;
            this.logFileNamePrefix = logFileNamePrefix;
            this.logFileCount = logFileCount;
        }

        /// <summary>
        /// Keywords are matched case-sensitively and in order, so a message containing both
        /// "Exception" and "Connected" is shown in red.
        /// </summary>
        public void WriteLine(string msg, bool logDB, int SoftWareID)
        {
            if (msg.Contains("Exception"))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Write("[{0}]", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                Console.WriteLine(msg);
                Console.ResetColor();
            }
            else if (msg.Contains("Connected")|| msg.Contains("Disconnected"))
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.Write("[{0}]", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                Console.WriteLine(msg);
                Console.ResetColor();
            }
            else if (msg.Contains("Start") || msg.Contains("Close") || msg.Contains("Listening"))
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("[{0}]", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                Console.WriteLine(msg);
                Console.ResetColor();
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.Write("[{0}]", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                Console.WriteLine(msg);
                Console.ResetColor();
            }

            // The relative path resolves against the current working directory, not the
            // executable's folder.
            if (!Directory.Exists(".\\log"))
                Directory.CreateDirectory(".\\log");
            // After logCountPerFile messages the writer is closed and dropped so the next write
            // opens a new file, or appends to the same one within the same second.
            if (logCount == logCountPerFile)
            {
                logCount = 0;
                if (sw != null)
                    sw.Close();
                sw = null;
            }

            // On any open or write failure the writer is dropped so the next call retries with a
            // fresh file, but logCount still advances.
            try
            {
                if (sw == null)
                    sw = this.CreateLogFile(string.Format(".\\log\\{0}{1}.log", logFileNamePrefix, DateTime.Now.ToString("yyyyMMddHHmmss")));
                sw.Write(DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss]"));
                sw.WriteLine(msg);
                sw.Flush();
            }
            catch
            {
                sw = null;
            }
            logCount++;
        }

        public StreamWriter CreateLogFile(string fileName)
        {
            StreamWriter sw = new StreamWriter(fileName, true);
            // A failure after the file is opened closes it before passing the exception on.
            try
            {
                int minValIndex;
                TimeSpan timeSpan;
                Microsoft.Win32.RegistryKey local = Microsoft.Win32.Registry.LocalMachine;
                local = local.OpenSubKey("SOFTWARE", true);
                Microsoft.Win32.RegistryKey telrivelKey = local.OpenSubKey("Telrivel", true);
                if (telrivelKey == null)
                    telrivelKey = local.CreateSubKey("Telrivel");
                Microsoft.Win32.RegistryKey logKey = telrivelKey.OpenSubKey("Log", true);
                if (logKey == null)
                    logKey = telrivelKey.CreateSubKey("Log");
                Microsoft.Win32.RegistryKey programKey = logKey.OpenSubKey(this.programName, true);
                if (programKey == null)
                    programKey = logKey.CreateSubKey(programName);
                // The value name is the file path and the data its creation time, so reopening the
                // same path updates its time instead of adding an entry.
                programKey.SetValue(fileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Microsoft.Win32.RegistryValueKind.String);
                string[] logFileNames = programKey.GetValueNames();
                // Each pass removes one entry, repeating until the count is at most logFileCount.
                while (logFileNames.Length > logFileCount)
                {
                    minValIndex = 0;
                    timeSpan = new TimeSpan();
                    for (int i = 0;i<logFileNames.Length; i++)
                    {
                        // This keeps the index of the largest age, which is the oldest entry; if
                        // no entry is older than now, index 0 is removed.
                        if (DateTime.Now - DateTime.Parse(programKey.GetValue(logFileNames[i]).ToString()) > timeSpan)
                        {
                            minValIndex = i;
                            timeSpan = DateTime.Now - DateTime.Parse(programKey.GetValue(logFileNames[i]).ToString());
                        }
                    }
                    programKey.DeleteValue(logFileNames[minValIndex]);
                    // The stored path is relative, so deletion also resolves against the current
                    // working directory.
                    File.Delete(logFileNames[minValIndex]);
                    logFileNames = programKey.GetValueNames();
                }
                local.Flush();             
            }
            catch
            {
                // WriteLine's catch then drops its writer, so the file is opened again on the next
                // write.
                sw.Close();
                throw;
            }
            return sw;
        }

        public void WriteLine(string msg)
        {
            this.WriteLine(msg, false, 0);
        }
    }
}
