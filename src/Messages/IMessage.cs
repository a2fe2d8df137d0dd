/*
 * Declares sending messages and dialogs: CreateMessage or CreateDialog builds the data, Add hands
 * it over and returns a MessageData, and Consumer lets a caller subscribe by a type filter to add,
 * remove, confirm and answer events. MessageData and DialogData are the abstract read-only shapes,
 * with Confirm, Remove and Answer acting on one message.
 */
using System;

namespace BelneVel.KRCModel.Messages
{
	/// <summary>
	/// Meldungen und Dialoge an die Steuerung senden.
	/// </summary>
	public interface IMessage
	{
		IMessageConsumer Consumer { get; }

		MessageData Add(MessageData message);

		MessageData CreateMessage(MessageData.MessageTypes msgtype, string source, int messageNo,
			string dBModuleName, string dBMessage, string[] parameter, bool[] dbParameter, DateTime time);

		/// <summary>
		/// Through params the example calls this with no parameters at all, so parameter arrives as
		/// an empty array, not null.
		/// </summary>
		MessageData CreateMessage(MessageData.MessageTypes msgtype, string source, int messageNo,
			string dBModuleName, string dBMessage, params string[] parameter);

		DialogData CreateDialog(MessageData.MessageTypes msgtype, string source, int messageNo,
			string dBModuleName, string dBMessage, string[] answers, bool[] dbAnswers,
			string[] parameter, bool[] dbParameter, DateTime time);

		DialogData CreateDialog(string source, int messageNo, string dBModuleName, string dBMessage,
			params string[] answers);
	}

	/// <summary>
	/// Meldungen der Steuerung empfangen.
	/// </summary>
	public interface IMessageConsumer
	{
		void ConfirmAll();
		/// <summary>
		/// MessageTypes is a [Flags] enum, so several types combine into one filter, e.g. Quitt |
		/// Dialog is 4 | 16 = 20.
		/// </summary>
		void Advise(MessageData.MessageTypes typeFilter, MessageEventHandler messageHandler);
		/// <summary>
		/// Unadvise is keyed by the handler alone, not by the filter it was advised with.
		/// </summary>
		void Unadvise(MessageEventHandler messageHandler);
	}

	public delegate void MessageEventHandler(object sender, MessageEventArgs e);

	public enum MessageEventTypes
	{
		Add,
		Remove,
		Removed,
		Confirm,
		Answer
	}

	public class MessageEventArgs : EventArgs
	{
		private MessageData message;
		private MessageEventTypes eventType;

		public MessageEventArgs(MessageData message, MessageEventTypes eventType)
		{
			this.message = message;
			this.eventType = eventType;
		}

		public MessageData Message
		{
			get { return message; }
		}

		public MessageEventTypes EventType
		{
			get { return eventType; }
		}
	}

	/// <summary>
	/// Eine Meldung der Steuerung.
	/// </summary>
	public abstract class MessageData
	{
		/// <summary>
		/// Each base value is a separate bit; the last four names are aliases, so Info and
		/// Information compare equal and ToString may give either name.
		/// </summary>
		[Flags]
		public enum MessageTypes
		{
			Event = 1,
			Info = 2,
			Quitt = 4,
			State = 8,
			Dialog = 16,
			Wait = 32,
			Message = 64,
			Information = Info,
			Quit = Quitt,
			DialogUserQuestion = Dialog,
			IOSystemMessage = Wait
		}

		public abstract bool IsConsumerProxy { get; }
		public abstract void Confirm();
		public abstract void Remove();

		public abstract MessageTypes Type { get; }
		public abstract int Handle { get; }
		public abstract DateTime DateTime { get; }
		public abstract int Bias { get; }
		public abstract bool IsSourceDB { get; }
		public abstract string Source { get; }
		public abstract int MessageNo { get; }
		public abstract string DBModuleName { get; }
		public abstract string DBMessage { get; }
		public abstract bool[] AreParamsDB { get; }
		public abstract string[] Parameter { get; }

		public abstract event MessageEventHandler Confirmed;
		public abstract event MessageEventHandler Removed;
	}

	/// <summary>
	/// Ein Dialog der Steuerung, der mit einer der Antworten beantwortet wird.
	/// </summary>
	public abstract class DialogData : MessageData
	{
		public abstract bool[] AreAnswersDB { get; }
		public abstract string[] Answers { get; }

		public abstract event MessageEventHandler Answered;
		public abstract int Answer { get; set; }
		public abstract bool IsAnswered { get; }
		public abstract bool CanAnswer { get; }
	}
}
