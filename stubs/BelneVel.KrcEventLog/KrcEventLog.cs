/*
 * Stand-in for BelneVel.KrcEventLog, the controller's event log library, which can't be had here.
 * Log.WriteFormattedEntry appends one line per entry, every field in it separated by tabs, to the
 * text file that the environment variable KRCEVENTLOG_FILE names.
 */
using System;
using System.Globalization;
using System.IO;

namespace BelneVel.KrcEventLog
{
	public enum ELogLevel
	{
		USR
	}

	public enum LogType
	{
		Nothing,
		Error,
		Warning,
		Info
	}

	public enum LogCategory
	{
		Nothing,
		Alarm,
		Diagnose,
		Inform,
		Dialog,
		Order
	}

	public static class Log
	{
		public const string FileSetting = "KRCEVENTLOG_FILE";

		public static void WriteFormattedEntry(string source, ELogLevel level, LogType type, LogCategory category,
			DateTime time, int messageNo, string module, string key, string shortKey,
			string[] parameters, bool[] dbParameters, string optional)
		{
			string fileName = Environment.GetEnvironmentVariable(FileSetting);
			if (string.IsNullOrEmpty(fileName))
				throw new InvalidOperationException(FileSetting + " names no log file");

			string line = string.Join("\t", new string[] {
				time.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture), source, level.ToString(), type.ToString(), category.ToString(),
				messageNo.ToString(), module, key, shortKey,
				string.Join("|", parameters), string.Join("|", Array.ConvertAll(dbParameters, b => b.ToString())),
				optional });
			lock (typeof(Log))
				File.AppendAllText(fileName, line + Environment.NewLine);
		}
	}
}
