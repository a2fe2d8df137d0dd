/*
 * Converts controller message and dialog records (TKMessage, TKDialog) to and from the model's
 * MessageData and DialogData, and routes adding, removing, confirming and answering to a lazily
 * created sender and consumer. MessageConvert maps message types in both directions, and it splits
 * or joins timestamps as a high word, a low word and a bias in minutes. MessageDataImpl and
 * DialogDataImpl wrap one native record and read every data property from it. Their Remove,
 * message Confirm and dialog Answer calls go through the static MessageImpl.Instance, so a
 * MessageImpl must be constructed first. MessageImpl creates its sender on the first Add and its
 * MessageConsumerImpl on the first Consumer access, and MessageConsumerImpl creates its
 * KRCMessageConsumer on first need. Disposing MessageImpl disposes both, after which Add and
 * Consumer return null and Remove does nothing.
 */
using System;
using System.Collections.Generic;

using BelneVel.KRCModel.Messages;
using PrimaryInterOp.Cross3Krc;
using System.Diagnostics;

namespace BelneVel.KRCModel.Messages
{
    /// <summary>
    /// Handling of the conversion for the interface KrcMessage
    /// </summary>
    internal sealed class MessageConvert
    {
        /// <summary>
        /// Helper methode for the conversion. Because of to a KRC-Message throws the methode the reverse way.
        /// It makes from a MessageData a TKMessage.
        /// </summary>
        /// <param name="msg">
        /// <see cref="MessageData"/>
        /// </param>
        /// <returns>
        /// <see cref="TKMessage"/>
        /// </returns>
        public static TKMessage ToTKMessage(MessageData msg)
        {
            // TKMessage is a value type filled field by field without new. The compiler rejects
            // the return unless every field is assigned, so a field added to TKMessage must also
            // be set here.
            TKMessage tkMsg;
            // The cause flag is always written as 0, so the result reports IsSourceDB false
            // whatever the source message said.
            tkMsg.bDBCause       = 0;
            tkMsg.bstrCause      = msg.Source;
            tkMsg.bstrDBMessage  = msg.DBMessage;
            tkMsg.bstrDBModule   = msg.DBModuleName;

            // The reverse ItemType yields a short that is cast to the native enum. Message, Info
            // and any unlisted type all become INFORM.
            tkMsg.eMessageType   = (EKMessageType)MessageConvert.ItemType( msg.Type );
            // The out arguments write the split timestamp directly into the struct's three time
            // fields.
            MessageConvert.MessageTime(msg.DateTime, out tkMsg.nHighTimeStamp, out tkMsg.nLowTimeStamp, out tkMsg.nBiasTimeStamp);
            tkMsg.nMessage       = msg.MessageNo;
            tkMsg.nMessageHandle = msg.Handle;
            // The getters cast these fields back to bool[] and string[], so they must hold arrays
            // of exactly those types or null.
            tkMsg.varDBParams    = msg.AreParamsDB;
            tkMsg.varParams      = msg.Parameter;
            
            return tkMsg;
        }

        /// <summary>
        /// Conversion of the KRC time to a normal DateTime.
        /// The KRC time consists of three integer values.
        /// These are sometimes negative, what gives a false conversion.
        /// </summary>
        /// <param name="highTime">twoth entry</param>
        /// <param name="lowTime">oneth entry</param>
        /// <param name="bias">thirth entry</param>
        /// <returns>converted time</returns>
        public static DateTime MessageTime(int highTime, int lowTime, int bias)
        {
            // The high word is shifted into the upper 32 bits. The low word must be masked because
            // casting a negative int to ulong sign-extends. Example: lowTime -1 becomes
            // 0xFFFFFFFFFFFFFFFF, and the mask keeps 0xFFFFFFFF. With highTime 1 the file time is
            // 0x1FFFFFFFF (8589934591), while without the mask the OR would give -1. A negative
            // high word still gives a negative file time, which FromFileTime rejects with
            // ArgumentOutOfRangeException.
            ulong _high = (ulong)highTime << 32;
            ulong _low = (ulong)lowTime & 0xffffffff;
            long _filetime = (long)(_high | _low);

            DateTime t;
            // FromFileTime reads the value as UTC ticks of 100 ns since 1601 and returns local
            // time. The next line turns it back into UTC, so the local zone cancels out.
            t = DateTime.FromFileTime(_filetime);

            t = t.ToUniversalTime();
            // Subtracting the bias gives the wall-clock time of the writer's zone, although Kind
            // stays Utc. Example: bias -60, as produced for UTC+1 by the other overload, turns
            // 10:00 UTC into 11:00.
            t -= new TimeSpan(0, bias, 0 );

            return t;
        }
        /// <summary>
        /// Conversion of a normal DateTime to the KRC-format. High- and Lowtime are integer values.
        /// </summary>
        /// <param name="time">input time</param>
        /// <param name="highTime">twoth entry</param>
        /// <param name="lowTime">oneth entry</param>
        /// <param name="bias">thirth entry</param>
        public static void MessageTime(DateTime time, out int highTime, out int lowTime, out int bias)
        {
            // ToFileTime treats a Local or Unspecified time as local and converts it to UTC ticks.
            // Example: 11:00 at UTC+1 is stored as the file time of 10:00 UTC.
            long t;
            t = time.ToFileTime();
            highTime  = (int) (t >> 32);
            // Masking keeps the lower 32 bits, and in the default unchecked context the cast wraps
            // values of 2^31 or more to negative. Example: a low part of 0x80000000 is stored as
            // -2147483648. This is why the reading overload masks the low word again.
            lowTime   = (int) (t & 0xffffffff);

            // The offset is that of the machine's current zone on the given date, including
            // daylight saving. The bias is its negation, for example -120 for UTC+2, and
            // subtracting it on read restores the local clock.
            TimeSpan utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(time);
            bias = -(int) utcOffset.TotalMinutes;
        }

