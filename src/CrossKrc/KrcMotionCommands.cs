/*
 * Drives linear and point-to-point moves, absolute and relative, either blocking or as Begin/End
 * pairs. Blocking calls go to a cached sync motion service and have their COM failures translated.
 * A Begin call creates a result tagged with its command, hands it with its job ID to a cached
 * async motion service and returns at once. The service later calls OnLin, OnPtp and the like, or
 * OnError, on that result, and the matching End call waits for that and rethrows any reported
 * error.
 */
using System;
using System.Runtime.InteropServices;

using Cross3Krc = PrimaryInterOp.Cross3Krc;

namespace BelneVel.KRCModel.CrossKrc {
	public sealed class KrcMotionCommands {
		private KrcMotionCommands() {
		}

		#region AsyncMotion
		private static Cross3Krc.ICKAsyncMotion _asyncMotion;
		/// <summary>
		/// Creates and caches the async motion service on first use; the factory is always
		/// released, but unlike the sync getter a COM failure here propagates without translation
		/// or tracing.
		/// </summary>
		private static Cross3Krc.ICKAsyncMotion AsyncMotion {
			get {
				if (_asyncMotion == null) {
					Cross3Krc.KrcServiceFactory factory=null;
					try {
						factory = new Cross3Krc.KrcServiceFactoryClass();
						_asyncMotion = (Cross3Krc.ICKAsyncMotion)factory.GetService("WBC_KrcLib.AsyncMotion","KrcMotionCommands");
					} finally {
						if(factory != null && Marshal.IsComObject(factory))
							Marshal.ReleaseComObject(factory);
					}
				}
				return _asyncMotion;
			}
		}

		/// <summary>
		/// Tracks one asynchronous move; its command tag ties it to the one End method that may
		/// consume it.
		/// </summary>
		class KrcMotionAsyncResult : KrcAsyncResult, Cross3Krc.ICKCallbackMotion {
			internal readonly Commands command;
			internal bool isCanceled;

			public KrcMotionAsyncResult(Commands command,AsyncCallback ac, object asyncState)
				: base(ac,asyncState) {
				
				this.command = command;
			}

			/// <summary>
			/// Checks a result before use: null gives ArgumentNullException; a foreign
			/// IAsyncResult, or one made for another command (such as a Ptp result passed to
			/// EndLin), gives ArgumentException; an error the controller already reported is
			/// rethrown at once.
			/// </summary>
			internal static KrcMotionAsyncResult CheckResult(Commands command,IAsyncResult asyncResult) {
				KrcMotionAsyncResult krcResult =(asyncResult as KrcMotionAsyncResult);
				if (asyncResult == null)
					throw new ArgumentNullException("asyncResult");
				if (krcResult == null)
					throw new ArgumentException("Wrong AsyncResult","asyncResult");

				if (krcResult.command != command)
					throw new ArgumentException("Wrong AsyncResult","asyncResult");

				krcResult.ThrowOnError();
				return krcResult;
			}

			/// <summary>
			/// End may run only once per result: the flag is set before waiting, so a second End
			/// call throws InvalidOperationException even while the first is still blocked.
			/// </summary>
			internal static void CheckEndCommand(Commands command, IAsyncResult asyncResult) {
				KrcMotionAsyncResult krcResult = CheckResult( command, asyncResult);
				if(krcResult.endXXXCalled)
					throw new InvalidOperationException(String.Format("End{0} called multiple!",command.ToString()));

				krcResult.endXXXCalled=true;

				krcResult.WaitForResult();
			}

			internal void WaitForResult() {
				// Blocks only while the move is neither cancelled nor completed, then rethrows any
				// error stored by OnError, which also set the event.
				if(!isCanceled && !((IAsyncResult)this).IsCompleted) {
					waitHandle.WaitOne();
				}
				ThrowOnError();
			}

			/// <summary>
			/// Rearms the result to wait for another completion unless it was cancelled, so a
			/// cancelled result never blocks again.
			/// </summary>
			internal void ResetResult() {
				if(!isCanceled) {
					isCompleted=false;
					waitHandle.Reset();
				}
			}

			/// <summary>
			/// Marks the result finished and cancelled and sets the event, so any thread blocked in
			/// WaitForResult is released.
			/// </summary>
			internal void CancelResult() {
				isCompleted = true;
				isCanceled = true;
				waitHandle.Set();
			}

			#region ICKCallbackMotion Members

			public void OnLin(int nID) {
				SetCompleted();
			}

			public void OnLinRel(int nID) {
				SetCompleted();
			}

			public void OnPtpRel(int nID) {
				SetCompleted();
			}

			public void OnPtp(int nID) {
				SetCompleted();
			}

