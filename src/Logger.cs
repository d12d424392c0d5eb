/*
 * Appends timestamped error lines to one log file per LogTypes value, in a logs folder beside the
 * assembly. A single instance is created on first use, and creating it renames oversized logs.
 * Each write then opens, appends to and closes its file under a lock, and any failure is silently
 * dropped.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace DiiBookUpdate
{
    public class Logger
    {
		private static Logger instance;
        private LogLevels baseLogLevel;
        private string _logFolder = null;

        private static Logger Instance
        {
            get
            {
                return instance ?? (instance = new Logger(Path.Combine(Path.GetDirectoryName(Assembly.GetAssembly(typeof(Logger)).Location), "logs")));
            }
        }

        public static void Error(LogTypes logType, string logFormat, params object[] args)
        {
            Instance.WriteLog(logType, LogLevels.Error, logFormat, args);
        }

        public static void Exception(LogTypes logType, Exception ex)
        {
            Error(logType, ex.ToString());
        }

        private Logger(string folder)
        {
            this._logFolder = folder;
            this.BackupLogs();
        }

        private void BackupLogs()
        {
            try
            {
                foreach (string t in Enum.GetNames(typeof(LogTypes)))
                {
                    string fileName = Path.Combine(_logFolder, string.Format("{0}.log", t));
                    if (File.Exists(fileName))
                    {
                        FileInfo file = new FileInfo(fileName);
                        // 日志不能超过 2MB
						if (file.Length > 2 * 1024 * 1024)
                        {
                            // For example, an Update.log larger than 2,097,152 bytes becomes
                            // Update_ followed by the current UTC file time. The next write then
                            // starts a fresh Update.log.
                            file.MoveTo(Path.Combine(_logFolder, string.Format("{0}_{1}.log", t, DateTime.Now.ToFileTimeUtc())));
                        }
                    }
                }
            }
            catch { }
        }

        private StreamWriter GetStreamWriter(LogTypes logType)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(_logFolder);
            // Creates the folder if it is missing, so the first write works even when no logs
            // exist yet.
            dirInfo.Create();
            return File.AppendText(Path.Combine(_logFolder, string.Format("{0}.log", logType)));
        }


        private void WriteLog(LogTypes logType, LogLevels logLevel, string logFormat, params object[] args)
        {
            if (logLevel <= baseLogLevel)
            {
                try
                {
					DateTime dt = DateTime.Now;
					StringBuilder sb = new StringBuilder();
                    // With no args the text is used as is, so exception text containing braces, as
                    // passed by Exception, never goes through string.Format.
                    var log = args.Length == 0 ? logFormat : string.Format(logFormat, args);
                    sb.AppendFormat("<{0}><{1}>[{2}] {3}", logLevel, dt, logType, log);

					// Locking the single instance keeps writes from different threads from
					// interleaving in the file.
					lock (instance)
					{
						using (StreamWriter w = GetStreamWriter(logType))
						{
							w.WriteLine(sb.ToString());
						}
					}
                }
                catch { }
            }
        }
    }
}
