/*
 * Checks that CreateLog checks its arguments and that Add writes each entry as one tab-separated
 * line to the event log file named in Setup. Fields are checked by position: from index 1 come
 * source, "USR", class, type, number, module, key, short key, parameters joined by '|', their
 * flags joined by '|', and the optional text.
 */
using System;
using System.IO;
using BelneVel.KRCModel.LogBook;
using Xunit;
using LogClasses = BelneVel.KRCModel.LogBook.LogData.LogClasses;
using LogTypes = BelneVel.KRCModel.LogBook.LogData.LogTypes;

namespace BelneVel.KRCModel.Tests
{
	[Collection("KRC")]
	public class LogBookTests
	{
		/// <summary>
		/// Each test instance gets its own model; the log book writes to the path Setup put in
		/// KRCEVENTLOG_FILE.
		/// </summary>
		private readonly ILogBook logBook = ((IKRCModel)new KRCModelImpl(null)).LogBook;

		private string[] AddAndRead(LogData log)
		{
			File.Delete(Setup.EventLog);
			logBook.Add(log);
			// The file is deleted first so the entry just added is its only line; Assert.Single
			// fails on none or several.
			return Assert.Single(File.ReadAllLines(Setup.EventLog)).Split('\t');
		}

		/// <summary>
		/// The class is written as its own word, so Information becomes "Info", while the type
		/// keeps its enum name.
		/// </summary>
		[Theory]
		[InlineData(LogTypes.Alarm, LogClasses.Error, "Alarm", "Error")]
		[InlineData(LogTypes.Diagnose, LogClasses.Warning, "Diagnose", "Warning")]
		[InlineData(LogTypes.Inform, LogClasses.Information, "Inform", "Info")]
		[InlineData(LogTypes.Dialog, LogClasses.Error, "Dialog", "Error")]
		[InlineData(LogTypes.Order, LogClasses.Warning, "Order", "Warning")]
		public void AddWritesTheEntryToTheEventLog(LogTypes type, LogClasses logClass, string category, string logType)
		{
			// The short overload makes the short key the key plus "Short" and sets every parameter
			// flag to False, so two parameters give "False|False" and the optional text is empty.
			string[] entry = AddAndRead(logBook.CreateLog(logClass, type, "Gripper", 42, "Module", "Key", "p1", "p2"));
			Assert.Equal(new[] { "Gripper", "USR", logType, category, "42", "Module", "Key", "KeyShort", "p1|p2", "False|False", "" },
				new ArraySegment<string>(entry, 1, 11));
		}

		[Fact]
		public void FullFormKeepsEveryField()
		{
			LogData log = logBook.CreateLog(LogClasses.Information, LogTypes.Order, "Gripper", 7, "Module", "Key", "Short",
				new[] { "Axis#A1" }, new[] { true }, "optional", "instance", DateTime.Now);

			string[] entry = AddAndRead(log);
			// From index 8 come the short key, the one parameter, its flag and the optional text.
			Assert.Equal(new[] { "Short", "Axis#A1", "True", "optional" }, new ArraySegment<string>(entry, 8, 4));
		}

		[Fact]
		public void CreateLogChecksItsArguments()
		{
			string[] one = { "p" };
			bool[] db = { false };
			Func<LogClasses, LogTypes, string, uint, string, string, string, string[], bool[], LogData> create =
				(c, t, source, no, module, key, shortKey, parameters, dbParameters) =>
					logBook.CreateLog(c, t, source, no, module, key, shortKey, parameters, dbParameters, "", "", DateTime.Now);

			// Each empty string throws ArgumentException naming its parameter; number 0 or an
			// Unknown class or type is out of range; a null array throws ArgumentNullException;
			// and the flag count must match the parameter count.
			Assert.Equal("source", Assert.Throws<ArgumentException>(() => create(LogClasses.Error, LogTypes.Alarm, "", 1, "M", "K", "S", one, db)).ParamName);
			Assert.Equal("dBModuleName", Assert.Throws<ArgumentException>(() => create(LogClasses.Error, LogTypes.Alarm, "G", 1, "", "K", "S", one, db)).ParamName);
			Assert.Equal("dBKey", Assert.Throws<ArgumentException>(() => create(LogClasses.Error, LogTypes.Alarm, "G", 1, "M", "", "S", one, db)).ParamName);
			Assert.Equal("dBShortKey", Assert.Throws<ArgumentException>(() => create(LogClasses.Error, LogTypes.Alarm, "G", 1, "M", "K", "", one, db)).ParamName);
			Assert.Throws<ArgumentOutOfRangeException>(() => create(LogClasses.Error, LogTypes.Alarm, "G", 0, "M", "K", "S", one, db));
			Assert.Throws<ArgumentOutOfRangeException>(() => create(LogClasses.Unknown, LogTypes.Alarm, "G", 1, "M", "K", "S", one, db));
			Assert.Throws<ArgumentOutOfRangeException>(() => create(LogClasses.Error, LogTypes.Unknown, "G", 1, "M", "K", "S", one, db));
			Assert.Throws<ArgumentNullException>(() => create(LogClasses.Error, LogTypes.Alarm, "G", 1, "M", "K", "S", null, db));
			Assert.Throws<ArgumentNullException>(() => create(LogClasses.Error, LogTypes.Alarm, "G", 1, "M", "K", "S", one, null));
			Assert.Throws<ArgumentException>(() => create(LogClasses.Error, LogTypes.Alarm, "G", 1, "M", "K", "S", one, new bool[2]));
			// The short overload rejects number 0 as well.
			Assert.Throws<ArgumentOutOfRangeException>(() => logBook.CreateLog(LogClasses.Error, LogTypes.Alarm, "G", 0, "M", "K"));
		}
	}
}
