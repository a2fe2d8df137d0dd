/*
 * Sends messages and dialogs to the message service and follows them until they are confirmed,
 * answered or withdrawn. Add hands a record to a lazily created service and keeps the returned
 * handle. Records that need a response are tracked in sendMessageTable. OnConfirm and OnAnswer
 * look them up there, withdraw them through RemoveIntern and mark the wrapper. After Dispose, Add
 * returns null and removal and the callbacks do nothing.
 */
using System;
using BelneVel.KRCModel;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;


namespace BelneVel.KRCModel.Messages
{
	/// <summary>
	/// Summary description for KRCMessageSender.
	/// </summary>
	public class KRCMessageSender: PrimaryInterOp.Cross3Krc.ICKCallbackMessage, PrimaryInterOp.Cross3Krc.IKCallbackError, IDisposable
	{
		public KRCMessageSender()
		{
			if (TraceSwitches.General.TraceVerbose)
			{
				Trace.WriteLine("KRCMessageSender()");
			}
		}
		#region IDisposable
		/// <summary>
		/// Releases the service and sets disposed, after which AsyncMessage no longer creates a new
		/// one.
		/// </summary>
		public void Dispose()
		{
			lock (this)
			{
				if (asyncMessage != null)
				{
					if (Marshal.IsComObject(asyncMessage))
						Marshal.ReleaseComObject(asyncMessage);
					asyncMessage = null;
				}

				disposed = true;
			}
		}
		#endregion

		#region KRCSendMessage
		/// <summary>
		/// The wrapper's hash code is the call ID. A failure is traced and swallowed, leaving the
		/// handle unchanged. Only a nonzero handle is tracked, and Event and Info messages never
		/// are, so they cannot be confirmed or removed here.
		/// </summary>
		internal MessageData Add(MessageDataImpl message)
		{
			lock (this)
			{
				if (disposed)
					return null;

				try
				{
					message.tkMsg.nMessageHandle = AsyncMessage.AddMessage (this, 
																			message.GetHashCode(), 
																			ref message.tkMsg);
				}
				catch (Exception ex)
				{
					if (TraceSwitches.General.TraceError)
					{
						Trace.Fail("KRCMessageSender Add", ex.Message);
					}				
				}

				if (message.tkMsg.nMessageHandle != 0)
				{
					if ((message.Type != MessageData.MessageTypes.Event) &&
						(message.Type != MessageData.MessageTypes.Info))
					{
						sendMessageTable.Add (message.tkMsg.nMessageHandle, message);
					}
				}

				return message;
			}
		}

		/// <summary>
		/// Every dialog the service accepts is tracked, whatever handle comes back. COM errors are
		/// converted by ComError.Handling and rethrown, while other errors are traced and the
		/// dialog is returned as is.
		/// </summary>
		internal DialogData Add(DialogDataImpl dialog)
		{
			lock (this)
			{
				if (disposed)
					return null;

				try
				{
					dialog.tkDialog.nMessageHandle = AsyncMessage.AddDialog (this, 
																			dialog.GetHashCode(), 
																			ref dialog.tkDialog);

					sendMessageTable.Add (dialog.tkDialog.nMessageHandle, dialog);
				}
				catch (COMException comEx)
				{
					Exception ex = ComError.Handling((PrimaryInterOp.Cross3Krc.IKSyncError)AsyncMessage, comEx);			

					if (TraceSwitches.General.TraceError)
					{
						Trace.Fail("KRCMessageSender Add", ex.Message);
					}				

					throw ex;
				}
				catch (Exception ex)
				{
					if (TraceSwitches.General.TraceError)
					{
						Trace.Fail("KRCMessageSender Add", ex.Message);
					}				
				}

	            return dialog;
			}
		}

		internal void Remove(MessageData message)
		{
			lock (this)
			{
				RemoveIntern(message);
			}
		}
		#endregion

		#region IKCallbackError interface
		void PrimaryInterOp.Cross3Krc.IKCallbackError.OnDialog (int nID, ref PrimaryInterOp.Cross3Krc.TKDialog pDialogData)
		{}

		void PrimaryInterOp.Cross3Krc.IKCallbackError.OnError(int nID, ref PrimaryInterOp.Cross3Krc.TKMessage pErrorData)
		{}
		#endregion