        /// <summary>
        /// Converts the Primary-type to the cross-tpye
        /// </summary>
        /// <param name="type">
        /// <see cref="EKMessageType"/>
        /// </param>
        /// <returns>
        /// <see cref="MessageData.MessageTypes"/>
        /// </returns>
        public static MessageData.MessageTypes ItemType(short type)
        {
            // Native MSG and INFORM both map to Info, and any unknown code maps to Information.
            // Together with the reverse overload, Event, Quitt, State, Dialog and Wait survive a
            // round trip, while Message and Information come back as Info.
            MessageData.MessageTypes msgtype;
            switch(type)
            {
                case (short)EKMessageType.EVENT_MSG:
                    msgtype = MessageData.MessageTypes.Event;
                    break;
                case (short)EKMessageType.MSG:
                    msgtype = MessageData.MessageTypes.Info;
                    break;
                case (short)EKMessageType.INFORM:
                    msgtype = MessageData.MessageTypes.Info;
                    break;
                case (short)EKMessageType.QUITT_MSG:
                    msgtype = MessageData.MessageTypes.Quitt;
                    break;
                case (short)EKMessageType.STATE:
                    msgtype = MessageData.MessageTypes.State;
                    break;
                case (short)EKMessageType.DIALOG:
                    msgtype = MessageData.MessageTypes.Dialog;
                    break;
                case (short)EKMessageType.WAIT:
                    msgtype = MessageData.MessageTypes.Wait;
                    break;
                default:
                    msgtype = MessageData.MessageTypes.Information;
                    break;
            }
            return msgtype;
        }

        /// <summary>
        /// Converts the cross-type to the Primary-type
        /// </summary>
        /// <param name="type">
        /// <see cref="MessageData.MessageTypes"/>
        /// </param>
        /// <returns>
        /// <see cref="EKMessageType"/>
        /// </returns>
        public static short ItemType(MessageData.MessageTypes type)
        {
            // Message, Info, Information and any other unlisted value all become INFORM. A model
            // type therefore cannot be recovered exactly from the native code.
            switch(type)
            {
                case MessageData.MessageTypes.Event:
                    return (short)EKMessageType.EVENT_MSG;
                case MessageData.MessageTypes.Message:
                    return (short)EKMessageType.INFORM;
                case MessageData.MessageTypes.Info:
                    return (short)EKMessageType.INFORM;
                case MessageData.MessageTypes.Quitt:
                    return (short)EKMessageType.QUITT_MSG;
                case MessageData.MessageTypes.State:
                    return (short)EKMessageType.STATE;
                case MessageData.MessageTypes.Dialog:
                    return (short)EKMessageType.DIALOG;
                case MessageData.MessageTypes.Wait:
                    return (short)EKMessageType.WAIT;
                default:
                    return (short)EKMessageType.INFORM;
            }
        }
    }//end class MessageConvert
}//end namespace BelneVel.KRCModel.Messages

namespace BelneVel.KRCModel.Messages
{
    /// <summary>
    /// Implementation of the interface <see cref="BelneVel.KRCModel.Messages.MessageData"/>
    /// </summary>
    public class MessageDataImpl : BelneVel.KRCModel.Messages.MessageData
    {
        /// <summary>
        /// The primary object from the KRC.
        /// </summary>
        internal TKMessage tkMsg;
        /// <summary>
        /// Flag, that this instance is create by a ConsumerProxy
        /// and must be disposed, if it is not used.
        /// </summary>
        internal bool isConsumerProxy;

