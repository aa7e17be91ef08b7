using System;
using System.IO;
using System.Text;

namespace eu.nets.AgnesHost {
	public enum enTraceLevel {
		LOG_NONE,
		LOG_EMERG,
		LOG_CRITICAL,
		LOG_ERR,
		LOG_WARNING,
		LOG_INFO,
		LOG_DEBUG,
		LOG_TRACE
	};

	public enum enSUID {
		LOG_APP
	};

	/// <summary>
	/// Writes daily files named prefix + yyyyMMdd + ".log" in the configured folder and falls back
	/// to the console when a file cannot be opened. Folder, prefix and retention are static, so the
	/// last Initialize applies to every instance.
	/// </summary>
	public class Log {
		/// <summary>
		/// Until Initialize runs, level 2 passes only LOG_NONE, LOG_EMERG and LOG_CRITICAL.
		/// </summary>
		private int _traceLevel = 2; // trace level from config file where LOG_NONE=0, LOG_EMERG=1 ... LOG_TRACE=7
		private int _suid;
		public bool Hex { get; set; }
		protected static string _logfileDir;
		private Object _lock;
		private static string _logPrefix;
		private static int _autoDeleteDays;

		public void Initialize(int loglevel, string dir, string identity, int autodeletedays)
		{
			try {
				_traceLevel = loglevel;//trace level from config file where LOG_NONE=0, LOG_EMERG=1 ... LOG_TRACE=7
				_suid = (int)enSUID.LOG_APP;
				_logfileDir = dir;
				_logPrefix = identity;
				_autoDeleteDays = autodeletedays;
				// Must exist before any WriteToLog whose level passes the check, because lock on a
				// null object throws ArgumentNullException.
				_lock = new Object();
				// LOG_NONE is 0, so this marker passes for any non-negative level. It also opens
				// the first file.
				WriteToLog(enTraceLevel.LOG_NONE, "vvvvvvvvvvvvvvvvvvvvvvvvvvvvvvv INIT LOGGING vvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvv");
			} catch (Exception exp) {
				Console.WriteLine("Logging init fail " + exp.Message);
			}
		}

		/// <summary>
		/// Writes log to the log file.
		/// </summary>
		/// <param name="tracelevel">tracelevel from config file where LOG_NONE=0, LOG_EMERG=1 ... LOG_TRACE=7.</param>
		/// <param name="msg">Message to print out in the log</param>
		public void WriteToLog(enTraceLevel tracelevel, string msg) {
			// Example: at level 2, LOG_CRITICAL (2) is written and LOG_ERR (3) is dropped.
			if (_traceLevel >= (int)tracelevel) {
				if (_outfileHandle == null) {
					SetupOutputFile();
				}
				lock (_lock) {
					// Reading TimeStamp reopens a new day's file when the date has changed, so the
					// rollover happens here under the lock.
					string line = TimeStamp + "<" + tracelevel + "> " + msg;
					if (_outfileHandle != null) {
						_outfileHandle.WriteLine(line);
						_outfileHandle.Flush();
					}
				}
			}
		}

		/// <summary>
		/// Dumps the specified data to the log file i base64 or hex, depending on Hex property.
		/// </summary>
		/// <param name="tracelevel">tracelevel from config file where LOG_NONE=0, LOG_EMERG=1 ... LOG_TRACE=7.</param>
		/// <param name="data">Data to be dumped</param>
		public void DumpLog(enTraceLevel tracelevel, byte[] data) {
			string lineBuff;
			byte[] tempArr;
			if (_traceLevel >= (int)tracelevel) {
				// Each byte is encoded separately, 20 per line. In base64 one byte takes 4
				// characters, so 0x41 becomes "QQ==". In hex it becomes "41".
				if (data.GetLength(0) > 0) {
					tempArr = new byte[1];
					lineBuff = " ";
					for (int pos = 0; pos < data.GetLength(0); pos++) {
						tempArr[0] = data[pos];
						if (Hex) {
							lineBuff += toHex(tempArr);
						} else {
							lineBuff += Base64(tempArr);
						}
						lineBuff += " ";
						if (((pos + 1)%20) == 0) {
							WriteToLog(tracelevel, lineBuff);
							lineBuff = " ";
						}
					}
					if (lineBuff != " ") {
						WriteToLog(tracelevel, lineBuff);
					}
				} else {
					WriteToLog(tracelevel, "[no data]");
				}
			}
		}

