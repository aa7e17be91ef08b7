/*
 * Appends timestamped lines to one file per day in a configured directory, filtered by trace
 * level. Initialize must succeed before WriteToLog writes anything, and Reset turns writing off
 * again. All writes share one lock, and file errors during writing are swallowed. The first write
 * to a new day's file also prunes this prefix's old logs.
 */
using System;



using System.IO;



namespace eu.nets.AgnesHost {
    /// <summary>
    /// A message is written when its level is at or below the configured level.
    /// </summary>
    internal enum enTraceLevel {

        LOG_NEVER = 0,

        LOG_ERR = 1,

        LOG_TRACE = 2,

        LOG_DEBUG = 3,

        LOG_ALWAYS = 4,

    }

    internal class Log {

        private bool _bInitialized = false;

        private enTraceLevel _traceLevel = 0;

        private string _logFilePath = "";

        private string _logFilePrefix = "";

        private string _directoryDelimiter = Path.DirectorySeparatorChar.ToString();

        private object _lockThis = new object();

        private int _logAutoDeleteDays = 30;


        /// <summary>
        /// True when the directory already exists or was created; false if creation threw.
        /// </summary>
        private bool CreateLogDir(string logFilePath) {

            bool retVal = true;

            DirectoryInfo tempDirInfo = new DirectoryInfo(logFilePath);

            
            try {

                if (!tempDirInfo.Exists) {

                    tempDirInfo.Create();

                }

            }

            catch (Exception) {

                retVal = false;        

            }

            return retVal;

        }

        private string GetLogFileLine(string data) {

            string s_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff");

            return s_date + "  :  " + data + System.Environment.NewLine;

        }

        /// <summary>
        /// Yields prefix_year_month_day.log with a two-digit month and day, so month 3 appears as
        /// 03, giving one file per calendar day.
        /// </summary>
        private string GetBaxiLogFileName() {

      
            DateTime dtDateTime = DateTime.Now;


            string retVal = String.Concat(_logFilePrefix, "_",

            dtDateTime.Year.ToString(), "_",
            dtDateTime.Month.ToString("D2"), "_",
            dtDateTime.Day.ToString("D2"),

            ".log");

          
            return retVal;

        }


        /// <summary>
        /// At level 0 no directory is needed; otherwise success depends on creating it. The int is
        /// cast to the level without a range check.
        /// </summary>
        internal bool Initialize(int traceLevel, string logFilePath, string logFilePrefix, int LogAutoDeleteDays) {
            _traceLevel = (enTraceLevel)traceLevel;
            _logFilePath = logFilePath;
            _logFilePrefix = logFilePrefix;
            _logAutoDeleteDays = LogAutoDeleteDays;
            if (_traceLevel == enTraceLevel.LOG_NEVER) {
                _bInitialized = true;
            }
            else if (this.CreateLogDir(_logFilePath)) {
                _bInitialized = true;
            }
            return _bInitialized;
        }

        /// <summary>
        /// Settings are kept; WriteToLog stays silent until Initialize succeeds again.
        /// </summary>
        internal void Reset() {

            _bInitialized = false;

        }


        internal void WriteToLog(enTraceLevel tracelevel, string text) {

            bool newfile = false;

            if (_bInitialized) {

                lock (_lockThis) {

                    // Example: a configured LOG_TRACE (2) writes levels 1 and 2 but drops
                    // LOG_DEBUG (3) and LOG_ALWAYS (4).
                    if (_traceLevel > enTraceLevel.LOG_NEVER && tracelevel <= _traceLevel) {

                        String file = this._logFilePath + this._directoryDelimiter + GetBaxiLogFileName();

                        // Must be checked before the appending StreamWriter creates the file, or a
                        // new day's first write could not be recognised.
                        if (!File.Exists(file)) {

                            newfile = true;
                        }

                        try {

                            using (StreamWriter sw = new StreamWriter(file, true)) {

                                sw.Write(GetLogFileLine(text));

                                sw.Close();

                                if (newfile) {

                                    this.deleteObsoleteLogs();

                                }
                            }
                        }
                        catch {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes prefix*.log files last written before now minus the age limit; with 30 days, a
        /// file last written 31 days ago is removed. A limit of zero or less disables pruning, and
        /// any exception stops the loop and returns false.
        /// </summary>
        private bool deleteObsoleteLogs() {

            bool retVal = true;


            DirectoryInfo tempDirInfo =

            new DirectoryInfo(_logFilePath);


            try {

                if (_logAutoDeleteDays > 0 && tempDirInfo.Exists) {

                    FileInfo[] allFiles =

                    tempDirInfo.GetFiles(_logFilePrefix + "*.log");


                    DateTime dtCompareDate = DateTime.Now.AddDays(-_logAutoDeleteDays);

                    foreach (FileInfo f in allFiles) {

                        if (f.LastWriteTime < dtCompareDate) {
                            f.Delete();
                        }
                    }

                }

            }

            catch (Exception) {

                retVal = false;

            }


            return retVal;

        }
    }
}
