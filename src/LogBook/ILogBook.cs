/*
 * Declares the log book: CreateLog builds an entry, Add records it, and enumeration, export and
 * print each take a filter. LogData is the read-only shape of one entry.
 */
using System;

namespace BelneVel.KRCModel.LogBook
{
	/// <summary>
	/// Das Logbuch der Steuerung.
	/// </summary>
	public interface ILogBook
	{
		void Add(LogData log);

		/// <summary>
		/// messageNo is a uint here but reads back through LogData.MessageNo as a long, so every
		/// value fits.
		/// </summary>
		LogData CreateLog(LogData.LogClasses logClass, LogData.LogTypes logType, string source, uint messageNo,
			string dBModuleName, string dBKey, string dBShortKey, string[] parameters, bool[] dbParameters,
			string optional, string instance, DateTime time);

		/// <summary>
		/// This overload takes no short key, DB flags, optional text, instance or time; the example
		/// passes the position as its only parameter.
		/// </summary>
		LogData CreateLog(LogData.LogClasses logClass, LogData.LogTypes logType, string source, uint messageNo,
			string dBModuleName, string dBKey, params string[] parameters);

		ILogEnumerator GetLogEnumerator(LogFilters filter);
		void Export(string fileName, ExportFormats exportFormat, LogFilters filter);
		void Print(LogFilters filter);
		int MaxEntries { get; set; }
	}

	/// <summary>
	/// Ein Eintrag im Logbuch.
	/// </summary>
	public abstract class LogData
	{
		public enum LogTypes
		{
			Unknown,
			Alarm,
			Diagnose,
			Inform,
			Dialog,
			Order
		}

		public enum LogClasses
		{
			Unknown,
			Error,
			Warning,
			Information
		}

		/// <summary>
		/// LogLevels declares no members, so any Level value is an unnamed integer, 0 by default.
		/// </summary>
		public enum LogLevels
		{
		}

		public abstract string Source { get; }
		public abstract LogTypes Type { get; }
		public abstract LogClasses Class { get; }
		public abstract string Instance { get; }
		public abstract long MessageNo { get; }
		public abstract long LogNo { get; }
		public abstract LogLevels Level { get; }
		public abstract string DBModuleName { get; }
		public abstract string DBKey { get; }
		public abstract string DBShortKey { get; }
		public abstract string[] Parameters { get; }
		public abstract bool[] DBParameters { get; }
		public abstract string Optional { get; }
		public abstract DateTime DateTime { get; }
	}

	public interface ILogEnumerator
	{
	}

	public class LogFilters
	{
	}

	public enum ExportFormats
	{
	}
}