		private TextWriter _outfileHandle = null;
		DateTime _date_last_opened;

		private void SetupOutputFile() {
			try {
				CloseStream();
				System.IO.DirectoryInfo LogDir = new System.IO.DirectoryInfo(_logfileDir);
				if (!System.IO.Directory.Exists(_logfileDir))
					LogDir.Create();
				// Opened for append, so restarts on the same day continue the same file.
				_outfileHandle = TextWriter.Synchronized(new StreamWriter(_logfileDir + @"\" + _logPrefix + LogDate() + ".log", true));
				_date_last_opened = DateTime.Today;
				DeleteOldLogFile(_autoDeleteDays);
			} catch (Exception exp) {
				CloseStream();
				// A null folder turns off daily rollover in TimeStamp, so output stays on the
				// console.
				_logfileDir = null;
				Console.WriteLine(TimeStamp + "Creation of new output file fail I using console instead" + exp.Message);
				_outfileHandle = Console.Out;
			}
		}

		/// <summary>
		/// Deletes any *.log file in the log directory that is older than the configurable value of autodeletedays. Never delete *.cfg files or important.txt files
		/// </summary>
		/// <param name="autodeletedays"></param>
		private void DeleteOldLogFile(int autodeletedays) {
			// Only prefix*.log files are considered. Age is whole days since creation, so with 30
			// a file 29.9 days old is kept. With 0 every matching file qualifies, and failed
			// deletes are only reported on the console.
			DirectoryInfo dirInfo = new DirectoryInfo(_logfileDir);
			FileInfo[] fileInfo = dirInfo.GetFiles(_logPrefix + "*.log");
			foreach (FileInfo file in fileInfo) {
				// The test looks at the full path, so a folder name containing either text exempts
				// every file.
				if (file.FullName.Contains(".cfg") == true || file.FullName.Contains("important.txt") == true) {
					continue;
				}
				TimeSpan diff = DateTime.Now - file.CreationTime;
				if (diff.Days >= autodeletedays) {
					try {
						file.Delete();
					} catch (Exception e) {
						Console.WriteLine(TimeStamp + "AppLog.DeleteOldLogFile: Warning: Unable to delete file: " + file.FullName + ": e=" + e.Message);
					}
				}
			}
		}

		/// <summary>
		/// Closes the stream to the logfile.
		/// </summary>
		public void CloseStream() {
			if (_outfileHandle != null) {
				_outfileHandle.Close();
				_outfileHandle = null;
			}
		}

		private string TimeStamp {
			get {
				// The fixed en-US culture keeps timestamps and file names in the same format on
				// any machine culture.
				IFormatProvider culture = new System.Globalization.CultureInfo("en-US", true);
				string iTimeStamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", culture);
				if (_logfileDir != null) {
					if (DateTime.Today != _date_last_opened) {
						SetupOutputFile();
					}
				}
				return iTimeStamp;
			}
		}

		private string LogDate() {
			IFormatProvider culture = new System.Globalization.CultureInfo("en-US", true);
			return DateTime.Now.ToString("yyyyMMdd", culture);
		}

		/// <summary>
		/// Converts the byte array to a hex formatted string
		/// </summary>
		/// <param name="val">byte array to be converted</param>
		private string toHex(byte[] val) {
			StringBuilder sb = new StringBuilder();

			for (int i = 0; i < val.Length; i++) {
				sb.Append(val[i].ToString("X2"));
			}

			return sb.ToString();

		}

		/// <summary>
		/// Converts the byte array to a base64 formatted string
		/// </summary>
		/// <param name="val">byte array to be converted</param>
		private string Base64(byte[] val) {
			return System.Convert.ToBase64String(val);
		}
	}
}
