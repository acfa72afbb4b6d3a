using System;
using System.IO;

namespace Utilities
{
    public static class CrashHandler
    {
        private static string appName;

        public static void Initialize(string appName)
        {
            CrashHandler.appName = appName;
        }

        /// <summary>
        /// Appends a report of the exception to the log file named by the AppDomain data
        /// "LogsFilename", inside the AppDomain data "DataDirectory".
        /// </summary>
        public static void ReportUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            string logFile = Path.Combine((string)AppDomain.CurrentDomain.GetData("DataDirectory"), (string)AppDomain.CurrentDomain.GetData("LogsFilename"));
            File.AppendAllText(logFile, String.Format("{0:yyyy-MM-dd HH:mm:ss} {1} crashed (terminating: {2}){3}{4}{3}{3}",
                DateTime.Now, appName, args.IsTerminating, Environment.NewLine, args.ExceptionObject));
        }
    }
}
