/*
 * Holds the shared state of one pending asynchronous controller call. The service reports success
 * or an error through callbacks on this object. Completion then sets the flag, releases any waiter
 * on the event and runs the caller's callback, in that order. A reported error is stored and
 * rethrown only when the caller collects the result.
 */
using System;
using System.Threading;
using Cross3Krc = PrimaryInterOp.Cross3Krc;
using BelneVel.KRCModel.Messages; 

namespace BelneVel.KRCModel.CrossKrc {
	internal abstract class KrcAsyncResult : IAsyncResult, Cross3Krc.IKCallbackError {
		protected bool endXXXCalled;
		private KRCException exception;
		private AsyncCallback userCallback;
		internal object[] results;
		private object asyncState;
		protected bool isCompleted;
		protected ManualResetEvent waitHandle = new ManualResetEvent(false);

		/// <summary>
		/// Job ID sent with each request and used for cancellation; the unchecked cast keeps only
		/// the low 32 bits of the current tick count.
		/// </summary>
		internal int jobID = (int)DateTime.Now.Ticks;

		protected KrcAsyncResult(AsyncCallback userCallback, object asyncState) {
			this.userCallback = userCallback;
			this.asyncState = asyncState;
		}

		protected void CallUserCallback() {
			if(userCallback != null)
				userCallback(this);
		}

		/// <summary>
		/// Callback values are kept in order; a single string arrives as a one-element array and is
		/// read back as results[0].
		/// </summary>
		protected void SetCompleted(params object[] results) {
			this.results = results;
			SetCompleted();
		}

		protected void SetCompleted() {
			isCompleted = true;
			waitHandle.Set();
			CallUserCallback();
		}

		internal void ThrowOnError() {
			if(exception != null) {
				throw exception;
			}
		}

		object IAsyncResult.AsyncState {
			get {
				return asyncState;
			}
		}

		bool IAsyncResult.CompletedSynchronously {
			get {
				return false;
			}
		}

		WaitHandle IAsyncResult.AsyncWaitHandle {
			get {
				return waitHandle;
			}
		}

		bool IAsyncResult.IsCompleted {
			get {
				return isCompleted;
			}
		}

		#region ICKCallbackError Members

		public void OnError(int nID,ref Cross3Krc.TKMessage pErrorData) {
			exception = new KRCException( new MessageDataImpl(pErrorData) );
			SetCompleted();
		}

		public void OnDialog(int nID, ref Cross3Krc.TKDialog pDialogData) {
		}
		#endregion
	}
}
