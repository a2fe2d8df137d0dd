/*
 * Holds two process-wide TraceSwitch instances, General and Interop, created once as statics so
 * every caller reads the same configured trace level.
 */
using System.Diagnostics;

namespace BelneVel {
	public class TraceSwitches {
		static private TraceSwitch general = new TraceSwitch("General","General Switch");
		static private TraceSwitch interopTrace = new TraceSwitch("Interop","COM Interop");

		public TraceSwitches() {}

		static public TraceSwitch General {
			get { return general; }
		}

		static public TraceSwitch Interop {
			get { return interopTrace; }
		}
	}
}
