/*
 * Sends messages through IMessage.Add and checks that they reach the handlers advised on the
 * consumer for their types. A handler gets an Add event whose message is a consumer proxy with the
 * sent message's handle and data. Confirming, answering or removing a message raises Confirmed,
 * Answered or Removed on the objects involved and a Remove at the advised handler. Each handler
 * feeds a Heard queue that Next takes from with a five-second wait, so tests don't depend on when
 * an event arrives. Dispose clears the model's invoker, then disposes the model.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using BelneVel.KRCModel.Messages;
using Xunit;
using MessageTypes = BelneVel.KRCModel.Messages.MessageData.MessageTypes;

namespace BelneVel.KRCModel.Tests
{
	[Collection("KRC")]
	public class MessageTests : IDisposable
	{
		private readonly KRCModelImpl model = new KRCModelImpl(null);
		private readonly IMessage messages;

		public MessageTests()
		{
			messages = ((IKRCModel)model).Messages;
		}

		public void Dispose()
		{
			model.SetSynchronizeInvoke(null);
			model.Dispose();
		}

		/// <summary>
		/// Keeps the events a handler hears, for the test to take one by one as they come.
		/// </summary>
		private class Heard
		{
			/// <summary>
			/// BlockingCollection lets Handler add while Next blocks in TryTake.
			/// </summary>
			public readonly BlockingCollection<MessageEventArgs> Events = new BlockingCollection<MessageEventArgs>();

			public void Handler(object sender, MessageEventArgs e)
			{
				Events.Add(e);
			}

			public MessageEventArgs Next()
			{
				MessageEventArgs e;
				// Fails after 5000 ms instead of hanging when an expected event never comes.
				Assert.True(Events.TryTake(out e, 5000), "no event came");
				return e;
			}
		}

		private MessageData Send(MessageTypes type, params string[] parameters)
		{
			// Source, number, module and text are fixed, so messages differ only in type and
			// parameters; the message Add returns is handed back.
			return messages.Add(messages.CreateMessage(type, "Test", 17, "Module", "Text", parameters));
		}

		[Fact]
		public void SentMessageIsReceivedAndConfirmed()
		{
			Heard received = new Heard(), confirmed = new Heard(), removed = new Heard();
			// One Advise covers several types when their flags are OR-ed.
			messages.Consumer.Advise(MessageTypes.Quitt | MessageTypes.Dialog, received.Handler);
			MessageData sent = messages.CreateMessage(MessageTypes.Quitt, "Test", 17, "Module", "Text", "p1", "p2");
			sent.Confirmed += confirmed.Handler;
			messages.Add(sent);

			MessageEventArgs add = received.Next();
			Assert.Equal(MessageEventTypes.Add, add.EventType);
			MessageData message = add.Message;
			// The consumer gets a proxy, not the sent object, with the same handle and data.
			Assert.True(message.IsConsumerProxy);
			Assert.Equal(sent.Handle, message.Handle);
			Assert.Equal(MessageTypes.Quitt, message.Type);
			Assert.Equal("Test", message.Source);
			Assert.Equal(17, message.MessageNo);
			Assert.Equal("Module", message.DBModuleName);
			Assert.Equal("Text", message.DBMessage);
			Assert.Equal(new[] { "p1", "p2" }, message.Parameter);

			message.Removed += removed.Handler;
			// Confirming the proxy raises Confirmed with the sender's object, Removed on the proxy
			// and a Remove at the advised handler that carries the proxy.
			message.Confirm();
			Assert.Same(sent, confirmed.Next().Message);
			Assert.Equal(MessageEventTypes.Removed, removed.Next().EventType);
			MessageEventArgs sub = received.Next();
			Assert.Equal(MessageEventTypes.Remove, sub.EventType);
			Assert.Same(message, sub.Message);
		}

		[Fact]
		public void MessagesReachTheHandlersAdvisedForTheirType()
		{
			Heard events = new Heard(), infos = new Heard(), quitts = new Heard();
			messages.Consumer.Advise(MessageTypes.Event, events.Handler);
			messages.Consumer.Advise(MessageTypes.Information, infos.Handler);
			messages.Consumer.Advise(MessageTypes.Quitt, quitts.Handler);
			// The handler advised for Information receives the message sent as Info.
			Send(MessageTypes.Event);
			Send(MessageTypes.Info);
			MessageData quitt = Send(MessageTypes.Quitt);

			Assert.Equal(MessageTypes.Quitt, quitts.Next().Message.Type);
			Assert.Equal(MessageTypes.Event, events.Next().Message.Type);
			Assert.Equal(MessageTypes.Info, infos.Next().Message.Type);
			quitt.Remove();
			Assert.Equal(MessageEventTypes.Remove, quitts.Next().EventType);
			// After the one Remove, no queue holds anything more, so each message reached only its
			// own handler.
			Assert.Equal(0, events.Events.Count + infos.Events.Count + quitts.Events.Count);
		}

		[Fact]
		public void ConfirmAllConfirmsEveryOpenMessage()
		{
			Heard received = new Heard(), confirmed = new Heard();
			messages.Consumer.Advise(MessageTypes.Quitt, received.Handler);
			Send(MessageTypes.Info).Confirmed += confirmed.Handler;
			Send(MessageTypes.Quitt).Confirmed += confirmed.Handler;
			Send(MessageTypes.Quitt).Confirmed += confirmed.Handler;
			received.Next();
			received.Next();

			// ConfirmAll confirms two distinct messages, matching the two Remove events at the
			// Quitt handler, and the message sent afterwards is not confirmed.
			messages.Consumer.ConfirmAll();
			Assert.NotSame(confirmed.Next().Message, confirmed.Next().Message);
			Assert.Equal(MessageEventTypes.Remove, received.Next().EventType);
			Assert.Equal(MessageEventTypes.Remove, received.Next().EventType);
			Send(MessageTypes.Quitt);
			received.Next();
			Assert.Empty(confirmed.Events);
		}

		[Fact]
		public void MessagesAreConfirmedWithoutAnAdvise()
		{
			Heard confirmed = new Heard();
			MessageData first = Send(MessageTypes.Quitt), second = Send(MessageTypes.Quitt);
			first.Confirmed += confirmed.Handler;
			second.Confirmed += confirmed.Handler;
			first.Confirm();
			Assert.Same(first, confirmed.Next().Message);

			((IKRCModel)new KRCModelImpl(null)).Messages.Consumer.ConfirmAll();
			Assert.Same(second, confirmed.Next().Message);
		}

		[Fact]
		public void DialogIsReceivedAndAnswered()
		{
			Heard received = new Heard(), answered = new Heard();
			messages.Consumer.Advise(MessageTypes.Dialog, received.Handler);
			// The strings after the question become Answers, in order.
			DialogData sent = messages.CreateDialog("Test", 5, "Module", "Question", "Yes", "No");
			sent.Answered += answered.Handler;
			messages.Add(sent);

			DialogData dialog = Assert.IsAssignableFrom<DialogData>(received.Next().Message);
			Assert.Equal(MessageTypes.Dialog, dialog.Type);
			Assert.Equal(new[] { "Yes", "No" }, dialog.Answers);
			Assert.True(dialog.CanAnswer);
			// Setting Answer on the consumer's dialog answers it: the sender gets Answered with
			// index 1, and the consumer gets Remove.
			dialog.Answer = 1;

			MessageEventArgs answer = answered.Next();
			Assert.Equal(MessageEventTypes.Answer, answer.EventType);
			Assert.Equal(1, sent.Answer);
			Assert.True(sent.IsAnswered);
			Assert.Equal(MessageEventTypes.Remove, received.Next().EventType);
		}

		[Fact]
		public void RemovedMessageIsTakenFromTheConsumers()
		{
			Heard received = new Heard();
			messages.Consumer.Advise(MessageTypes.State, received.Handler);
			MessageData sent = Send(MessageTypes.State);
			// The handle in the Remove event matches the one from Add, so consumers can pair them
			// by handle.
			int handle = received.Next().Message.Handle;

			sent.Remove();
			MessageEventArgs sub = received.Next();
			Assert.Equal(MessageEventTypes.Remove, sub.EventType);
			Assert.Equal(handle, sub.Message.Handle);
		}

		[Fact]
		public void UnadvisedHandlerHearsNothingMore()
		{
			Heard stays = new Heard(), goes = new Heard();
			messages.Consumer.Advise(MessageTypes.Quitt, stays.Handler);
			messages.Consumer.Advise(MessageTypes.Quitt, goes.Handler);
			// Unadvise drops only that handler; the other one advised for Quitt still gets the
			// message.
			messages.Consumer.Unadvise(goes.Handler);
			Send(MessageTypes.Quitt);

			Assert.Equal(MessageEventTypes.Add, stays.Next().EventType);
			Assert.Empty(goes.Events);
		}

		/// <summary>
		/// Stands for a window's thread: counts what it is asked to run and runs it.
		/// </summary>
		private class Invoker : ISynchronizeInvoke
		{
			/// <summary>
			/// BeginInvoke counts each call here and runs the delegate at once on the calling
			/// thread; InvokeRequired is always true, and Invoke and EndInvoke do nothing.
			/// </summary>
			public int Invoked;

			public bool InvokeRequired { get { return true; } }

			public IAsyncResult BeginInvoke(Delegate method, object[] args)
			{
				Invoked++;
				method.DynamicInvoke(args);
				return null;
			}

			public object EndInvoke(IAsyncResult result) { return null; }
			public object Invoke(Delegate method, object[] args) { return null; }

			/// <summary>
			/// Does nothing; it lets an Invoker be the target of an advised delegate.
			/// </summary>
			public void Handler(object sender, MessageEventArgs e) { }
		}

		[Fact]
		public void EventsGoThroughTheTargetsOrTheModelsSynchronizeInvoke()
		{
			Invoker modelInvoker = new Invoker(), target = new Invoker();
			Heard received = new Heard();
			model.SetSynchronizeInvoke(modelInvoker);
			// The handler whose target is an ISynchronizeInvoke is run through that target, while
			// the Heard handler goes through the model's invoker, so each counts one call.
			messages.Consumer.Advise(MessageTypes.Quitt, target.Handler);
			messages.Consumer.Advise(MessageTypes.Quitt, received.Handler);
			Send(MessageTypes.Quitt);

			received.Next();
			Assert.Equal(1, modelInvoker.Invoked);
			Assert.Equal(1, target.Invoked);
		}
	}
}
