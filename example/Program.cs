/*
 * The caller's part, against the stand-ins in stubs/: creates the model, sets and shows a
 * variable, moves and shows $POS_ACT, sends a message that its own consumer receives, gets a
 * language text from the data file beside it, and writes a log book entry.
 */
using System;
using System.IO;
using System.Threading;
using BelneVel.KRCModel.CrossKrc;
using BelneVel.KRCModel.LogBook;
using BelneVel.KRCModel.Messages;

namespace BelneVel.KRCModel.Example
{
	public static class Program
	{
		public static void Main()
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			Environment.SetEnvironmentVariable("LANDALIADB_DATA", Path.Combine(folder, "landaliadb.txt"));
			string eventLog = Path.Combine(folder, "events.log");
			Environment.SetEnvironmentVariable("KRCEVENTLOG_FILE", eventLog);
			File.Delete(eventLog);

			using (KRCModelImpl model = new KRCModelImpl(null))
			{
				IKRCModel krc = model;

				KrcVariableCommands.SetVar("$OV_PRO", "50");
				Console.WriteLine("ShowVar $OV_PRO: " + KrcVariableCommands.ShowVar("$OV_PRO"));

				KrcMotionCommands.Lin("{X 100, Y 0, Z 50}");
				string position = KrcVariableCommands.ShowVar("$POS_ACT");
				Console.WriteLine("ShowVar $POS_ACT after Lin: " + position);

				ManualResetEvent received = new ManualResetEvent(false);
				krc.Messages.Consumer.Advise(MessageData.MessageTypes.Quitt, delegate (object sender, MessageEventArgs e)
				{
					Console.WriteLine("Consumer: {0} {1}#{2} {3} from {4}", e.EventType, e.Message.DBModuleName, e.Message.MessageNo, e.Message.DBMessage, e.Message.Source);
					received.Set();
				});
				MessageData message = krc.Messages.Add(krc.Messages.CreateMessage(MessageData.MessageTypes.Quitt, "Example", 1, "Example", "Moved"));
				received.WaitOne(5000);
				Console.WriteLine("Message sent with handle " + message.Handle);

				krc.Language.SetLanguage(1033, false);
				Console.WriteLine("GetLanguageString: " + krc.Language.GetLanguageString("Example", "Moved", new string[] { position }));

				krc.LogBook.Add(krc.LogBook.CreateLog(LogData.LogClasses.Information, LogData.LogTypes.Inform, "Example", 1, "Example", "Moved", position));
				Console.WriteLine("Log book entry: " + File.ReadAllText(eventLog).Trim());
			}
		}
	}
}
