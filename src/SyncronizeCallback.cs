/*
 * Calls each handler of a multicast delegate on the thread that owns its target. For each handler
 * it takes an ISynchronizeInvoke from the target, accepting a Control only once its handle exists.
 * If none is found it falls back to the static instance set by KRCModelImpl.SetSynchronizeInvoke.
 * Handlers that need marshaling are queued with BeginInvoke, and all others run directly through
 * DynamicInvoke, with the sender prepended to the arguments.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

namespace BelneVel.KRCModel
{
	/// <summary>
	/// Helper Class for synchronized Event Handling.
	/// </summary>
    public sealed class SyncronizeCallback
	{
        /// <summary>
        /// Process-wide fallback; null until SetSynchronizeInvoke is called.
        /// </summary>
        internal static ISynchronizeInvoke syncInvoke = null;

        internal static ISynchronizeInvoke GetSyncInvoke(Object target)
        {
            ISynchronizeInvoke syncInvoke = null;

            // A Control without a handle cannot marshal calls, so it yields null here and the
            // fallback is used. A static handler has a null target and also gets the fallback.
            if (target is Control)
            {
                if (((Control)target).IsHandleCreated)
                {
                    syncInvoke = target as ISynchronizeInvoke;
                }
                else
                {
                    if (TraceSwitches.General.TraceWarning)
                    {
                        string msg = string.Format("SyncronizeCallback.Invoke: Target has no Handle: {0}", target.ToString());
                        Trace.WriteLine(msg);
                    }
                }
            }
            else
            {
                syncInvoke = target as ISynchronizeInvoke;
            }

            if (syncInvoke == null)
            {
                // Verwende falls vorhanden, syncInvoke vom RobotPro
                syncInvoke = SyncronizeCallback.syncInvoke;
            }

            // Only traces; the caller still receives this object and then runs the handler
            // directly.
            if (syncInvoke != null && syncInvoke.InvokeRequired == false)
            {
                if (TraceSwitches.General.TraceWarning)
                {
                    string msg = string.Format("SyncronizeCallback.Invoke: No InvokeRequired for Target: {0}", target);
                    Trace.WriteLine(msg);
                }
            }

            return syncInvoke;
        }

		public static void Invoke(object sender, MulticastDelegate callBack, params object[] args)
		{
            if (callBack != null)
            {
                try
                {
                    // Example: sender s with args (a, b) gives (s, a, b), matching a handler whose
                    // first parameter is the sender.
                    object[] fullArgs = new object[args.Length + 1];
                    Array.Copy(args, 0, fullArgs, 1, args.Length);
                    fullArgs[0] = sender;

                    foreach (Delegate del in callBack.GetInvocationList())
                    {
                        ISynchronizeInvoke syncInvoke = GetSyncInvoke(del.Target);

                        if (syncInvoke != null && syncInvoke.InvokeRequired)
                        {
                            // BeginInvoke does not wait, so exceptions from a marshaled handler
                            // arise on the target thread, not in the catch below.
                            syncInvoke.BeginInvoke(del, fullArgs);
                        }
                        else
                        {
                            if (syncInvoke == null)
                            {
                                if (TraceSwitches.General.TraceWarning)
                                {
                                    string msg = string.Format("SyncronizeCallback.Invoke: Use DynamicInvoke for Target: {0} Method: {1}", del.Target, del.Method.ToString());
                                    Trace.WriteLine(msg);
                                }
                            }
                            // Any exception here, including a TargetInvocationException wrapping a
                            // handler's own, leaves the loop, so the handlers after it in the list
                            // are not called.
                            del.DynamicInvoke(fullArgs);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (TraceSwitches.General.TraceError)
                    {
                        Trace.Fail("SyncronizeCallback Invoke: ", ex.Message);
                    }
                }
            }
		}
	}
}
