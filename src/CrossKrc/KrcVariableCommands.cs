/*
 * Reads, writes and edits controller variables, one at a time or in groups, and subscribes to
 * repeated value notifications. Blocking methods call a cached sync variable service and translate
 * COM failures through ComError.Handling. Begin methods create a result tagged with its command,
 * pass it and its job ID to a cached async service and return it; the End method waits on that
 * result and rethrows any reported error. Overloads that take a path call the service's DP
 * variants, with the path placed before the variable name.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Cross3Krc = PrimaryInterOp.Cross3Krc;

namespace BelneVel.KRCModel.CrossKrc {
	public sealed class KrcVariableCommands {
		private KrcVariableCommands() {
		}

		#region AsyncVar
		private static Cross3Krc.ICKAsyncVar2 _asyncVar2;
		/// <summary>
		/// Created and cached on first use like the sync service, but a COM failure during creation
		/// propagates without translation or tracing; the factory is released either way.
		/// </summary>
		private static Cross3Krc.ICKAsyncVar2 AsyncVar {
			get {
				if (_asyncVar2 == null) {
					Cross3Krc.KrcServiceFactory factory=null;
					try {
						factory = new Cross3Krc.KrcServiceFactoryClass();
						_asyncVar2 = (Cross3Krc.ICKAsyncVar2)factory.GetService("WBC_KrcLib.AsyncVar","KrcVariableCommands");
					} finally {
						if(factory != null && Marshal.IsComObject(factory))
							Marshal.ReleaseComObject(factory);
					}
				}
				return _asyncVar2;
			}
		}

		/// <summary>
		/// One pending variable call. The callback that fires decides what goes into results:
		/// OnShowVar and OnSetInfo store their string as the first element, while OnSetVar,
		/// OnSetMultiVar and OnEditVar leave results unchanged.
		/// </summary>
		class KrcVariableAsyncResult : KrcAsyncResult, Cross3Krc.ICKCallbackVar2 {
			internal readonly Commands command;
			internal bool isCanceled;

			public KrcVariableAsyncResult(Commands command,AsyncCallback ac, object asyncState)
				: base(ac,asyncState) {
				
				this.command = command;
			}

			/// <summary>
			/// Null gives ArgumentNullException. An IAsyncResult not made here, or made for another
			/// command (such as a ShowVar result passed to EndSetVar), gives ArgumentException. A
			/// controller error already recorded is thrown before any waiting.
			/// </summary>
			internal static KrcVariableAsyncResult CheckResult(Commands command,IAsyncResult asyncResult) {
				KrcVariableAsyncResult krcResult =(asyncResult as KrcVariableAsyncResult);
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
			/// The flag is set before the wait, so a second End call on the same result throws
			/// InvalidOperationException instead of waiting again.
			/// </summary>
			internal static void CheckEndCommand(Commands command, IAsyncResult asyncResult) {
				KrcVariableAsyncResult krcResult = CheckResult( command, asyncResult);
				if(krcResult.endXXXCalled)
					throw new InvalidOperationException(String.Format("End{0} called multiple!",command.ToString()));

				krcResult.endXXXCalled=true;

				krcResult.WaitForResult();
			}

			/// <summary>
			/// Skips the wait once the result is cancelled or completed, then rethrows any error
			/// stored by OnError.
			/// </summary>
			internal void WaitForResult() {
				if(!isCanceled && !((IAsyncResult)this).IsCompleted) {
					waitHandle.WaitOne();
				}
				ThrowOnError();
			}

			/// <summary>
			/// Lets one SetInfo result wait for its next notification: completion and the event are
			/// cleared, unless the subscription was cancelled.
			/// </summary>
			internal void ResetResult() {
				if(!isCanceled) {
					isCompleted=false;
					waitHandle.Reset();
				}
			}

			/// <summary>
			/// Completes and flags the result and sets the event, releasing any waiter and making
			/// later waits return at once.
			/// </summary>
			internal void CancelResult() {
				isCompleted = true;
				isCanceled = true;
				waitHandle.Set();
			}

			#region ICKCallbackVar Members

			public void OnEditVar(int nID) {
				SetCompleted();
			}

			public void OnShowMultiVar(int nID, object varVals) {
				string[] values = (string[]) varVals;
				SetCompleted( (object)values );
			}

			public void OnSetInfo(int nID, string bstrVal) {
				SetCompleted( bstrVal );
			}

			public void OnShowVar(int nID, string bstrVal) {
				SetCompleted( bstrVal );
			}

			public void OnSetMultiVar(int nID) {
				SetCompleted();
			}

			public void OnSetVar(int nID) {
				SetCompleted();
			}

			#endregion

			internal enum Commands {
				EditVar,
				SetInfo,
				SetMultiVar,
				SetVar,
				ShowMultiVar,
				ShowVar
			}
		}

		#endregion

		#region SyncVar
		static private Cross3Krc.ICKSyncVar2 _syncVar2;
		/// <summary>
		/// Created once on first use through a factory released in finally; a creation failure is
		/// translated, traced at error level and thrown.
		/// </summary>
		static private Cross3Krc.ICKSyncVar2 SyncVar {
			get {
				if (_syncVar2 == null) {
					Cross3Krc.KrcServiceFactory factory=null;
					try {
						factory = new Cross3Krc.KrcServiceFactoryClass();
						_syncVar2 = (Cross3Krc.ICKSyncVar2)factory.GetService("WBC_KrcLib.SyncVar","KrcVariableCommands");
					}
					catch(COMException ex) {
						Exception exRet = ComError.Handling((Cross3Krc.IKSyncError)_syncVar2,ex);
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
				return _syncVar2;
			}
		}

		public static void EditVar(string name, string value) {
			try {
				SyncVar.EditVar(name,value);
			}
			catch (COMException ex) {
				throw ComError.Handling((Cross3Krc.IKSyncError)SyncVar, ex);
			}
		}

		public static IAsyncResult BeginEditVar(string name, string value, AsyncCallback callback, object asyncState) {
			KrcVariableAsyncResult result = new KrcVariableAsyncResult(KrcVariableAsyncResult.Commands.EditVar,callback,asyncState);
			AsyncVar.EditVar(result,result.jobID,name,value);
			return result;
		}

		public static void EndEditVar(IAsyncResult asyncResult) {
			KrcVariableAsyncResult.CheckEndCommand(KrcVariableAsyncResult.Commands.EditVar,asyncResult);
		}

		/// <summary>
		/// Starts a subscription, not a single call: the same result is read again and again
		/// through GetSetInfoResult, which reopens it after each value, until CancelSetInfo.
		/// </summary>
		public static IAsyncResult StartSetInfo(string variable, int minRecTime, AsyncCallback callback, object asyncState) {
			KrcVariableAsyncResult result = new KrcVariableAsyncResult(KrcVariableAsyncResult.Commands.SetInfo,callback,asyncState);
			AsyncVar.SetInfo(result,result.jobID,variable,minRecTime);
			return result;
		}

		public static IAsyncResult StartSetInfo(string path, string variable, int minRecTime, AsyncCallback callback, object asyncState) {
			KrcVariableAsyncResult result = new KrcVariableAsyncResult(KrcVariableAsyncResult.Commands.SetInfo,callback,asyncState);
			AsyncVar.SetInfoDP(result,result.jobID,path,variable,minRecTime);
			return result;
		}

		/// <summary>
		/// Waits for the next notification and returns its string, then resets the result so the
		/// next call blocks until OnSetInfo fires again. For example, the first call returns the
		/// first reported value and the second call waits for the one after it. If waiting throws,
		/// the result is cancelled first, so later calls no longer block.
		/// </summary>
		public static string GetSetInfoResult(IAsyncResult asyncResult) {
			KrcVariableAsyncResult result = KrcVariableAsyncResult.CheckResult(KrcVariableAsyncResult.Commands.SetInfo,asyncResult);
			try {
				result.WaitForResult();
			}
			catch {
				result.CancelResult();
				throw;
			}
			result.ResetResult();
			return (string) result.results[0];
		}

		/// <summary>
		/// Asks the service to stop the job by its ID, then marks the result cancelled, so blocked
		/// and future GetSetInfoResult calls stop waiting.
		/// </summary>
		public static void CancelSetInfo(IAsyncResult asyncResult) {
			KrcVariableAsyncResult result = KrcVariableAsyncResult.CheckResult(KrcVariableAsyncResult.Commands.SetInfo,asyncResult);
			AsyncVar.Cancel(result.jobID);
			result.CancelResult();
		}

		/// <summary>
		/// Keys and values are copied into parallel arrays paired by index, relying on both
		/// collections enumerating the same underlying table in the same order. StringDictionary
		/// stores keys in lower case, so the names sent are lower case. Only COM failures are
		/// caught; a null dictionary throws NullReferenceException.
		/// </summary>
		public static void SetMultiVar(StringDictionary variables) {
			try {
				string[] keys = new string[variables.Count];
				string[] values = new string[variables.Count];
				variables.Keys.CopyTo(keys,0);
				variables.Values.CopyTo(values,0);
				SyncVar.SetMultiVar(keys,values);
			}
			catch (COMException ex) {
				throw ComError.Handling((Cross3Krc.IKSyncError)SyncVar, ex);
			}
		}

		/// <summary>
		/// Builds the arrays as SetMultiVar does, then hands them to the async service with the
		/// result and its job ID; EndSetMultiVar waits for OnSetMultiVar or OnError.
		/// </summary>
		public static IAsyncResult BeginSetMultiVar(StringDictionary variables, AsyncCallback callback, object asyncState) {
			KrcVariableAsyncResult result = new KrcVariableAsyncResult(KrcVariableAsyncResult.Commands.SetMultiVar,callback,asyncState);
			string[] keys = new string[variables.Count];
			string[] values = new string[variables.Count];
			variables.Keys.CopyTo(keys,0);
			variables.Values.CopyTo(values,0);
			AsyncVar.SetMultiVar(result,result.jobID,keys,values);
			return result;
		}

		public static void EndSetMultiVar(IAsyncResult asyncResult) {
			KrcVariableAsyncResult.CheckEndCommand(KrcVariableAsyncResult.Commands.SetMultiVar,asyncResult);
		}

		/// <summary>
		/// The service returns a plain object that is cast to a string array, so a value of any
		/// other type gives InvalidCastException.
		/// </summary>
		public static string[] ShowMultiVar(string[] variables) {
			try {
				return (string[])SyncVar.ShowMultiVar(variables);
			}
			catch (COMException ex) {
				throw ComError.Handling((Cross3Krc.IKSyncError)SyncVar, ex);
			}
		}

		public static IAsyncResult BeginShowMultiVar(string[] variables, AsyncCallback callback, object asyncState) {
			KrcVariableAsyncResult result = new KrcVariableAsyncResult(KrcVariableAsyncResult.Commands.ShowMultiVar,callback,asyncState);
			AsyncVar.ShowMultiVar(result,result.jobID,variables);
			return result;
		}

		public static string[] EndShowMultiVar(IAsyncResult asyncResult) {
			KrcVariableAsyncResult.CheckEndCommand(KrcVariableAsyncResult.Commands.ShowMultiVar,asyncResult);
			return (string[])((KrcVariableAsyncResult)asyncResult).results[0];
		}

		public static void SetVar(string variable, string value) {
			try {
				SyncVar.SetVar(variable,value);
			}
			catch (COMException ex) {
				throw ComError.Handling((Cross3Krc.IKSyncError)SyncVar, ex);
			}
		}

		public static void SetVar(string path, string variable, string value) {
			try {
				SyncVar.SetVarDP(path,variable,value);
			}
			catch (COMException ex) {
				throw ComError.Handling((Cross3Krc.IKSyncError)SyncVar, ex);
			}
		}

		public static IAsyncResult BeginSetVar(string variable, string value, AsyncCallback callback, object asyncState) {
			KrcVariableAsyncResult result = new KrcVariableAsyncResult(KrcVariableAsyncResult.Commands.SetVar,callback,asyncState);
			AsyncVar.SetVar(result,result.jobID,variable,value);
			return result;
		}

		public static IAsyncResult BeginSetVar(string path, string variable, string value, AsyncCallback callback, object asyncState) {
			KrcVariableAsyncResult result = new KrcVariableAsyncResult(KrcVariableAsyncResult.Commands.SetVar,callback,asyncState);
			AsyncVar.SetVarDP(result,result.jobID,path,variable,value);
			return result;
		}

		public static void EndSetVar(IAsyncResult asyncResult) {
			KrcVariableAsyncResult.CheckEndCommand(KrcVariableAsyncResult.Commands.SetVar,asyncResult);
		}

		public static string ShowVar(string variable) {
			try {
				return SyncVar.ShowVar(variable);
			}
			catch (COMException ex) {
				throw ComError.Handling((Cross3Krc.IKSyncError)SyncVar, ex);
			}
		}

		public static string ShowVar(string path, string variable) {
			try {
				return SyncVar.ShowVarDP(path, variable);
			}
			catch (COMException ex) {
				throw ComError.Handling((Cross3Krc.IKSyncError)SyncVar, ex);
			}
		}

		public static IAsyncResult BeginShowVar(string variable, AsyncCallback callback, object asyncState) {
			KrcVariableAsyncResult result = new KrcVariableAsyncResult(KrcVariableAsyncResult.Commands.ShowVar,callback,asyncState);
			AsyncVar.ShowVar(result,result.jobID,variable);
			return result;
		}

		public static IAsyncResult BeginShowVar(string path, string variable, AsyncCallback callback, object asyncState) {
			KrcVariableAsyncResult result = new KrcVariableAsyncResult(KrcVariableAsyncResult.Commands.ShowVar,callback,asyncState);
			AsyncVar.ShowVarDP(result,result.jobID,path,variable);
			return result;
		}

		/// <summary>
		/// Waits for OnShowVar or OnError, then returns the string OnShowVar stored as the first
		/// result.
		/// </summary>
		public static string EndShowVar(IAsyncResult asyncResult) {
			KrcVariableAsyncResult.CheckEndCommand(KrcVariableAsyncResult.Commands.ShowVar,asyncResult);
			return (string)((KrcVariableAsyncResult)asyncResult).results[0];
		}
		#endregion
	}
}