        #region Construktor
        ///<summary>
        ///<para>initializes a new instance of "MessageDataImpl" class.</para>
        ///</summary>
        public MessageDataImpl(TKMessage tkMsg)
        {
            // Type is derived once from the native code. A controller message with native type MSG
            // therefore reports Info, and the record itself is kept for all other properties.
            this.messageType = MessageConvert.ItemType((short)tkMsg.eMessageType);
            this.tkMsg = tkMsg;
        }

        ///<summary>
        ///<para>initializes a new instance of "MessageDataImpl" class.</para>
        ///</summary>
        public MessageDataImpl(
            MessageTypes msgtype,
            string source,
            int messageNo,
            string dBModuleName,
            string dBMessage,
            string[] parameter,
            bool[] dbParameter,
            DateTime time)
        {
            // Type keeps the caller's value, while the record gets the converted code. A message
            // created as Information reports Information locally but is sent as INFORM.
            this.messageType = msgtype;
            // new zeroes every field, so bDBCause is 0 and IsSourceDB is false for locally built
            // messages.
            this.tkMsg = new TKMessage();
            this.tkMsg.eMessageType = (EKMessageType)MessageConvert.ItemType(msgtype);
            this.tkMsg.bstrCause = source;
            this.tkMsg.bstrDBModule = dBModuleName;
            this.tkMsg.bstrDBMessage = dBMessage;
            this.tkMsg.nMessage = messageNo;
            this.tkMsg.varDBParams = dbParameter;
            this.tkMsg.varParams = parameter;
            MessageConvert.MessageTime(time, out tkMsg.nHighTimeStamp, out tkMsg.nLowTimeStamp, out tkMsg.nBiasTimeStamp);
            // A handle of 0 marks a record that was built locally; DialogDataImpl.CanAnswer treats
            // 0 as not answerable.
            this.tkMsg.nMessageHandle = 0;
        }
        #endregion

        #region Standard Props
        /// <summary>
        /// Returns the internal flag, which stays false unless other code sets it.
        /// </summary>
        public override bool IsConsumerProxy
        {
            get { return isConsumerProxy; }
        }
        #endregion

        #region PublicMethoden
        /// <summary>
        /// Requires MessageImpl.Instance to be set and not disposed. After disposal its Consumer
        /// returns null, and the call then fails with NullReferenceException. The cast holds
        /// because that getter only ever returns a MessageConsumerImpl.
        /// </summary>
        public override void Confirm()
        {
            ((MessageConsumerImpl)((IMessage)MessageImpl.Instance).Consumer).Confirm(this);
        }

        public override void Remove()
        {
            // MessageImpl.Remove does nothing when it is disposed or when nothing has been added
            // yet, since no sender exists then. The Removed event fires only when SetRemoved is
            // called.
            MessageImpl.Instance.Remove(this);
        }

        /// <summary>
        /// Returns the type cached at construction, not one re-derived from the record.
        /// </summary>
        public override MessageTypes Type { get { return messageType; } }
        public override int Handle { get { return tkMsg.nMessageHandle; } }
        public override DateTime DateTime
        {
            get
            {
                // Recomputed on every read from the three stored integers, so repeated reads build
                // new DateTime values.
                return MessageConvert.MessageTime(
                    this.tkMsg.nHighTimeStamp,
                    this.tkMsg.nLowTimeStamp,
                    this.tkMsg.nBiasTimeStamp); 
            }
        }
        /// <summary>
        /// Raw minutes as stored. Values written by MessageConvert are negative east of UTC, for
        /// example -60 for UTC+1.
        /// </summary>
        public override int Bias { get { return this.tkMsg.nBiasTimeStamp; } }
        /// <summary>
        /// Any nonzero cause flag counts as a database source.
        /// </summary>
        public override bool IsSourceDB { get { return this.tkMsg.bDBCause != 0; } }
        public override string Source { get { return this.tkMsg.bstrCause; } }
        public override int MessageNo { get { return this.tkMsg.nMessage; } }
        public override string DBModuleName { get { return this.tkMsg.bstrDBModule; } }
        public override string DBMessage { get { return this.tkMsg.bstrDBMessage; } }
        /// <summary>
        /// A null field gives null. A stored value of another type throws InvalidCastException.
        /// </summary>
        public override bool[] AreParamsDB { get { return (bool[])this.tkMsg.varDBParams; } }
        public override string[] Parameter { get { return (string[])this.tkMsg.varParams;} }
        #endregion

