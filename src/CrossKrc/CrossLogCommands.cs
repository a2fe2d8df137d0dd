/*
 * Gives static, synchronous control of the controller's communication log: clearing it, saving it
 * to a file, switching logging on or off and showing its window. Every call goes through one log
 * service that is created on first use and kept for the life of the process. COM failures are
 * turned into library exceptions by ComError.Handling, with that service as the error source.
 */
using System;
using System.Runtime.InteropServices;

using Cross3Krc = PrimaryInterOp.Cross3Krc;

namespace BelneVel.KRCModel.CrossKrc {
	public sealed class CrossLogCommands {
		private CrossLogCommands () {}

		#region CrossLog stuff
		private static Cross3Krc.ICKSyncCrossLog _syncCrossLog;

		/// <summary>
		/// Creates the log service on first use through a short-lived factory, which is released in
		/// finally whether or not creation succeeds; later calls reuse the cached service.
		/// </summary>
		private static Cross3Krc.ICKSyncCrossLog SyncCrossLog {
			get {
				if (_syncCrossLog == null) {
					Cross3Krc.KrcServiceFactory factory = null;
					try {
						factory = new Cross3Krc.KrcServiceFactoryClass();
						_syncCrossLog = (Cross3Krc.ICKSyncCrossLog)factory.GetService("WBC_KrcLib.SyncCrossLog","CrossLogCommands");
					} catch(COMException ex) {
						Exception exRet = ComError.Handling((Cross3Krc.IKSyncError)_syncCrossLog,ex);
						// A creation failure is reported through Trace.Fail only when the General
						// switch is at error level or above, and is then thrown as the translated
						// exception.
						if(BelneVel.TraceSwitches.General.TraceError) {
							System.Diagnostics.Trace.Fail("CrossLogCommands.SyncCrossLog",exRet.Message);
						}
						throw exRet;
					}
					finally {
						if(factory != null && Marshal.IsComObject(factory))
							Marshal.ReleaseComObject(factory);
					}
				}
				return _syncCrossLog;
			}
		}

		public static void ClearCrossLog() {
			try {
				SyncCrossLog.ClearCrossLog();
			}
			catch (COMException ex) {
				throw ComError.Handling((Cross3Krc.IKSyncError)SyncCrossLog, ex);
			}
		}

		public static void SaveCrossLog(string fileName) {
			try {
				SyncCrossLog.SaveCrossLog(fileName);
			}
			catch (COMException ex) {
				throw ComError.Handling((Cross3Krc.IKSyncError)SyncCrossLog, ex);
			}
		}

		public static void SetLogOption(bool logOn) {
			try {
				SyncCrossLog.SetLogOption(logOn);
			}
			catch (COMException ex) {
				throw ComError.Handling((Cross3Krc.IKSyncError)SyncCrossLog, ex);
			}
		}

		public static void ShowLog(ShowLogType type) {
			try {
				switch(type) {
					case ShowLogType.Maximized:
						SyncCrossLog.ShowMaximized();
						break;
					case ShowLogType.Minimized:
						SyncCrossLog.ShowMinimized();
						break;
					case ShowLogType.Normal:
						SyncCrossLog.ShowNormal();
						break;
				}
			}
			catch (COMException ex) {
				throw ComError.Handling((Cross3Krc.IKSyncError)SyncCrossLog, ex);
			}
		}

		#endregion

		public enum ShowLogType {
			Normal,
			Maximized,
			Minimized
		}
	}
}
