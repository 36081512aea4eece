/*
 * Queues timestamped log lines in a shared list and appends them to a daily file under
 * LogDirectoryPath. Every overload ends in WriteToLog(string, bool), which adds the line under
 * logLock. It then either flushes at once through DoWrite or starts a background thread that calls
 * DoWrite every 50 ms until StopLoggingThread. DoWrite copies lines from the front of the queue,
 * writes them, and removes them only after the write succeeds. The level overloads drop messages
 * above CURRENT_LOG_LEVEL, and the other overloads add a bracketed class and method prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace TCIntegratorCommHelper.Common
{
	public static class BALog
	{
		/// <summary>
		/// Set true in the static constructor and never changed in this class. So every WriteToLog
		/// call is forced to flush on the calling thread, the level overloads filter only by level,
		/// and Debug always logs.
		/// </summary>
		private static bool IS_DEBUG;

		public static LOG_LEVEL CURRENT_LOG_LEVEL;

		private static string PathToLog;

		/// <summary>
		/// Caps the lines written by one unforced flush; a forced flush writes the whole queue.
		/// With 70000 lines queued, an unforced flush writes and removes 65536, leaving 4464 for
		/// the next cycle.
		/// </summary>
		private static int MAX_LINES_PER_CICLE;

		private static List<string> linesToLog;

		/// <summary>
		/// Set before the writer thread starts, so later calls see a writer in progress. Once
		/// writingThreadStoped is set, no writer is started again, and only forced writes reach the
		/// file.
		/// </summary>
		private static bool writingThreadRuning;

		private static bool writingThreadStoped;

		/// <summary>
		/// Read on every flush, but PathToLog is rebuilt only when it is empty or no longer ends
		/// with the current day. A change made mid-day therefore moves the file only from the next
		/// day on.
		/// </summary>
		public static string LogDirectoryPath;

		/// <summary>
		/// Guards linesToLog for both adding and flushing. DoWrite holds it through the file write,
		/// so callers adding lines wait for any flush in progress.
		/// </summary>
		private static readonly object logLock = new object();

		static BALog()
		{
			BALog.IS_DEBUG = true;
			BALog.CURRENT_LOG_LEVEL = LOG_LEVEL.NORMAL;
			BALog.PathToLog = string.Empty;
			BALog.MAX_LINES_PER_CICLE = 65536;
			BALog.LogDirectoryPath = string.Empty;
		}

		public static void WriteToLog(string msg, bool force = false)
		{
			if (BALog.IS_DEBUG)
			{
				force = true;
			}
			StringBuilder stringBuilder = new StringBuilder();
			// The timestamp is taken before the lock, so lines from concurrent callers can be
			// queued slightly out of timestamp order.
			stringBuilder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(" ").Append(msg);
			string item = stringBuilder.ToString();
			lock (BALog.logLock)
			{
				if (BALog.linesToLog == null)
				{
					BALog.linesToLog = new List<string>();
				}
				BALog.linesToLog.Add(item);
			}
			// A forced write flushes on the calling thread and returns without starting or
			// touching the writer thread.
			if (force)
			{
				BALog.DoWrite(true);
				return;
			}
			if (!BALog.writingThreadRuning && !BALog.writingThreadStoped)
			{
				BALog.writingThreadRuning = true;
				new Thread(BALog.WriteLogsThread).Start();
			}
		}

		private static void WriteLogsThread()
		{
			// The loop exits at its next check after StopLoggingThread; lines not flushed by then
			// stay in memory.
			while (BALog.writingThreadRuning && !BALog.writingThreadStoped)
			{
				BALog.DoWrite(false);
				Thread.Sleep(50);
			}
		}

		/// <summary>
		/// Returns quietly on an empty queue. Any exception, including one from creating the
		/// directory, is reported to the console and leaves the queue unchanged.
		/// </summary>
		private static void DoWrite(bool force = false)
		{
			lock (BALog.logLock)
			try
			{
				// A NullReferenceException here, if nothing has been queued yet, is caught below.
				int count = BALog.linesToLog.Count;
				if (count <= 0)
				{
					return;
				}
				else
				{
					if (!force && count > BALog.MAX_LINES_PER_CICLE)
					{
						count = BALog.MAX_LINES_PER_CICLE;
					}
					// Copies the front of the queue, so the lines sent to the file are exactly
					// those removed afterwards.
					string[] lines = new string[count];
					for (int i = 0; i < count; i++)
					{
						lines[i] = BALog.linesToLog[i];
					}
					string directory = BALog.LogDirectoryPath;
					string day = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
					// The path is fixed on the first write of each day, so the date in the name is
					// the day of the write.
					if (BALog.PathToLog == null || BALog.PathToLog == "" || !BALog.PathToLog.EndsWith(day + ".log"))
					{
						// With an empty LogDirectoryPath the name starts with a backslash, which
						// resolves to the root of the current drive. The full path is kept, as Mono
						// finds no relative path with a backslash in File.Exists.
						BALog.PathToLog = Path.GetFullPath(directory + "\\TCIntegratorCommClient_" + day + ".log");
					}
					bool writeFailed = false;
					if (directory != "" && !Directory.Exists(directory))
					{
						Directory.CreateDirectory(directory);
					}
					if (directory == "" || Directory.Exists(directory))
					{
						int attempts = 0;
						// Up to ten attempts, 1 ms apart, to get past the file being briefly
						// locked; setting attempts to 10 ends the loop on success.
						while (attempts < 10)
						{
							try
							{
								// The first write of a day creates the file with UTF-8 encoding;
								// later writes append to it.
								if (File.Exists(BALog.PathToLog))
								{
									File.AppendAllLines(BALog.PathToLog, lines);
								}
								else
								{
									File.WriteAllLines(BALog.PathToLog, lines, Encoding.UTF8);
								}
								attempts = 10;
							}
							catch
							{
								attempts++;
								Thread.Sleep(1);
								if (attempts >= 10)
								{
									writeFailed = true;
								}
							}
						}
					}
					// After ten failed attempts the lines stay queued and are retried on the next
					// flush, ahead of anything added since.
					if (!writeFailed)
					{
						int written = count;
						// Under the lock no other flush runs between the copy and here; the cap
						// keeps RemoveRange in range all the same.
						if (written > BALog.linesToLog.Count)
						{
							written = BALog.linesToLog.Count;
						}
						BALog.linesToLog.RemoveRange(0, written);
					}
				}
			}
			catch (System.Exception exception)
			{
				Console.WriteLine(string.Concat("EXCEPTION WRITING LOGS: ", exception.Message));
			}
		}

		public static void StopLoggingThread()
		{
			// The stop flag is never cleared, so no new writer thread is started after this call.
			BALog.writingThreadStoped = true;
			BALog.writingThreadRuning = false;
		}

		public static void WriteToLog(LOG_LEVEL level, string msg, bool force = false)
		{
			// Drops a message whose level is above CURRENT_LOG_LEVEL; a message at the current
			// level is kept.
			if (level > BALog.CURRENT_LOG_LEVEL || !BALog.IS_DEBUG)
			{
				return;
			}
			BALog.WriteToLog(msg, force);
		}

		public static void WriteToLog(LOG_LEVEL level, string className, string msg)
		{
			if (level > BALog.CURRENT_LOG_LEVEL || !BALog.IS_DEBUG)
			{
				return;
			}
			BALog.WriteToLog(className, msg);
		}

		public static void WriteToLog(LOG_LEVEL level, string className, string methodName, string msg)
		{
			if (level > BALog.CURRENT_LOG_LEVEL || !BALog.IS_DEBUG)
			{
				return;
			}
			BALog.WriteToLog(className, methodName, msg);
		}

		public static void WriteToLogException(LOG_LEVEL level, string className, string methodName, string msg, System.Exception ex)
		{
			if (level > BALog.CURRENT_LOG_LEVEL || !BALog.IS_DEBUG)
			{
				return;
			}
			BALog.WriteToLogException(className, methodName, msg, ex);
		}

		public static void WriteToLog(LOG_LEVEL level, string className, string methodName, string msg, bool force = false)
		{
			if (level > BALog.CURRENT_LOG_LEVEL || !BALog.IS_DEBUG)
			{
				return;
			}
			BALog.WriteToLog(className, methodName, msg, force);
		}

		public static void WriteToLog(string className, string msg)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("[").Append(className).Append("] - ").Append(msg);
			BALog.WriteToLog(stringBuilder.ToString(), false);
		}

		public static void WriteToLog(string className, string methodName, string msg)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("[").Append(className).Append("::").Append(methodName).Append("] - ").Append(msg);
			BALog.WriteToLog(stringBuilder.ToString(), false);
		}

		public static void WriteToLogException(string className, string methodName, string msg, System.Exception ex)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("[").Append(className).Append("::").Append(methodName).Append("] - ").Append(msg).Append(" : ").Append(ex.Message);
			BALog.WriteToLog(stringBuilder.ToString(), false);
		}

		public static void WriteToLog(string className, string methodName, string msg, bool force = false)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("[").Append(className).Append("::").Append(methodName).Append("] - ").Append(msg);
			BALog.WriteToLog(stringBuilder.ToString(), force);
		}

		public static void Log(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = -1)
		{
			StringBuilder stringBuilder = new StringBuilder();
			if (!string.IsNullOrEmpty(sourceFilePath) && !string.IsNullOrEmpty(memberName) && sourceLineNumber >= 0)
			{
				// For example "[ Client.cs:42 | Send ] - msg". The prefix is left out when the
				// file or member is empty or the line is negative.
				stringBuilder.Append(string.Format("[ {0}:{1} | {2} ] - ", Path.GetFileName(sourceFilePath), sourceLineNumber, memberName));
			}
			stringBuilder.Append(msg);
			BALog.WriteToLog(stringBuilder.ToString(), false);
		}

		public static void LogError(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = -1)
		{
			// Passes on the caller values it received itself, so the prefix names the caller of
			// LogError rather than LogError.
			BALog.Log(string.Concat("ERROR: ", msg), memberName, sourceFilePath, sourceLineNumber);
		}

		public static void LogException(System.Exception e, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = -1)
		{
			BALog.Log(string.Concat("EXCEPTION: ", e.Message), memberName, sourceFilePath, sourceLineNumber);
		}

		public static void Debug(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = -1)
		{
			if (BALog.CURRENT_LOG_LEVEL >= LOG_LEVEL.FULL_DEBUG || BALog.IS_DEBUG)
			{
				BALog.Log(msg, memberName, sourceFilePath, sourceLineNumber);
			}
		}
	}
}
