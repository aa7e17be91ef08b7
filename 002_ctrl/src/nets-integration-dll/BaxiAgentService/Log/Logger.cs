/*
 * Appends lines tagged MSG or WARN to one log file whose folder and name are process-wide static
 * settings, and deletes aged files that share the name's prefix. Appends go through one lock, and
 * the folder is created on every write, so LogDir and LogName may change between calls.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace BaxiAgentService.Log
{
    // a line per call, with the time and the calling method, in LogDir/LogName.log
    public static class Logger
    {
        public const string CLIENTNAME = "BaxiClient";
        public static string LogName { get; set; } = CLIENTNAME;
        public static string LogDir { get; set; } = ".";
        private static readonly object sync = new object();

        public static void Msg(string text, [CallerMemberName] string caller = "") => Write("MSG ", caller, text);
        public static void Warn(string text, [CallerMemberName] string caller = "") => Write("WARN", caller, text);

        public static void deleteObsoleteLogs(int days)
        {
            if (days <= 0 || !Directory.Exists(LogDir))
                return;
            // The pattern also matches the live LogName.log itself; with days 30, any match last
            // written before now minus 30 days is deleted.
            foreach (FileInfo file in new DirectoryInfo(LogDir).GetFiles(LogName + "*.log"))
            {
                if (file.LastWriteTime < DateTime.Now.AddDays(-days))
                    file.Delete();
            }
        }

        private static void Write(string level, string caller, string text)
        {
            lock (sync)
            {
                Directory.CreateDirectory(LogDir);
                File.AppendAllText(Path.Combine(LogDir, LogName + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + caller + ": " + text + Environment.NewLine);
            }
        }
    }
}