        #region Events
        /// <summary>
        /// Backing delegate for Confirmed. The custom accessors only combine and remove handlers,
        /// and SetConfirmed is the only place that raises it.
        /// </summary>
        private event MessageEventHandler confirmedEvent;
        public override event MessageEventHandler Confirmed
        {
            add { confirmedEvent += value; }
            remove { confirmedEvent -= value; }
        }
        //---------------------------------------------------------
        private event MessageEventHandler removedEvent;
        public override event MessageEventHandler Removed
        {
            add { removedEvent += value; }
            remove { removedEvent -= value; }
        }
        #endregion

        #region internal
        private bool isConfirmed = false;
        private bool isRemoved = false;

        /// <summary>
        /// Marks the message confirmed and raises Confirmed through SyncronizeCallback.Invoke, with
        /// this instance as sender and a Confirm event argument.
        /// </summary>
        internal void SetConfirmed()
        {
            isConfirmed = true;
            BelneVel.KRCModel.SyncronizeCallback.Invoke(this, confirmedEvent, new MessageEventArgs(this, MessageEventTypes.Confirm));
        }

        /// <summary>
        /// Marks the message removed and raises Removed the same way, with a Removed event
        /// argument.
        /// </summary>
        internal void SetRemoved()
        {
            this.isRemoved = true;
            BelneVel.KRCModel.SyncronizeCallback.Invoke(this, this.removedEvent, new MessageEventArgs(this, MessageEventTypes.Removed));
        }
        #endregion

        #region Privat
        /// <summary>
        /// Model-side type, set once by a constructor and returned by Type.
        /// </summary>
        MessageTypes messageType;
        #endregion
    }//end class MessageDataImpl
}//end namespace BelneVel.KRCModel.Messages

namespace BelneVel.KRCModel.Messages
{
    /// <summary>
    /// Implementation of the interface <see cref="BelneVel.KRCModel.Messages.DialogData"/>
    /// </summary>
    public class DialogDataImpl : BelneVel.KRCModel.Messages.DialogData
    {
        /// <summary>
        /// Native dialog record. Every data property, the handle and the timestamps are read from
        /// it.
        /// </summary>
        internal TKDialog tkDialog;

        /// <summary>
        /// Flag, that this instance is create by a ConsumerProxy
        /// and must be disposed, if it is not used.
        /// </summary>
        internal bool isConsumerProxy;

        #region Konstructor
        /// <summary>
        /// convert the TKDialog to DialogDataImpl 
        /// </summary>
        /// <param name="dlg">TKDialog</param>
        internal DialogDataImpl(TKDialog dlg)
        {
            // -1 is the not-answered marker that IsAnswered tests, so it must be set before any
            // answer can arrive.
            this.answer = -1;
            // The dialog type's numeric value is matched against EKMessageType codes, so only
            // values equal to DIALOG or WAIT map to Dialog or Wait.
            this.messageType = MessageConvert.ItemType((short)dlg.eDialogType);
            this.tkDialog = dlg;
        }

        ///<summary>
        ///<para>initializes a new instance of "DialogDataImpl" class.</para>
        ///</summary>
        public DialogDataImpl(
            MessageTypes msgType,
            string source,
            int messageNo,
            string dBModuleName,
            string dBMessage,
            string[] answers,
            bool[] dbAnswers,
            string[] parameter,
            bool[] dbParameter,
            DateTime time)
        {
            this.answer = -1;
            
            // Only Dialog and Wait are accepted; for example, Info throws
            // ArgumentOutOfRangeException. MessageImpl.Add copies foreign dialogs through this
            // constructor, so Add throws for them too.
            if (msgType != MessageTypes.Dialog  &&  msgType != MessageTypes.Wait)
            {
                throw new ArgumentOutOfRangeException("msgType", msgType, "Only dialog or wait!"); 
            }

            this.messageType = msgType;
            this.tkDialog = new TKDialog();
            // Dialog maps to the DIALOG code and Wait to the WAIT code, which is then cast to the
            // dialog enum.
            this.tkDialog.eDialogType = (EKDialogType)MessageConvert.ItemType(msgType);
            this.tkDialog.bstrCause = source;
            this.tkDialog.bstrDBModule = dBModuleName;
            this.tkDialog.bstrDBMessage = dBMessage;
            this.tkDialog.nMessage = messageNo;
            this.tkDialog.varDBParams = dbParameter;
            this.tkDialog.varParams = parameter;
            this.tkDialog.varDBAnswers = dbAnswers;
            this.tkDialog.varAnswers = answers;
            MessageConvert.MessageTime(time, out tkDialog.nHighTimeStamp, out tkDialog.nLowTimeStamp, out tkDialog.nBiasTimeStamp);
            // A handle of 0 keeps CanAnswer false for a dialog built locally.
            this.tkDialog.nMessageHandle = 0;
        }
        #endregion
        #region Standard Props
        public override bool IsConsumerProxy
        {
            get { return isConsumerProxy; }
        }
        #endregion