			#endregion

			internal enum Commands {
				Lin,
				LinRel,
				Ptp,
				PtpRel
			}
		}
		#endregion

		#region SyncMotion
		static private Cross3Krc.ICKSyncMotion _syncMotion;
		/// <summary>
		/// Creates and caches the sync motion service on first use, releasing the factory in
		/// finally; a failure is translated, traced at error level and thrown.
		/// </summary>
		static private Cross3Krc.ICKSyncMotion SyncMotion {
			get {
				if (_syncMotion == null) {
					Cross3Krc.KrcServiceFactory factory=null;
					try {
						factory = new Cross3Krc.KrcServiceFactoryClass();
						_syncMotion = (Cross3Krc.ICKSyncMotion)factory.GetService("WBC_KrcLib.SyncMotion","KrcVariableCommands");
					}
					catch(COMException ex) {
						Exception exRet = ComError.Handling((Cross3Krc.IKSyncError)_syncMotion,ex);
						if(BelneVel.TraceSwitches.General.TraceError) {
							System.Diagnostics.Trace.Fail("VariablesImpl ctor",exRet.Message);
						}
						throw exRet;
					}
					finally {
						if(factory != null && Marshal.IsComObject(factory))
							Marshal.ReleaseComObject(factory);
					}
				}
				return _syncMotion;
			}
		}

		public static void Lin(string position) {
			try {
				SyncMotion.Lin(position);
			}
			catch (COMException ex) {
				throw ComError.Handling((Cross3Krc.IKSyncError)SyncMotion, ex);
			}
		}

		/// <summary>
		/// The result is passed to the service as its callback target, together with the job ID.
		/// The caller's callback runs only after IsCompleted is true and the event is set, so
		/// calling EndLin from inside it does not block.
		/// </summary>
		public static IAsyncResult BeginLin(string position, AsyncCallback callback, object asyncState) {
			KrcMotionAsyncResult result = new KrcMotionAsyncResult( KrcMotionAsyncResult.Commands.Lin, callback, asyncState);
			AsyncMotion.Lin(result, result.jobID, position);
			return result;
		}

		public static void EndLin(IAsyncResult asyncResult) {
			KrcMotionAsyncResult.CheckEndCommand(KrcMotionAsyncResult.Commands.Lin, asyncResult);
		}
			
		public static void LinRel(string position) {
			try {
				SyncMotion.LinRel(position);
			}
			catch (COMException ex) {
				throw ComError.Handling((Cross3Krc.IKSyncError)SyncMotion, ex);
			}
		}

		public static IAsyncResult BeginLinRel(string position, AsyncCallback callback, object asyncState) {
			KrcMotionAsyncResult result = new KrcMotionAsyncResult( KrcMotionAsyncResult.Commands.LinRel, callback, asyncState);
			AsyncMotion.LinRel(result, result.jobID, position);
			return result;
		}

		public static void EndLinRel(IAsyncResult asyncResult) {
			KrcMotionAsyncResult.CheckEndCommand(KrcMotionAsyncResult.Commands.LinRel, asyncResult);
		}

		public static void Ptp(string position) {
			try {
				SyncMotion.Ptp(position);
			}
			catch (COMException ex) {
				throw ComError.Handling((Cross3Krc.IKSyncError)SyncMotion, ex);
			}
		}

		public static IAsyncResult BeginPtp(string position, AsyncCallback callback, object asyncState) {
			KrcMotionAsyncResult result = new KrcMotionAsyncResult( KrcMotionAsyncResult.Commands.Ptp, callback, asyncState);
			AsyncMotion.Ptp(result, result.jobID, position);
			return result;
		}

		public static void EndPtp(IAsyncResult asyncResult) {
			KrcMotionAsyncResult.CheckEndCommand(KrcMotionAsyncResult.Commands.Ptp, asyncResult);
		}

		public static void PtpRel(string position) {
			try {
				SyncMotion.PtpRel(position);
			}
			catch (COMException ex) {
				throw ComError.Handling((Cross3Krc.IKSyncError)SyncMotion, ex);
			}
		}

		public static IAsyncResult BeginPtpRel(string position, AsyncCallback callback, object asyncState) {
			KrcMotionAsyncResult result = new KrcMotionAsyncResult( KrcMotionAsyncResult.Commands.PtpRel, callback, asyncState);
			AsyncMotion.PtpRel(result, result.jobID, position);
			return result;
		}

		public static void EndPtpRel(IAsyncResult asyncResult) {
			KrcMotionAsyncResult.CheckEndCommand(KrcMotionAsyncResult.Commands.PtpRel, asyncResult);
		}


		#endregion
	
	}
}
