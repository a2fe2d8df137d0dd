/*
 * Stand-in for PrimaryInterOp.Cross3Krc, the COM interop of the robot controller, which is a device
 * and can't be had here. It holds the types that BelneVel.KRCModel uses, and one in-process
 * controller that every service from KrcServiceFactoryClass shares: variables in a table per path
 * ("" for the calls without one), $POS_ACT moved by Lin, LinRel, Ptp and PtpRel, a cross log of the
 * calls made while logging is on, and the message list. An unknown variable or a malformed
 * position is an error: a blocking call keeps it for GetLastError and throws COMException with
 * E_FAIL, an asynchronous call reports it through OnError. Answers to asynchronous calls and the
 * calls to message consumers come in order from one thread of the controller's own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrimaryInterOp.Cross3Krc
{
	public enum EKMessageType
	{
		EVENT_MSG = 1,
		MSG = 2,
		INFORM = 4,
		QUITT_MSG = 16,
		STATE = 32,
		DIALOG = 256,
		WAIT = 4096
	}

	public enum EKDialogType
	{
		DIALOG = EKMessageType.DIALOG,
		WAIT = EKMessageType.WAIT
	}

	public struct TKMessage
	{
		public int bDBCause;
		public string bstrCause;
		public string bstrDBMessage;
		public string bstrDBModule;
		public EKMessageType eMessageType;
		public int nHighTimeStamp;
		public int nLowTimeStamp;
		public int nBiasTimeStamp;
		public int nMessage;
		public int nMessageHandle;
		public object varDBParams;
		public object varParams;
	}

	public struct TKDialog
	{
		public int bDBCause;
		public string bstrCause;
		public string bstrDBMessage;
		public string bstrDBModule;
		public EKDialogType eDialogType;
		public int nHighTimeStamp;
		public int nLowTimeStamp;
		public int nBiasTimeStamp;
		public int nMessage;
		public int nMessageHandle;
		public object varDBParams;
		public object varParams;
		public object varDBAnswers;
		public object varAnswers;
	}

	public struct TKLog
	{
		public string bstrSource;
		public string bstrInstance;
		public int nMessage;
		public int nLogNumber;
		public int eLogLevel;
		public string bstrDBModule;
		public string bstrDBKey;
		public string bstrDBShortKey;
		public object varParams;
		public object varDBParams;
		public string bstrOptional;
		public int nLogClass;
		public int nLogType;
		public int nHighTimeStamp;
		public int nLowTimeStamp;
		public int nBiasTimeStamp;
	}

	public interface IKCallbackError
	{
		void OnError(int nID, ref TKMessage pErrorData);
		void OnDialog(int nID, ref TKDialog pDialogData);
	}

	public interface ICKCallbackVar2 : IKCallbackError
	{
		void OnEditVar(int nID);
		void OnShowMultiVar(int nID, object varVals);
		void OnSetInfo(int nID, string bstrVal);
		void OnShowVar(int nID, string bstrVal);
		void OnSetMultiVar(int nID);
		void OnSetVar(int nID);
	}

	public interface ICKCallbackMotion : IKCallbackError
	{
		void OnLin(int nID);
		void OnLinRel(int nID);
		void OnPtp(int nID);
		void OnPtpRel(int nID);
	}

	public interface ICKCallbackMessage : IKCallbackError
	{
		void OnAnswer(int nID, int nMessageHandle, short nAnswer);
		void OnConfirm(int nID, int nMessageHandle);
	}

	public interface ICKConsumeMessage
	{
		void OnAddDialog(ref TKDialog dialog);
		void OnAddMessage(ref TKMessage message);
		void OnSubMessage(int messageHandle);
	}

	public interface IKSyncError
	{
		TKMessage GetLastError();
	}

	public interface IKAsyncError
	{
		void Confirm(IKCallbackError client, int nID, int nMessageHandle);
		void Answer(IKCallbackError client, int nID, int nMessageHandle, short nAnswer);
	}

	public interface ICKSyncVar2
	{
		void EditVar(string name, string value);
		void SetMultiVar(string[] names, string[] values);
		object ShowMultiVar(string[] names);
		void SetVar(string name, string value);
		void SetVarDP(string path, string name, string value);
		string ShowVar(string name);
		string ShowVarDP(string path, string name);
	}

	public interface ICKAsyncVar2
	{
		void EditVar(ICKCallbackVar2 callback, int nID, string name, string value);
		void SetInfo(ICKCallbackVar2 callback, int nID, string name, int minRecTime);
		void SetInfoDP(ICKCallbackVar2 callback, int nID, string path, string name, int minRecTime);
		void SetMultiVar(ICKCallbackVar2 callback, int nID, string[] names, string[] values);
		void ShowMultiVar(ICKCallbackVar2 callback, int nID, string[] names);
		void SetVar(ICKCallbackVar2 callback, int nID, string name, string value);
		void SetVarDP(ICKCallbackVar2 callback, int nID, string path, string name, string value);
		void ShowVar(ICKCallbackVar2 callback, int nID, string name);
		void ShowVarDP(ICKCallbackVar2 callback, int nID, string path, string name);
		void Cancel(int nID);
	}

	public interface ICKSyncMotion
	{
		void Lin(string position);
		void LinRel(string position);
		void Ptp(string position);
		void PtpRel(string position);
	}

	public interface ICKAsyncMotion
	{
		void Lin(ICKCallbackMotion callback, int nID, string position);
		void LinRel(ICKCallbackMotion callback, int nID, string position);
		void Ptp(ICKCallbackMotion callback, int nID, string position);
		void PtpRel(ICKCallbackMotion callback, int nID, string position);
	}

	public interface ICKSyncCrossLog
	{
		void ClearCrossLog();
		void SaveCrossLog(string fileName);
		void SetLogOption(bool logOn);
		void ShowMaximized();
		void ShowMinimized();
		void ShowNormal();
	}

	public interface ICKAdviseMessage
	{
		void Advise(ICKConsumeMessage consumer, int filter);
		void Unadvise();
	}

	public interface ICKAsyncMessage
	{
		int AddMessage(ICKCallbackMessage callback, int nID, ref TKMessage message);
		int AddDialog(ICKCallbackMessage callback, int nID, ref TKDialog dialog);
		void SubMessage(ICKCallbackMessage callback, int nID, int messageHandle);
	}

	public interface IKServiceFactory
	{
		object GetService(string progId, string client);
	}

	public interface KrcServiceFactory : IKServiceFactory
	{
	}

	public class KrcServiceFactoryClass : KrcServiceFactory
	{
		private static readonly string[] progIds = {
			"WBC_KrcLib.SyncVar", "WBC_KrcLib.AsyncVar", "WBC_KrcLib.SyncMotion", "WBC_KrcLib.AsyncMotion",
			"WBC_KrcLib.SyncCrossLog", "WBC_KrcLib.AdviseMessage", "WBC_KrcLib.AsyncMessage" };

		public object GetService(string progId, string client)
		{
			if (Array.IndexOf(progIds, progId) < 0)
				throw new COMException("Class not registered: " + progId, unchecked((int)0x80040154));
			return new KrcService();
		}
	}

	/// <summary>
	/// One service as the factory gives it. Its last error and its advised consumer are its own;
	/// the controller's state is shared by all services.
	/// </summary>
	internal sealed class KrcService : IKSyncError, IKAsyncError, ICKSyncVar2, ICKAsyncVar2, ICKSyncMotion,
		ICKAsyncMotion, ICKSyncCrossLog, ICKAdviseMessage, ICKAsyncMessage
	{
		private const int E_FAIL = unchecked((int)0x80004005);
		private const string PosAct = "$POS_ACT";

		private static readonly object controller = new object();
		private static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
		private static readonly List<SetInfoJob> setInfoJobs = new List<SetInfoJob>();
		private static readonly Dictionary<int, Entry> messages = new Dictionary<int, Entry>();
		private static readonly List<KrcService> consumers = new List<KrcService>();
		private static readonly List<string> crossLog = new List<string>();
		private static readonly BlockingCollection<Action> callbacks = StartCallbacks();
		private static bool logOn;
		private static int lastHandle;

		private TKMessage lastError;
		private ICKConsumeMessage consumer;
		private int filter;

		static KrcService()
		{
			Table("")[PosAct] = "{X 0, Y 0, Z 0, A 0, B 0, C 0}";
		}

		private sealed class SetInfoJob
		{
			public ICKCallbackVar2 Callback;
			public int ID;
			public string Path;
			public string Name;
		}

		private sealed class Entry
		{
			public ICKCallbackMessage Sender;
			public int SenderID;
			public int Type;
			public bool Dialog;
		}

		private sealed class KrcFault : Exception
		{
			public readonly TKMessage Error;

			public KrcFault(int number, string key, string parameter)
				: base(key + ": " + parameter)
			{
				Error.bstrCause = "Cross3Krc";
				Error.bstrDBModule = "Cross3Krc";
				Error.bstrDBMessage = key;
				Error.nMessage = number;
				Error.eMessageType = EKMessageType.QUITT_MSG;
				Error.varParams = new string[] { parameter };
				Error.varDBParams = new bool[1];
			}
		}

		#region the controller's thread and calls

		private static BlockingCollection<Action> StartCallbacks()
		{
			BlockingCollection<Action> queue = new BlockingCollection<Action>();
			Thread thread = new Thread(() =>
			{
				foreach (Action callback in queue.GetConsumingEnumerable())
				{
					try { callback(); }
					catch (Exception) { }
				}
			});
			thread.IsBackground = true;
			thread.Start();
			return queue;
		}

		private static void Post(Action callback)
		{
			callbacks.Add(callback);
		}

		private static object Run(string call, Func<object> work)
		{
			lock (controller)
			{
				if (logOn)
					crossLog.Add(call);
				return work();
			}
		}

		private object Sync(string call, Func<object> work)
		{
			try
			{
				return Run(call, work);
			}
			catch (KrcFault fault)
			{
				lastError = fault.Error;
				throw new COMException(fault.Message, E_FAIL);
			}
		}

		private static void Async(IKCallbackError callback, int nID, string call, Func<object> work, Action<object> done)
		{
			lock (controller)
			{
				try
				{
					object result = Run(call, work);
					Post(() => done(result));
				}
				catch (KrcFault fault)
				{
					TKMessage error = fault.Error;
					Post(() => callback.OnError(nID, ref error));
				}
			}
		}

		/// <summary>
		/// The cross log's line for a call; the empty path of the calls without one is left out.
		/// </summary>
		private static string Call(string name, params object[] args)
		{
			return name + " " + string.Join(" ", Array.FindAll(args, a => !"".Equals(a)));
		}

		public TKMessage GetLastError()
		{
			return lastError;
		}

		#endregion

		#region variables

		private static Dictionary<string, string> Table(string path)
		{
			Dictionary<string, string> table;
			if (!tables.TryGetValue(path, out table))
			{
				table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				tables.Add(path, table);
			}
			return table;
		}

		private static string Show(string path, string name)
		{
			string value;
			if (!Table(path).TryGetValue(name, out value))
				throw new KrcFault(1, "UnknownVariable", name);
			return value;
		}

		private static object Store(string path, string name, string value)
		{
			Table(path)[name] = value;
			foreach (SetInfoJob job in setInfoJobs)
			{
				if (job.Path == path && string.Equals(job.Name, name, StringComparison.OrdinalIgnoreCase))
				{
					SetInfoJob j = job;
					Post(() => j.Callback.OnSetInfo(j.ID, value));
				}
			}
			return value;
		}

		private static object StoreAll(string[] names, string[] values)
		{
			for (int i = 0; i < names.Length; i++)
				Store("", names[i], values[i]);
			return null;
		}

		private static object StartSetInfo(ICKCallbackVar2 callback, int nID, string path, string name)
		{
			string value = Show(path, name);
			setInfoJobs.Add(new SetInfoJob { Callback = callback, ID = nID, Path = path, Name = name });
			return value;
		}

		public void EditVar(string name, string value) { Sync(Call("EditVar", name, value), () => Store("", name, value)); }
		public void SetVar(string name, string value) { SetVarDP("", name, value); }
		public void SetVarDP(string path, string name, string value) { Sync(Call("SetVar", path, name, value), () => Store(path, name, value)); }
		public string ShowVar(string name) { return ShowVarDP("", name); }
		public string ShowVarDP(string path, string name) { return (string)Sync(Call("ShowVar", path, name), () => Show(path, name)); }
		public void SetMultiVar(string[] names, string[] values) { Sync(Call("SetMultiVar", names), () => StoreAll(names, values)); }
		public object ShowMultiVar(string[] names) { return Sync(Call("ShowMultiVar", names), () => Array.ConvertAll(names, n => Show("", n))); }

		public void EditVar(ICKCallbackVar2 callback, int nID, string name, string value)
		{
			Async(callback, nID, Call("EditVar", name, value), () => Store("", name, value), r => callback.OnEditVar(nID));
		}

		public void SetInfo(ICKCallbackVar2 callback, int nID, string name, int minRecTime)
		{
			SetInfoDP(callback, nID, "", name, minRecTime);
		}

		public void SetInfoDP(ICKCallbackVar2 callback, int nID, string path, string name, int minRecTime)
		{
			Async(callback, nID, Call("SetInfo", path, name), () => StartSetInfo(callback, nID, path, name), r => callback.OnSetInfo(nID, (string)r));
		}

		public void SetMultiVar(ICKCallbackVar2 callback, int nID, string[] names, string[] values)
		{
			Async(callback, nID, Call("SetMultiVar", names), () => StoreAll(names, values), r => callback.OnSetMultiVar(nID));
		}

		public void ShowMultiVar(ICKCallbackVar2 callback, int nID, string[] names)
		{
			Async(callback, nID, Call("ShowMultiVar", names), () => Array.ConvertAll(names, n => Show("", n)), r => callback.OnShowMultiVar(nID, r));
		}

		public void SetVar(ICKCallbackVar2 callback, int nID, string name, string value)
		{
			SetVarDP(callback, nID, "", name, value);
		}

		public void SetVarDP(ICKCallbackVar2 callback, int nID, string path, string name, string value)
		{
			Async(callback, nID, Call("SetVar", path, name, value), () => Store(path, name, value), r => callback.OnSetVar(nID));
		}

		public void ShowVar(ICKCallbackVar2 callback, int nID, string name)
		{
			ShowVarDP(callback, nID, "", name);
		}

		public void ShowVarDP(ICKCallbackVar2 callback, int nID, string path, string name)
		{
			Async(callback, nID, Call("ShowVar", path, name), () => Show(path, name), r => callback.OnShowVar(nID, (string)r));
		}

		public void Cancel(int nID)
		{
			Run(Call("Cancel", nID), () => setInfoJobs.RemoveAll(job => job.ID == nID));
		}

		#endregion

		#region motion

		private static List<KeyValuePair<string, double>> Position(string text)
		{
			List<KeyValuePair<string, double>> components = new List<KeyValuePair<string, double>>();
			string t = (text ?? "").Trim();
			if (t.Length < 3 || t[0] != '{' || t[t.Length - 1] != '}')
				throw new KrcFault(2, "MalformedPosition", text);
			foreach (string component in t.Substring(1, t.Length - 2).Split(','))
			{
				string[] nameValue = component.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				double value;
				if (nameValue.Length != 2 || !char.IsLetter(nameValue[0][0]) ||
					!double.TryParse(nameValue[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
					throw new KrcFault(2, "MalformedPosition", text);
				components.Add(new KeyValuePair<string, double>(nameValue[0], value));
			}
			return components;
		}

		private static object Move(string position, bool relative)
		{
			List<KeyValuePair<string, double>> target = Position(position);
			if (relative)
			{
				List<KeyValuePair<string, double>> actual = Position(Show("", PosAct));
				foreach (KeyValuePair<string, double> c in target)
				{
					int i = actual.FindIndex(a => string.Equals(a.Key, c.Key, StringComparison.OrdinalIgnoreCase));
					if (i < 0)
						actual.Add(c);
					else
						actual[i] = new KeyValuePair<string, double>(actual[i].Key, actual[i].Value + c.Value);
				}
				target = actual;
			}
			return Store("", PosAct, "{" + string.Join(", ", target.ConvertAll(
				c => c.Key + " " + c.Value.ToString("R", CultureInfo.InvariantCulture))) + "}");
		}

		public void Lin(string position) { Sync(Call("Lin", position), () => Move(position, false)); }
		public void LinRel(string position) { Sync(Call("LinRel", position), () => Move(position, true)); }
		public void Ptp(string position) { Sync(Call("Ptp", position), () => Move(position, false)); }
		public void PtpRel(string position) { Sync(Call("PtpRel", position), () => Move(position, true)); }

		public void Lin(ICKCallbackMotion callback, int nID, string position)
		{
			Async(callback, nID, Call("Lin", position), () => Move(position, false), r => callback.OnLin(nID));
		}

		public void LinRel(ICKCallbackMotion callback, int nID, string position)
		{
			Async(callback, nID, Call("LinRel", position), () => Move(position, true), r => callback.OnLinRel(nID));
		}

		public void Ptp(ICKCallbackMotion callback, int nID, string position)
		{
			Async(callback, nID, Call("Ptp", position), () => Move(position, false), r => callback.OnPtp(nID));
		}

		public void PtpRel(ICKCallbackMotion callback, int nID, string position)
		{
			Async(callback, nID, Call("PtpRel", position), () => Move(position, true), r => callback.OnPtpRel(nID));
		}

		#endregion

		#region cross log

		public void ClearCrossLog()
		{
			lock (controller)
				crossLog.Clear();
		}

		public void SaveCrossLog(string fileName)
		{
			lock (controller)
				File.WriteAllLines(fileName, crossLog.ToArray());
		}

		public void SetLogOption(bool logOn)
		{
			lock (controller)
				KrcService.logOn = logOn;
		}

		public void ShowMaximized()
		{
			Show("maximized");
		}

		public void ShowMinimized()
		{
			Show("minimized");
		}

		public void ShowNormal()
		{
			Show("normal");
		}

		/// <summary>
		/// Stands for the log window: prints the state it is shown in, then the cross log.
		/// </summary>
		private static void Show(string state)
		{
			lock (controller)
			{
				Console.WriteLine("Cross log, " + state + ":");
				crossLog.ForEach(Console.WriteLine);
			}
		}

		#endregion

		#region messages

		public void Advise(ICKConsumeMessage consumer, int filter)
		{
			Run(Call("Advise", filter), () =>
			{
				this.consumer = consumer;
				this.filter = filter;
				if (!consumers.Contains(this))
					consumers.Add(this);
				return null;
			});
		}

		public void Unadvise()
		{
			Run(Call("Unadvise"), () => consumers.Remove(this));
		}

		private static object Add(ICKCallbackMessage callback, int nID, int handle, int type, bool dialog, Action<ICKConsumeMessage> deliver)
		{
			messages.Add(handle, new Entry { Sender = callback, SenderID = nID, Type = type, Dialog = dialog });
			Tell(type, deliver);
			return handle;
		}

		/// <summary>
		/// Passes a call to each advised consumer whose filter takes the message's type.
		/// </summary>
		private static void Tell(int type, Action<ICKConsumeMessage> call)
		{
			foreach (KrcService service in consumers)
			{
				ICKConsumeMessage c = service.consumer;
				if ((service.filter & type) != 0)
					Post(() => call(c));
			}
		}

		/// <summary>
		/// Takes a message off the list, tells its sender through tellSender and the consumers
		/// through OnSubMessage; an unknown handle does nothing.
		/// </summary>
		private static void Take(int handle, Action<Entry> tellSender)
		{
			Entry entry;
			if (!messages.TryGetValue(handle, out entry))
				return;
			messages.Remove(handle);
			if (tellSender != null)
				Post(() => tellSender(entry));
			Tell(entry.Type, c => c.OnSubMessage(handle));
		}

		public int AddMessage(ICKCallbackMessage callback, int nID, ref TKMessage message)
		{
			TKMessage m = message;
			m.nMessageHandle = Interlocked.Increment(ref lastHandle);
			Sync(Call("AddMessage", m.bstrDBModule, m.nMessage), () =>
				Add(callback, nID, m.nMessageHandle, (int)m.eMessageType, false, c => c.OnAddMessage(ref m)));
			return message.nMessageHandle = m.nMessageHandle;
		}

		public int AddDialog(ICKCallbackMessage callback, int nID, ref TKDialog dialog)
		{
			TKDialog d = dialog;
			d.nMessageHandle = Interlocked.Increment(ref lastHandle);
			Sync(Call("AddDialog", d.bstrDBModule, d.nMessage), () =>
				Add(callback, nID, d.nMessageHandle, (int)d.eDialogType, true, c => c.OnAddDialog(ref d)));
			return dialog.nMessageHandle = d.nMessageHandle;
		}

		public void SubMessage(ICKCallbackMessage callback, int nID, int messageHandle)
		{
			Sync(Call("SubMessage", messageHandle), () => { Take(messageHandle, null); return null; });
		}

		/// <summary>
		/// Confirms one message, or with handle 0 every open message that is not a dialog.
		/// </summary>
		public void Confirm(IKCallbackError client, int nID, int nMessageHandle)
		{
			Sync(Call("Confirm", nMessageHandle), () =>
			{
				foreach (KeyValuePair<int, Entry> message in new List<KeyValuePair<int, Entry>>(messages))
				{
					int handle = message.Key;
					if (handle == nMessageHandle || (nMessageHandle == 0 && !message.Value.Dialog))
						Take(handle, e => e.Sender.OnConfirm(e.SenderID, handle));
				}
				return null;
			});
		}

		public void Answer(IKCallbackError client, int nID, int nMessageHandle, short nAnswer)
		{
			Sync(Call("Answer", nMessageHandle, nAnswer), () =>
			{
				Take(nMessageHandle, e => e.Sender.OnAnswer(e.SenderID, nMessageHandle, nAnswer));
				return null;
			});
		}

		#endregion
	}
}