        #region PublicMethoden
        /// <summary>
        /// Confirming a dialog has no effect here: neither the consumer nor the Confirmed event is
        /// reached.
        /// </summary>
        public override void Confirm()
        {
        }

        public override void Remove()
        {
            // Behaves as the message Remove: nothing happens while MessageImpl is disposed or has
            // no sender.
            MessageImpl.Instance.Remove(this);
        }

        public override MessageTypes Type { get { return messageType; } }
        public override int Handle { get { return tkDialog.nMessageHandle; } }
        public override DateTime DateTime
        {
            get
            {
                return MessageConvert.MessageTime(
                    this.tkDialog.nHighTimeStamp,
                    this.tkDialog.nLowTimeStamp,
                    this.tkDialog.nBiasTimeStamp); 
            }
        }
        public override int Bias { get { return this.tkDialog.nBiasTimeStamp; } }
        public override bool IsSourceDB { get { return this.tkDialog.bDBCause != 0; } }
        public override string Source { get { return this.tkDialog.bstrCause; } }
        public override int MessageNo { get { return this.tkDialog.nMessage; } }
        public override string DBModuleName  { get { return this.tkDialog.bstrDBModule; } }
        public override string DBMessage { get { return this.tkDialog.bstrDBMessage; } }
        /// <summary>
        /// Both parameter casts, and the answer casts below, return null for null and throw
        /// InvalidCastException for another stored type.
        /// </summary>
        public override bool[] AreParamsDB { get { return (bool[])this.tkDialog.varDBParams; } }
        public override string[] Parameter { get { return (string[])this.tkDialog.varParams;} }
        //-----------------------------------------------
        public override bool[] AreAnswersDB { get { return (bool[])this.tkDialog.varDBAnswers; } }
        public override string[] Answers { get { return (string[])this.tkDialog.varAnswers;} }
        #endregion

        #region Events
        /// <summary>
        /// Raised only by SetConfirmed.
        /// </summary>
        private event MessageEventHandler confirmedEvent;
        public override event MessageEventHandler Confirmed
        {
            add { confirmedEvent += value; }
            remove { confirmedEvent -= value; }
        }
        //---------------------------------------------------------
        private event MessageEventHandler removedEvent;
        /// <summary>
        /// Raised only by SetRemoved.
        /// </summary>
        public override event MessageEventHandler Removed
        {
            add { removedEvent += value; }
            remove { removedEvent -= value; }
        }
        #endregion

        #region internal
        private bool isConfirmed = false;
        private bool isRemoved = false;

        /// <summary>
        /// Raises Confirmed with a Confirm event argument.
        /// </summary>
        internal void SetConfirmed()
        {
            isConfirmed = true;
            BelneVel.KRCModel.SyncronizeCallback.Invoke(this, confirmedEvent, new MessageEventArgs(this, MessageEventTypes.Confirm));
        }

        /// <summary>
        /// Raises Removed with a Removed event argument.
        /// </summary>
        internal void SetRemoved()
        {
            this.isRemoved = true;
            BelneVel.KRCModel.SyncronizeCallback.Invoke(this, this.removedEvent, new MessageEventArgs(this, MessageEventTypes.Removed));
        }
        #endregion

        #region Answer-Handling

        /// <summary>
        /// store for the answer
        /// </summary>
        protected int answer;
        /// <summary>
        /// Raised only by SetAnswered; setting Answer does not raise it.
        /// </summary>
        private event MessageEventHandler answeredEvent;
        /// <summary>
        /// All Konsumers of the event "Answered" are informed.
        /// Event is raised, if the dialog is answered normal or is confirmed.
        /// </summary>
        public override event MessageEventHandler Answered
        {
            add	{ answeredEvent += value; }
            remove { answeredEvent -= value; }
        }

