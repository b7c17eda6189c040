using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace CommonLib {
	/// <summary>
	/// An object for logging messages.
	/// This object is an singleton object.
	/// </summary>
	public class Logger : IDisposable {
		private class LogTableNames {
			private LogTableNames() { }
			public static string LogTime = "LogTime";
			public static string LogType = "LogType";
			public static string LogMessage = "Message";
		}

		StreamWriter writer;
		DataTable myLogTable;

		public DataTable LogTable {
			get {
                return myLogTable;
			}
		}

		static Logger _instance;

		/// <summary>
		/// Return singleton instance of the Logger object.
		/// </summary>
		public static Logger Instance {
			get {
				if (_instance == null) {
					_instance = new Logger();
				}
				return _instance;
			}
		}

		/// <summary>
		/// Protected constructor - prevents instantiation
		/// other than by singleton property.
		/// </summary>

		protected Logger() {
            myLogTable = new DataTable();
            myLogTable.Locale = CultureInfo.CurrentUICulture;
            myLogTable.Columns.Add(LogTableNames.LogMessage, typeof(string));
            myLogTable.Columns.Add(LogTableNames.LogTime, typeof(DateTime));
            myLogTable.Columns.Add(LogTableNames.LogType, typeof(LogType));
		}

		/// <summary>
		/// Starts the logger.
		/// </summary>
		/// <param name="fileName">The name of the log file.</param>
		public void Start(string fileName) {
			lock (myLogTable) {
				if (writer != null) {
					writer.Dispose();
					writer = null;
				}
				// Any earlier file is closed first, and an existing file of this name is overwritten.
				writer = new StreamWriter(fileName);
			}
		}

		/// <summary>
		/// Stops logging further messages.
		/// </summary>
		public void Stop() {
			lock (myLogTable) {
				if (writer != null) {
					writer.Close();
					// Nulling the writer turns off file output in Report and makes repeated Stop calls
					// harmless.
					writer = null;
				}
			}
		}

		/// <summary>
		/// Reports a log message.
		/// </summary>
		/// <param name="type">The type of the log message.</param>
		/// <param name="source">The source object of the message.</param>
		/// <param name="message">The message text.</param>
		public void Report(LogType type, Object source, string message) {
			// in case no source is given, we use a temporary object here
			if (source == null)
				source = new object();

			// create the time stamp of the message
			DateTime timestamp = DateTime.Now;

			// lock the main log table, which also guards the file, for safe processing
			lock (myLogTable) {
				// check if file logging is on
				if (writer != null) {
					// Placeholders are {0} timestamp, {1} type, {2} source type name, {3} message. A
					// null source is logged as "Object".
					writer.WriteLine(
						String.Format(
							CommonLibSettings.Default.DefaultLogFormat,
							timestamp,
							type.ToString(),
							source.GetType().Name,
							message
						)
					);

					// ensure immediate writing
					writer.Flush();
				}

                // append the message
                DataRow row = myLogTable.NewRow();
                // The table keeps time, type and message only; the source reaches just the file.
                row[LogTableNames.LogTime] = timestamp;
                row[LogTableNames.LogType] = type;
                row[LogTableNames.LogMessage] = message;
                myLogTable.Rows.Add(row);

				// check it the log table exceeded the max
				// silly limit, but dont allow huuge memory usage ^^
                if (myLogTable.Rows.Count > 25) {
					
					// ok the table is to large, trim older messages
					List<DataRow> rowsToRemove = new List<DataRow>();
                    // Rows cannot be removed while the table is being enumerated, so old rows are
                    // collected first and removed in the second loop.
                    foreach (DataRow checkRow in myLogTable.Rows) {
						// get time stamp
                        DateTime time = (DateTime)checkRow[LogTableNames.LogTime];

						// delete if to old
						if (timestamp.Subtract(time).CompareTo(CommonLibSettings.Default.LogTableTimeout) > 0) {
							// Only rows strictly older than LogTableTimeout go; with the default
							// of 00:01:00 a row 61 s old is removed and one exactly 60 s old
							// stays. The table can remain above 25 rows when all are recent.
							rowsToRemove.Add(checkRow);
						}
					}

                    foreach (DataRow removeRow in rowsToRemove) {
                        myLogTable.Rows.Remove(removeRow);
					}
				}
			}

			
		}

		#region IDisposable Members

		public void Dispose() {
            myLogTable.Dispose();
			if (writer != null) {
				writer.Dispose();
			}
		}

		#endregion
	}
}