		#region ICKCallbackMessage Members

		/// <summary>
		/// RemoveIntern withdraws the dialog at the service before the wrapper is marked answered;
		/// unknown handles are ignored.
		/// </summary>
		void PrimaryInterOp.Cross3Krc.ICKCallbackMessage.OnAnswer(int nID, int nMessageHandle, short nAnswer)
		{
			lock (this)
			{
				DialogDataImpl msgd;
				
				if (disposed) return;

				try
				{
					if ((sendMessageTable != null) &&
						sendMessageTable.Contains(nMessageHandle))
					{
						msgd = (DialogDataImpl) sendMessageTable[nMessageHandle];
					
						RemoveIntern(msgd);	// answer also confirms
						msgd.SetAnswered(nAnswer);
					}
				}
				catch (Exception ex)
				{
					if (TraceSwitches.General.TraceError)
					{
						Trace.Fail("KRCMessageSender ICKCallbackMessage.OnAnswer", ex.Message);
					}				
				}
			}
		}

		/// <summary>
		/// Handles not in the table, such as those of Event and Info messages, are ignored.
		/// </summary>
		void PrimaryInterOp.Cross3Krc.ICKCallbackMessage.OnConfirm(int nID, int nMessageHandle)
		{
			lock (this)
			{
				MessageDataImpl msgd;
				
				if (disposed) return;

				try
				{
					if ((sendMessageTable != null) &&
						sendMessageTable.Contains(nMessageHandle))
					{
						msgd = (MessageDataImpl) sendMessageTable[nMessageHandle];

						RemoveIntern(msgd);
						msgd.SetConfirmed();
					}
				}
				catch (Exception ex)
				{
					if (TraceSwitches.General.TraceError)
					{
						Trace.Fail("KRCMessageSender ICKCallbackMessage.OnConfirm", ex.Message);
					}				
				}
			}
		}

		#endregion

		/// <summary>
		/// The entry is removed before the service call. So even if SubMessage fails, the message
		/// is no longer tracked and a second Remove does not call the service again. Failures are
		/// traced, not thrown.
		/// </summary>
		private void RemoveIntern (MessageData message)
		{
			if (disposed) return;

            // cause the user has access to this adapter remove directly without
            // check is because other the is no more message validly (Valid)
            if (sendMessageTable.Contains(message.Handle))
            {
                try
                {
                    sendMessageTable.Remove(message.Handle);
                    AsyncMessage.SubMessage(this,
                        message.GetHashCode(),
                        message.Handle);
                }
                catch (COMException comEx)
                {
                    Exception ex = ComError.Handling((PrimaryInterOp.Cross3Krc.IKSyncError)AsyncMessage, comEx);

                    if (TraceSwitches.General.TraceError)
                    {
                        Trace.Fail("KRCMessageSender Remove", ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    if (TraceSwitches.General.TraceError)
                    {
                        Trace.Fail("KRCMessageSender Remove", ex.Message);
                    }
                }
            }
		}

		#region members
		private PrimaryInterOp.Cross3Krc.ICKAsyncMessage asyncMessage;
		private Hashtable sendMessageTable = Hashtable.Synchronized(new Hashtable());
		private bool disposed = false;

		/// <summary>
		/// Built on first use through the service factory under this class's name. On failure, or
		/// after Dispose, null is returned.
		/// </summary>
		private PrimaryInterOp.Cross3Krc.ICKAsyncMessage AsyncMessage
		{
			get
			{
				try
				{
					if ((asyncMessage == null) && (! disposed))
					{
						PrimaryInterOp.Cross3Krc.IKServiceFactory  factory = new PrimaryInterOp.Cross3Krc.KrcServiceFactoryClass();
					
						asyncMessage = (PrimaryInterOp.Cross3Krc.ICKAsyncMessage) 
										factory.GetService ("WBC_KrcLib.AsyncMessage",
															this.GetType().Name);

						// release factory COM object
						if (Marshal.IsComObject(factory))
							Marshal.ReleaseComObject(factory);
					}
				}
				catch (Exception ex)
				{
					if (TraceSwitches.General.TraceError)
					{
						Trace.Fail("KRCMessageSender AsyncMessage", ex.Message);
					}
				}

				return asyncMessage;
			}
		}
		#endregion
	}
}