        /// <summary>
        /// get or set the answer
        /// </summary>
        public override int Answer
        {
            get	{ return this.answer; }
            // The value is silently ignored when the handle is 0 or an answer exists. The answer
            // is stored before it is forwarded, so IsAnswered turns true at once and later sets
            // are dropped. Example: with handle 5, setting 2 stores and forwards 2, and then
            // setting 3 does nothing. Setting -1 stores -1, which still reads as not answered.
            set
            {
                if( this.CanAnswer &&  !this.IsAnswered   )
                {
                    this.answer = value;
                    ((MessageConsumerImpl)((IMessage)MessageImpl.Instance).Consumer).AnswerDialog( this, value );
                }
            }
        }
        
        /// <summary>
        /// Overwrites the answer without checking CanAnswer or IsAnswered, then raises Answered
        /// with an Answer event argument.
        /// </summary>
        internal void SetAnswered(int answer)
        {
            this.answer = answer;
            BelneVel.KRCModel.SyncronizeCallback.Invoke(this, answeredEvent, new MessageEventArgs(this, MessageEventTypes.Answer));
        }

        /// <summary>
        /// check, if the answer is set
        /// </summary>
        public override bool IsAnswered { get { return this.answer != -1; } }
        /// <summary>
        /// check, if we can answer the dialog
        /// </summary>
        public override bool CanAnswer { get { return this.Handle != 0; } }
        #endregion

        #region Privat
        /// <summary>
        /// Model-side type, checked or derived at construction and returned by Type.
        /// </summary>
        MessageTypes messageType;
        #endregion
    }//end class DialogDataImpl
}//end namespace BelneVel.KRCModel.Messages

namespace BelneVel.KRCModel.Messages
{
    #region Message
    //interne Realisierung von [IMessage] IMessage
    internal class MessageImpl : ModelElementImpl, IMessage
    {
        /// <summary>
        /// Created by the first Add; until then Remove finds null and skips the call.
        /// </summary>
        private KRCMessageSender sender;
        /// <summary>
        /// Created on first access through IMessage.Consumer and disposed with this instance.
        /// </summary>
        internal MessageConsumerImpl consumerImpl;

        /// <summary>
        /// Points to the most recently constructed MessageImpl. Data objects route Remove, Confirm
        /// and Answer through it.
        /// </summary>
        internal static MessageImpl Instance;

        #region Construktor,Destruktor
        ///<summary>
        ///<para>Initializes a new instance of the "MessageImpl" class.</para>
        ///</summary>
        ///<param name="Parent">parent element</param>
        public MessageImpl(ModelElementImpl Parent)
            : base(Parent)
        {
            // Construction is traced only when verbose tracing is on.
            if (TraceSwitches.General.TraceVerbose)
            {
                Trace.WriteLine("internal class MessageImpl created!");
            }
            // A second MessageImpl replaces the first here, so every data object's calls go to the
            // newer instance.
            Instance = this;
        }

        /// <summary>
        /// The disposed check makes repeat calls return at once. Children are disposed only on
        /// explicit disposal, consumer first and then sender, and their fields are cleared.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (this.disposed) return;

            if (disposing)
            {
                if (consumerImpl != null)
                {
                    consumerImpl.Dispose();
                    consumerImpl = null;
                }
                if (sender != null) 
				{ 
					sender.Dispose(); 
					sender = null; 
				}
            }

            base.Dispose(disposing);
        }
        #endregion

        #region IMessage Members

        IMessageConsumer IMessage.Consumer
        {
            get { 
                // Returns null after disposal; otherwise creates one MessageConsumerImpl, with
                // this as parent, and reuses it.
                if (this.disposed) return null;

                if (this.consumerImpl == null)
                {
                    this.consumerImpl = new MessageConsumerImpl(this);
                }
                return this.consumerImpl; 
            }
        }

        MessageData IMessage.Add(MessageData message)
        {
            // A disposed instance sends nothing and returns null instead of the message.
            if (this.disposed) return null;

            if (this.sender == null)
            {
                if (TraceSwitches.General.TraceVerbose)
                {
                    Trace.WriteLine("IMessage.Add CreateSender");
                }
                // The sender is created on the first Add and kept until disposal.
                this.sender = new KRCMessageSender();
            }

            // Dialogs are tested first so they are sent as DialogDataImpl with their answers kept.
            if (message is DialogData)
            {
                if (message is DialogDataImpl)
                {
                    this.sender.Add((DialogDataImpl)message);
                }
                else
                {
                    DialogData dialog = (DialogData)message;
                    // A foreign dialog is copied through the public constructor. Handle and cause
                    // flag are not copied, so the copy has handle 0 and a cause of 0.
                    DialogDataImpl dialogImpl = new DialogDataImpl(
                        dialog.Type,
                        dialog.Source,
                        dialog.MessageNo,
                        dialog.DBModuleName,
                        dialog.DBMessage,
                        dialog.Answers,
                        dialog.AreAnswersDB,
                        dialog.Parameter, 
                        dialog.AreParamsDB,
                        dialog.DateTime);
                    this.sender.Add(dialogImpl);
                }
            }
            else if (message is MessageDataImpl)
            {
                this.sender.Add( (MessageDataImpl)message );
            }
            else
            {
                // A foreign message is copied the same way, and its handle and cause flag are
                // likewise dropped.
                MessageDataImpl msgImpl = new MessageDataImpl(
                    message.Type,
                    message.Source,
                    message.MessageNo,
                    message.DBModuleName,
                    message.DBMessage,
                    message.Parameter, 
                    message.AreParamsDB,
                    message.DateTime);
                this.sender.Add(msgImpl);
            }
            // Returns the caller's own object, not the copy that was sent, so the copy's events
            // and handle are not reachable through the result.
            return message;
        }

