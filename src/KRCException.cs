/*
 * Carries a controller message inside an exception, so a catch block can read the MessageData it
 * came from.
 */
namespace BelneVel.KRCModel
{
	/// <summary>
	/// Fehler der Steuerung, mit ihrer Meldung.
	/// </summary>
	public class KRCException : System.Exception
	{
		private Messages.MessageData messageData;

		public KRCException(Messages.MessageData messageData, string message, System.Exception innerException)
			: base(message, innerException)
		{
			this.messageData = messageData;
		}

		/// <summary>
		/// The text is module#number: message, so module Example, number 1, message Moved gives
		/// "Example#1: Moved"; a null messageData fails with NullReferenceException.
		/// </summary>
		public KRCException(Messages.MessageData messageData)
			: this(messageData, string.Format("{0}#{1}: {2}", messageData.DBModuleName, messageData.MessageNo, messageData.DBMessage), null)
		{
		}

		public Messages.MessageData MessageData
		{
			get { return messageData; }
		}
	}
}
