/*
 * Exercises the variable, motion and cross-log commands against controller state that lasts across
 * calls. Each test writes values through one way of calling (blocking, Begin/End or a watch) and
 * reads them back through another. A variable set with a path such as "/R1/Prog" is kept apart
 * from the same name set without one: $OV_PRO holds 50 plain and 7 under the path. Motion commands
 * are checked only through $POS_ACT, and controller errors only through KRCException. The "KRC"
 * collection runs these tests one after another, because they share that state and the log.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using BelneVel.KRCModel.CrossKrc;
using Xunit;

namespace BelneVel.KRCModel.Tests
{
	/// <summary>
	/// The shared collection runs these tests one after another with the Setup fixture, because
	/// they write the same controller variables and cross log.
	/// </summary>
	[Collection("KRC")]
	public class CrossKrcTests
	{
		/// <summary>
		/// Pairs the arguments in turn as name then value, so ("$A","1","$B","2") gives two
		/// entries; callers pass an even count.
		/// </summary>
		private static StringDictionary Variables(params string[] namesAndValues)
		{
			StringDictionary variables = new StringDictionary();
			for (int i = 0; i < namesAndValues.Length; i += 2)
				variables.Add(namesAndValues[i], namesAndValues[i + 1]);
			return variables;
		}

		[Fact]
		public void VariablesAreSetAndShown()
		{
			KrcVariableCommands.SetVar("$OV_PRO", "50");
			KrcVariableCommands.SetVar("/R1/Prog", "$OV_PRO", "7");
			Assert.Equal("50", KrcVariableCommands.ShowVar("$OV_PRO"));
			Assert.Equal("7", KrcVariableCommands.ShowVar("/R1/Prog", "$OV_PRO"));

			KrcVariableCommands.EditVar("$EDITED", "TRUE");
			KrcVariableCommands.SetMultiVar(Variables("$A", "1", "$B", "2"));
			// ShowMultiVar answers in the order of the names asked for, not the order they were
			// set: $B, $EDITED, $A gives 2, TRUE, 1.
			Assert.Equal(new[] { "2", "TRUE", "1" }, KrcVariableCommands.ShowMultiVar(new[] { "$B", "$EDITED", "$A" }));
		}

		[Fact]
		public void AsynchronousCallsGiveWhatTheBlockingOnesGive()
		{
			IAsyncResult called = null;
			ManualResetEvent callback = new ManualResetEvent(false);
			// The callback keeps the IAsyncResult it is handed and signals the event, so the test
			// can check it got the very object BeginSetVar returned.
			IAsyncResult result = KrcVariableCommands.BeginSetVar("$ASYNC", "1", r => { called = r; callback.Set(); }, "state");
			KrcVariableCommands.EndSetVar(result);
			// The test waits up to five seconds for the callback rather than assume it already ran
			// when EndSetVar returned.
			Assert.True(callback.WaitOne(5000));
			Assert.Same(result, called);
			Assert.Equal("state", result.AsyncState);
			// Null callback and state are accepted, and a value written asynchronously reads back
			// through the asynchronous ShowVar too.
			Assert.Equal("1", KrcVariableCommands.EndShowVar(KrcVariableCommands.BeginShowVar("$ASYNC", null, null)));

			KrcVariableCommands.EndSetVar(KrcVariableCommands.BeginSetVar("/R1/Prog", "$ASYNC", "2", null, null));
			Assert.Equal("2", KrcVariableCommands.EndShowVar(KrcVariableCommands.BeginShowVar("/R1/Prog", "$ASYNC", null, null)));

			KrcVariableCommands.EndEditVar(KrcVariableCommands.BeginEditVar("$ASYNC", "3", null, null));
			KrcVariableCommands.EndSetMultiVar(KrcVariableCommands.BeginSetMultiVar(Variables("$C", "4"), null, null));
			Assert.Equal(new[] { "3", "4" }, KrcVariableCommands.EndShowMultiVar(KrcVariableCommands.BeginShowMultiVar(new[] { "$ASYNC", "$C" }, null, null)));
		}

		[Fact]
		public void SetInfoReportsEachChangeUntilCancelled()
		{
			KrcVariableCommands.SetVar("$WATCHED", "1");
			// The watch reports the current value at once: the first result is "1" with no further
			// set.
			IAsyncResult info = KrcVariableCommands.StartSetInfo("$WATCHED", 0, null, null);
			Assert.Equal("1", KrcVariableCommands.GetSetInfoResult(info));

			KrcVariableCommands.SetVar("$WATCHED", "2");
			// Each later GetSetInfoResult gives the value after the latest change.
			Assert.Equal("2", KrcVariableCommands.GetSetInfoResult(info));

			KrcVariableCommands.CancelSetInfo(info);
			KrcVariableCommands.SetVar("$WATCHED", "3");
			// After CancelSetInfo, later writes no longer reach the watch, so it still reports "2"
			// rather than "3".
			Assert.Equal("2", KrcVariableCommands.GetSetInfoResult(info));

			KrcVariableCommands.SetVar("/R1/Prog", "$WATCHED", "5");
			IAsyncResult pathInfo = KrcVariableCommands.StartSetInfo("/R1/Prog", "$WATCHED", 0, null, null);
			Assert.Equal("5", KrcVariableCommands.GetSetInfoResult(pathInfo));
			KrcVariableCommands.CancelSetInfo(pathInfo);
		}

		[Fact]
		public void MovesSetAndAddToTheActualPosition()
		{
			// Lin and Ptp set $POS_ACT to the given position, while LinRel and PtpRel add to it
			// the components they name and leave the others alone: {X 100, Y 0, Z 50} plus {X 10,
			// Z -5} gives {X 110, Y 0, Z 45}.
			KrcMotionCommands.Lin("{X 100, Y 0, Z 50}");
			Assert.Equal("{X 100, Y 0, Z 50}", KrcVariableCommands.ShowVar("$POS_ACT"));
			KrcMotionCommands.LinRel("{X 10, Z -5}");
			Assert.Equal("{X 110, Y 0, Z 45}", KrcVariableCommands.ShowVar("$POS_ACT"));
			KrcMotionCommands.Ptp("{X 1, Y 2, Z 3}");
			KrcMotionCommands.PtpRel("{Y 0.5}");
			// Y goes from 2 to 2.5 and prints with no trailing zeros.
			Assert.Equal("{X 1, Y 2.5, Z 3}", KrcVariableCommands.ShowVar("$POS_ACT"));

			KrcMotionCommands.EndLin(KrcMotionCommands.BeginLin("{X 0, Y 0, Z 0}", null, null));
			KrcMotionCommands.EndLinRel(KrcMotionCommands.BeginLinRel("{X 1}", null, null));
			KrcMotionCommands.EndPtpRel(KrcMotionCommands.BeginPtpRel("{Z 2}", null, null));
			// Traced: BeginLin to the origin, then X plus 1, then Z plus 2 gives {X 1, Y 0, Z 2}.
			Assert.Equal("{X 1, Y 0, Z 2}", KrcVariableCommands.ShowVar("$POS_ACT"));
			KrcMotionCommands.EndPtp(KrcMotionCommands.BeginPtp("{X 5, Y 5, Z 5}", null, null));
			Assert.Equal("{X 5, Y 5, Z 5}", KrcVariableCommands.ShowVar("$POS_ACT"));
		}

		[Fact]
		public void ControllerErrorsBecomeKrcExceptions()
		{
			// The controller error is wrapped: Message reads "Cross3Krc#<code>: <name>", the
			// COMException is kept as InnerException, and the variable name is in
			// MessageData.Parameter.
			KRCException error = Assert.Throws<KRCException>(() => KrcVariableCommands.ShowVar("$UNKNOWN"));
			Assert.Equal("Cross3Krc#1: UnknownVariable", error.Message);
			Assert.IsType<COMException>(error.InnerException);
			Assert.Equal(new[] { "$UNKNOWN" }, error.MessageData.Parameter);

			// A position without braces is rejected as MalformedPosition, which has a different
			// code from an unknown variable.
			error = Assert.Throws<KRCException>(() => KrcMotionCommands.Lin("X 10"));
			Assert.Equal("Cross3Krc#2: MalformedPosition", error.Message);

			// A failing asynchronous call does not throw at Begin; the KRCException comes out of
			// the End call.
			IAsyncResult show = KrcVariableCommands.BeginShowVar("$UNKNOWN", null, null);
			Assert.Equal("Cross3Krc#1: UnknownVariable", Assert.Throws<KRCException>(() => KrcVariableCommands.EndShowVar(show)).Message);
			Assert.Throws<KRCException>(() => KrcMotionCommands.EndLin(KrcMotionCommands.BeginLin("{X}", null, null)));
		}

		[Fact]
		public void EndChecksItsResult()
		{
			// Null throws ArgumentNullException, a result from another Begin method of either
			// class throws ArgumentException, and a second End on the same result throws
			// InvalidOperationException.
			IAsyncResult show = KrcVariableCommands.BeginShowVar("$POS_ACT", null, null);
			Assert.Throws<ArgumentNullException>(() => KrcVariableCommands.EndShowVar(null));
			Assert.Throws<ArgumentException>(() => KrcVariableCommands.EndSetVar(show));
			Assert.Throws<ArgumentException>(() => KrcMotionCommands.EndLin(show));
			// An End with the wrong method does not use up the result, so the right End still
			// succeeds afterwards.
			KrcVariableCommands.EndShowVar(show);
			Assert.Throws<InvalidOperationException>(() => KrcVariableCommands.EndShowVar(show));

			IAsyncResult lin = KrcMotionCommands.BeginLin("{X 0}", null, null);
			Assert.Throws<ArgumentException>(() => KrcMotionCommands.EndPtp(lin));
			KrcMotionCommands.EndLin(lin);
			Assert.Throws<InvalidOperationException>(() => KrcMotionCommands.EndLin(lin));
		}

		[Fact]
		public void CrossLogHoldsTheCallsMadeWhileLoggingIsOn()
		{
			string file = Path.Combine(Setup.Folder, "cross.log");
			// Logging is switched on and the log cleared first, so the file holds only the three
			// calls below, one line each as name then arguments, and the asynchronous SetVar is
			// logged like the blocking one.
			CrossLogCommands.SetLogOption(true);
			CrossLogCommands.ClearCrossLog();
			KrcVariableCommands.SetVar("$LOGGED", "1");
			KrcVariableCommands.EndSetVar(KrcVariableCommands.BeginSetVar("/R1/Prog", "$LOGGED", "2", null, null));
			KrcMotionCommands.Lin("{X 3}");
			CrossLogCommands.SaveCrossLog(file);
			Assert.Equal(new[] { "SetVar $LOGGED 1", "SetVar /R1/Prog $LOGGED 2", "Lin {X 3}" }, File.ReadAllLines(file));

			StringWriter shown = new StringWriter();
			TextWriter console = Console.Out;
			// ShowLog writes to Console.Out, so the writer is swapped to capture it and put back
			// in finally even if ShowLog throws.
			Console.SetOut(shown);
			try
			{
				CrossLogCommands.ShowLog(CrossLogCommands.ShowLogType.Minimized);
			}
			finally
			{
				Console.SetOut(console);
			}
			Assert.StartsWith("Cross log, minimized:", shown.ToString());
			Assert.Contains("SetVar $LOGGED 1", shown.ToString());

			// After clearing, SaveCrossLog writes an empty file.
			CrossLogCommands.ClearCrossLog();
			CrossLogCommands.SaveCrossLog(file);
			Assert.Empty(File.ReadAllLines(file));

			// With logging off, calls are not recorded, so the file saved after this SetVar stays
			// empty.
			CrossLogCommands.SetLogOption(false);
			KrcVariableCommands.SetVar("$LOGGED", "2");
			CrossLogCommands.SaveCrossLog(file);
			Assert.Empty(File.ReadAllLines(file));
		}
	}
}
