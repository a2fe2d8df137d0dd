/*
 * Converts a COMException into a KRCException built from the sync error's last message, formatted
 * as module#number: text, when an error object exists and the HRESULT is E_FAIL; otherwise the
 * original exception is returned.
 */
using System.Runtime.InteropServices;
using PrimaryInterOp.Cross3Krc;

namespace BelneVel.KRCModel
{
	/// <summary>
	/// Behandlung von COM Fehlern.
	/// </summary>
	public sealed class ComError
	{
        public static readonly uint E_FAIL = 0x80004005;

		static public System.Exception Handling(IKSyncError err, COMException ex)
		{
			if( err != null && ex.ErrorCode == (int)E_FAIL )
			{
				Messages.MessageData msgData = new Messages.MessageDataImpl (err.GetLastError ());

				string msg = string.Format("{0}#{1}: {2}", msgData.DBModuleName, 
					msgData.MessageNo, 
					msgData.DBMessage);

				KRCException krcEx = new KRCException (msgData, msg, ex);

				return krcEx;
			}
			else
			{
				return ex;
			}
		}
	}
}