        MessageData IMessage.CreateMessage(MessageData.MessageTypes msgtype, string source, int messageNo,
            string dBModuleName, string dBMessage, string[] parameter, bool[] dbParameter, DateTime time)
        {
            // Builds the message only; nothing reaches the controller until Add, and no disposal
            // check is made.
            return new MessageDataImpl(msgtype, source, messageNo, dBModuleName, dBMessage, parameter, dbParameter, time);
        }

        MessageData IMessage.CreateMessage(MessageData.MessageTypes msgtype, string source, int messageNo, 
			string dBModuleName, string dBMessage, params string[] parameter)
        {
            // Every parameter is marked as not database-sourced. A null parameter array throws
            // NullReferenceException on Length, and calling with no extra arguments gives empty
            // arrays.
            bool[] dbParameter = new bool[parameter.Length];
            // Uses local DateTime.Now, which MessageTime stores with the current zone's bias.
            return ((IMessage)this).CreateMessage(msgtype, source, messageNo, dBModuleName, dBMessage, parameter, dbParameter, DateTime.Now);
        }

        DialogData IMessage.CreateDialog(MessageData.MessageTypes msgtype, string source,
            int messageNo, string dBModuleName, string dBMessage, string[] answers, bool[] dbAnswers,
            string[] parameter, bool[] dbParameter, DateTime time)
        {
            // Throws ArgumentOutOfRangeException unless msgtype is Dialog or Wait, as checked by
            // the DialogDataImpl constructor.
            return new DialogDataImpl(msgtype, source, messageNo, dBModuleName, dBMessage, answers, dbAnswers, parameter, dbParameter, time);
        }

        DialogData IMessage.CreateDialog(string source,
            int messageNo, string dBModuleName, string dBMessage,
            params string[] answers)
        {
            // Each answer that is not the empty string, including null, is flagged as
            // database-sourced. Example: {"Yes", "", "No"} gives {true, false, true}.
            bool[] dbAnswers = new bool[answers.Length];
            for (int i = 0; i < dbAnswers.Length; i++) 
            {
                if (answers[i] != String.Empty)
                {
                    dbAnswers[i] = true;
                } 
            } 
            // The type is fixed to Dialog, the parameter arrays are empty and the time is
            // DateTime.Now.
            return ((IMessage)this).CreateDialog(MessageData.MessageTypes.Dialog, source, messageNo, 
                dBModuleName, dBMessage, answers, dbAnswers, new string[]{}, new bool[]{}, DateTime.Now);
        }

        #endregion

        #region internal Mehods
        internal void Remove(MessageData message)
        {
            // After disposal removal is skipped.
            if (this.disposed) return;

            if (TraceSwitches.General.TraceWarning)
            {
                // A missing sender is reported through Trace only when warning tracing is on; the
                // null check below then skips the call either way.
                Trace.Assert(this.sender != null, "MessageImpl IMessage.Remove Failed", "No sender");
            }
            if (this.sender != null)
            {
                this.sender.Remove(message);
            }
        }

        #endregion
    }
    #endregion
}

namespace BelneVel.KRCModel.Messages
{
    #region MessageConsumer
    //interne Realisierung von [IMessageConsumer] IMessageConsumer
    internal class MessageConsumerImpl : ModelElementImpl, IMessageConsumer
    {
        /// <summary>
        /// Controller-side consumer, created by Advise or by the Consumer property, and shared by
        /// subscriptions, confirming and answering.
        /// </summary>
        private KRCMessageConsumer consumer;

