/*
 * Receives messages and dialogs pushed by the message service through COM callbacks and
 * republishes them as .NET events. InitMessagesAdvise registers this object with a lazily created
 * advise service. Each incoming record is wrapped, flagged as a consumer proxy and routed by its
 * type to one of the Add events. Withdrawable messages are kept by handle so OnSubMessage can mark
 * them removed and raise SubMessage. A withdrawal that arrives before its message is parked and
 * cancels that message when it arrives.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;
using BelneVel.KRCModel;


namespace BelneVel.KRCModel.Messages
{
	/// <summary>
	/// Summary description for KRCMessageConsumer.
	/// </summary>
	internal class KRCMessageConsumer : PrimaryInterOp.Cross3Krc.ICKConsumeMessage, PrimaryInterOp.Cross3Krc.IKCallbackError, IDisposable
	{
		public KRCMessageConsumer()
		{
			if (TraceSwitches.General.TraceVerbose)
			{
				Trace.WriteLine("KRCMessageConsumer()");
			}
		}

		internal event MessageEventHandler AddEventMsg;
		internal event MessageEventHandler AddInfoMsg;
		internal event MessageEventHandler AddStateMsg;
		internal event MessageEventHandler AddQuittMsg;
		internal event MessageEventHandler AddDialog;
		internal event MessageEventHandler SubMessage;

		/// <summary>
		/// Handle to message for State, Quit and dialog-type messages not yet withdrawn;
		/// OnAddMessageIntern fills it and OnSubMessage empties it.
		/// </summary>
		private Hashtable messageTable = Hashtable.Synchronized(new Hashtable());
		/// <summary>
		/// Handles withdrawn before their message arrived, stored as both key and value. An entry
		/// is removed only when a message with that handle is added.
		/// </summary>
		private Hashtable pendingSubTable = Hashtable. Synchronized(new Hashtable());

		#region IDisposable Members
		/// <summary>
		/// Acts only when the advise service exists and is not yet disposed, and Unadvise errors
		/// are ignored so release still happens. If the service was never created, disposed stays
		/// false, so AdviseMessage can still create one later.
		/// </summary>
		public void Dispose()
		{
			lock (this)
			{
				if ((adviseMessage != null) && (! disposed))
				{
					disposed = true;

					if (currentAdviseFilter != 0)
					{
						try
						{
							adviseMessage.Unadvise ();
						}
						catch
						{
						}
						currentAdviseFilter = 0;
					}

					if (Marshal.IsComObject(adviseMessage))
						Marshal.ReleaseComObject(adviseMessage);
					adviseMessage = null;
				}
			}
		}
		#endregion

		#region KRCMessageConsumer
		/// <summary>
		/// Re-registers only when the filter changes. CreateMsgFilter returns a fixed value, so the
		/// first call advises and later calls change nothing. The new registration goes through
		/// AdviseMessage, which creates the service on first use.
		/// </summary>
		internal void InitMessagesAdvise()
		{
			int newAdviseFilter;

			lock (this)
			{
				// if not anymore exists, nothing do
				if (disposed)
				{
					return;
				}

				// create new advise filter
				newAdviseFilter = CreateMsgFilter();

				// remove last filter when filter definition has changed
				if (currentAdviseFilter != newAdviseFilter)
				{
					// remove last advise filter
					if ((currentAdviseFilter != 0) && 
						(adviseMessage != null))
					{
						adviseMessage.Unadvise();
					}
					// check if new advise filter exists
					currentAdviseFilter = newAdviseFilter;
					if (currentAdviseFilter != 0)
					{
						// set new consumer advise filter
						AdviseMessage.Advise(this, currentAdviseFilter);
					}
				}
			}
		}
		#endregion
		
		#region private methods and properties

		private int CreateMsgFilter()
		{
			int tkMsgFilter = 4407;
			return tkMsgFilter;
		}
		
		/// <summary>
		/// The wrapper's hash code is the call ID and its handle picks the message. A COM failure
		/// is turned into the exception built by ComError.Handling, traced and rethrown.
		/// </summary>
		internal void Confirm(MessageData message)
		{
			try
			{
				((PrimaryInterOp.Cross3Krc.IKAsyncError)AdviseMessage).Confirm (this, 
										message.GetHashCode(), 
										message.Handle);
			}
			catch (COMException comEx)
			{
				Exception ex = ComError.Handling((PrimaryInterOp.Cross3Krc.IKSyncError)AdviseMessage, comEx);

				if (TraceSwitches.General.TraceWarning)
				{
					Trace.Fail("KRCMessageSender Confirm", ex.Message);
				}

				throw ex;
			}
		}

		internal void ConfirmAll()
		{
			try
			{
				((PrimaryInterOp.Cross3Krc.IKAsyncError)AdviseMessage).Confirm (this, 0, 0);
			}
			catch (COMException comEx)
			{
				Exception ex = ComError.Handling((PrimaryInterOp.Cross3Krc.IKSyncError)AdviseMessage, comEx);

				if (TraceSwitches.General.TraceWarning)
				{
					Trace.Fail("KRCMessageSender ConfirmAll", ex.Message);
				}

				throw ex;
			}
		}

		/// <summary>
		/// In an unchecked context the answer is cut to 16 bits, so 70000 would be sent as 4464;
		/// COM errors are not converted here.
		/// </summary>
		internal void AnswerDialog(DialogDataImpl dialog, int answer)
		{
			((PrimaryInterOp.Cross3Krc.IKAsyncError)AdviseMessage).Answer (this, 
									dialog.GetHashCode(), 
									dialog.Handle,
									(short)answer);
		}
		#endregion

		#region IKCallbackError Members
		void PrimaryInterOp.Cross3Krc.IKCallbackError.OnDialog(int nID, ref PrimaryInterOp.Cross3Krc.TKDialog pDialogData)
		{}

		/// <summary>
		/// Error records take the same path as added messages. Any failure is traced and swallowed,
		/// so no exception reaches the COM caller.
		/// </summary>
		void PrimaryInterOp.Cross3Krc.IKCallbackError.OnError(int nID, ref PrimaryInterOp.Cross3Krc.TKMessage pErrorData)
		{
			lock (this)
			{
				MessageDataImpl msgd;
				
				try
				{
					msgd = new MessageDataImpl(pErrorData);
					msgd.isConsumerProxy = true;

					OnAddMessageIntern(msgd);
				}
				catch (Exception ex)
				{
					if (TraceSwitches.General.TraceError)
					{
						Trace.Fail("KRCMessageConsumer IKCallbackError.OnError: ", ex.Message);
					}				
				}
			}
		}
		#endregion

		
		#region ICKConsumeMessage Members
		void PrimaryInterOp.Cross3Krc.ICKConsumeMessage.OnAddDialog(ref PrimaryInterOp.Cross3Krc.TKDialog dialog)
		{
			lock (this)
			{
				DialogDataImpl msgd;

				try
				{
					msgd = new DialogDataImpl(dialog);
					msgd.isConsumerProxy = true;
					
					OnAddMessageIntern(msgd);
				}
				catch (Exception ex)
				{
					if (TraceSwitches.General.TraceError)
					{
						Trace.Fail("KRCMessageConsumer OnAddDialog: ", ex.Message);
					}				
				}
			}
		}

		void PrimaryInterOp.Cross3Krc.ICKConsumeMessage.OnAddMessage(ref PrimaryInterOp.Cross3Krc.TKMessage message)
		{
			lock (this)
			{
				MessageDataImpl msgd;
				
				try
				{
					msgd = new MessageDataImpl(message);
					msgd.isConsumerProxy = true;
					
					OnAddMessageIntern(msgd);
				}
				catch (Exception ex)
				{
					if (TraceSwitches.General.TraceError)
					{
						Trace.Fail("KRCMessageConsumer OnAddMessage: ", ex.Message);
					}				
				}
			}
		}

		/// <summary>
		/// An unknown handle goes to pendingSubTable. That includes Event and Info handles, which
		/// are never stored, and such an entry stays there until a message with that handle is
		/// added.
		/// </summary>
		void PrimaryInterOp.Cross3Krc.ICKConsumeMessage.OnSubMessage(int messageHandle)
		{
			lock (this)
			{
				MessageData msgd;
				
				try
				{
					if (messageTable.Contains(messageHandle))
					{
						msgd = (MessageData) messageTable[messageHandle];
						messageTable.Remove (messageHandle);

						if (msgd is MessageDataImpl)
						{
							((MessageDataImpl)msgd).SetRemoved();
						}
						else if (msgd is DialogDataImpl)
						{
							((DialogDataImpl)msgd).SetRemoved();
						}

						SyncronizeCallback.Invoke (this, SubMessage, 
													new MessageEventArgs(msgd, MessageEventTypes.Remove)
												  );
					}
					else
					{
						// message auf pending setzen
						pendingSubTable[messageHandle] = messageHandle;
					}
				}
				catch (Exception ex)
				{
					if (TraceSwitches.General.TraceError)
					{
						Trace.Fail("KRCMessageConsumer ICKConsumeMessage.OnSubMessage", ex.Message);
					}				
				}
			}
		}
	#endregion

    #region event firing

    private void OnAddMessageIntern(MessageData msgd)
    {
		// when subscribe is called before advise for this message, 
		// the message is set to pending and sub message
		// are not raised. This happens in context to dialogs.
		if (pendingSubTable.Contains(msgd.Handle))
		{
			pendingSubTable.Remove (msgd.Handle);
			return;
		}

		// Event and Info messages are only announced. The other known types are also stored so a
		// later withdrawal finds them. Hashtable.Add throws on a duplicate handle, which skips the
		// event, and the calling callback traces it.
		switch (msgd.Type)
		{
			case MessageData.MessageTypes.Event:
				SyncronizeCallback.Invoke (this, AddEventMsg,
											new MessageEventArgs(msgd, MessageEventTypes.Add));
				break;
			case MessageData.MessageTypes.Info:
				SyncronizeCallback.Invoke (this, AddInfoMsg,
											new MessageEventArgs(msgd, MessageEventTypes.Add));
				break;
			case MessageData.MessageTypes.State:
				messageTable.Add (msgd.Handle, msgd);
				SyncronizeCallback.Invoke (this, AddStateMsg,
											new MessageEventArgs(msgd, MessageEventTypes.Add));
				break;
			case MessageData.MessageTypes.Quit:
				messageTable.Add (msgd.Handle, msgd);
				SyncronizeCallback.Invoke (this, AddQuittMsg,
											new MessageEventArgs(msgd, MessageEventTypes.Add));
				break;
			case MessageData.MessageTypes.IOSystemMessage:
			case MessageData.MessageTypes.DialogUserQuestion:
				messageTable.Add (msgd.Handle, msgd);
				SyncronizeCallback.Invoke (this, AddDialog,
											new MessageEventArgs(msgd, MessageEventTypes.Add));
				break;
			default:
				if (TraceSwitches.General.TraceError)
				{
					Trace.WriteLine("KRCMessageConsumer OnAddMessageIntern: Unkown Message Type");
				}
				break;
		}
    }        
	#endregion
  
  
	#region members
	bool disposed;

	private PrimaryInterOp.Cross3Krc.ICKAdviseMessage adviseMessage;
	private int currentAdviseFilter;

	/// <summary>
	/// Built once through the service factory under this class's name, and the factory is released
	/// at once. After Dispose, or when creation fails and is traced, null is returned.
	/// </summary>
	private PrimaryInterOp.Cross3Krc.ICKAdviseMessage AdviseMessage
	{
		get
		{
			try
			{
				if ((adviseMessage == null) && (! disposed))
				{
					// create AdviseMessage direct
					if (TraceSwitches.General.TraceVerbose)
					{
						Trace.WriteLine("KRCMessageConsumer AdviseMessage Create Enter");
					}

					PrimaryInterOp.Cross3Krc.IKServiceFactory factory = new PrimaryInterOp.Cross3Krc.KrcServiceFactoryClass();

					adviseMessage  = (PrimaryInterOp.Cross3Krc.ICKAdviseMessage) 
										factory.GetService ("WBC_KrcLib.AdviseMessage",
															this.GetType().Name);

					// release factory COM object
					if (Marshal.IsComObject(factory))
						Marshal.ReleaseComObject(factory);

					if (TraceSwitches.General.TraceVerbose)
					{
						Trace.WriteLine("KRCMessageConsumer AdviseMessage Create Leave");
					}
				}
			}
			catch (Exception ex)
			{
				if (TraceSwitches.General.TraceError)
				{
					Trace.Fail("KRCMessageConsumer AdviseMessage: ", ex.Message);
				}
			}

			return adviseMessage;
		}
	}
	#endregion

  

	}
}