        #region Konstruktor,Destruktur
        ///<summary>
        ///<para>Initializes a new instance of the "MessageConsumerImpl" class.</para>
        ///</summary>
        public MessageConsumerImpl(ModelElementImpl Parent)
            : base(Parent)
        {
            if (TraceSwitches.General.TraceVerbose)
            {
                Trace.WriteLine("internal class MessageConsumerImpl created!");
            }
        }

        protected override void Dispose(bool disposing)
        {
            // A repeat call returns at once, and the consumer is disposed only on explicit
            // disposal.
            if (this.disposed) return;

            if (disposing && this.consumer != null)
            {
                this.consumer.Dispose();
                this.consumer = null;
            }

            base.Dispose(disposing);
        }
        #endregion

        #region IMessageConsumer Members

        void IMessageConsumer.ConfirmAll()
        {
            if (this.disposed) return;

            // Goes through the property, so a consumer is created if none exists yet.
            this.Consumer.ConfirmAll();
        }

        void IMessageConsumer.Advise(MessageData.MessageTypes typeFilter, MessageEventHandler messageHandler)
        {
            // After disposal no subscription is made.
            if (this.disposed) return;

            if (TraceSwitches.General.TraceInfo)
            {
                Trace.WriteLine("IMessageConsumer.Advise " + typeFilter.ToString());
            }
            //First Instance ?
            if (this.consumer == null)
            {
                this.consumer = new KRCMessageConsumer();
            }
            // The filter is tested bit by bit, and each set flag adds the handler to the matching
            // event. Example: Dialog alone subscribes AddDialog and SubMessage, while Event alone
            // subscribes only AddEventMsg.
            if ((typeFilter & MessageData.MessageTypes.Event) != 0)
            {
                this.consumer.AddEventMsg += messageHandler;
            }
            if ((typeFilter & MessageData.MessageTypes.Information) != 0)
            {
                this.consumer.AddInfoMsg += messageHandler;
            }
            if ((typeFilter & MessageData.MessageTypes.State) != 0)
            {
                this.consumer.AddStateMsg += messageHandler;
            }
            if ((typeFilter & MessageData.MessageTypes.Quitt) != 0)
            {
                this.consumer.AddQuittMsg += messageHandler;
            }
            if ((typeFilter & (MessageData.MessageTypes.Dialog | MessageData.MessageTypes.Wait)) != 0)
            {
                this.consumer.AddDialog += messageHandler;
            }
            // SubMessage is subscribed only for State, Quitt, Dialog or Wait, so Event and
            // Information handlers never receive it.
            if ((typeFilter & (MessageData.MessageTypes.State | MessageData.MessageTypes.Quitt | MessageData.MessageTypes.Dialog | MessageData.MessageTypes.Wait)) != 0)
            {
                this.consumer.SubMessage += messageHandler;
            }
            // Runs after every Advise. Advising the same handler twice adds it twice to each
            // event, so it is invoked twice.
            this.consumer.InitMessagesAdvise();
        }

        void IMessageConsumer.Unadvise(MessageEventHandler messageHandler)
        {
            if (this.disposed) return;

            // Without a consumer there is nothing to remove. Otherwise the handler is removed from
            // all six events whatever filter was used, one occurrence each, and removing one that
            // was never added has no effect.
            if (this.consumer != null)
            {
                this.consumer.SubMessage -= messageHandler;
                this.consumer.AddEventMsg -= messageHandler;
                this.consumer.AddInfoMsg -= messageHandler;
                this.consumer.AddStateMsg -= messageHandler;
                this.consumer.AddQuittMsg -= messageHandler;
                this.consumer.AddDialog -= messageHandler;
                this.consumer.InitMessagesAdvise();
            }
        }
        #endregion

        #region internal Mehods
        /// <summary>
        /// Does nothing after disposal; otherwise the consumer is created if needed.
        /// </summary>
        internal void Confirm(MessageData message)
        {
            if (this.disposed) return;

            this.Consumer.Confirm(message);
        }

        internal void AnswerDialog(DialogData dialog, int answer)
        {
            if (this.disposed) return;

            // The cast throws InvalidCastException for any DialogData other than DialogDataImpl;
            // DialogDataImpl.Answer passes itself.
            this.Consumer.AnswerDialog((DialogDataImpl)dialog, answer);
        }

        /// <summary>
        /// The controller's consumer, created on first use, as confirming and answering need no Advise.
        /// </summary>
        private KRCMessageConsumer Consumer
        {
            get
            {
                if (this.consumer == null)
                {
                    this.consumer = new KRCMessageConsumer();
                }
                return this.consumer;
            }
        }
        #endregion
    }
    #endregion
}    //end namespace BelneVel.KRCModel.Messages
