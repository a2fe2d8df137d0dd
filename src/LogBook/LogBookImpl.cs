/*
 * Bridges the log-book interface to the event log. Add turns a LogData's type and class into the
 * event log's category and level and writes one user-level entry. The CreateLog overloads build
 * LogDataImpl objects that callers can pass back to Add. LogDataImpl keeps every value in one
 * TKLog record, and its properties read straight from that record. Enumeration, export, printing
 * and the entry limit throw NotSupportedException.
 */
using System;
using BelneVel.KrcEventLog;
namespace BelneVel.KRCModel.LogBook
{
	/// <summary>
	/// Summary description for LogBook.
	/// </summary>
	public class LogBookImpl : ModelElementImpl, ILogBook
	{

		public LogBookImpl(ModelElementImpl Parent)
			:base(Parent)
		{

		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose (disposing);
		}


		#region ILogBook Members

		/// <summary>
		/// Maps each of the five known LogTypes to the LogCategory of the same name, and each of
		/// the three known LogClasses to a LogType, with Information becoming Info. Any other
		/// value, Unknown included, falls to Nothing instead of failing.
		/// </summary>
		void ILogBook.Add(LogData log)
		{
			LogType    logType;

			LogCategory logCategory;
							switch (log.Type)
							{
								case LogData.LogTypes.Alarm:
									logCategory = LogCategory.Alarm;
									break;
								case LogData.LogTypes.Diagnose:
									logCategory = LogCategory.Diagnose;
									break;
								case LogData.LogTypes.Inform:
									logCategory = LogCategory.Inform;
									break;
                                case LogData.LogTypes.Dialog:
                                logCategory = LogCategory.Dialog;
                                    break;
                                case LogData.LogTypes.Order:
                                    logCategory = LogCategory.Order;
                                    break;
								default:
									logCategory = LogCategory.Nothing;
									break;
							}
			switch (log.Class)
							{
								case LogData.LogClasses.Error:
									logType = LogType.Error;
									break;
								case LogData.LogClasses.Warning:
									logType = LogType.Warning;
									break;
								case LogData.LogClasses.Information:
									logType = LogType.Info;
									break;
								default:
									logType = LogType.Nothing;
									break;
							} 
			// The level is always ELogLevel.USR, whatever log.Level holds, and the long message
			// number is narrowed to int for the write.
			KrcEventLog.Log.WriteFormattedEntry(log.Source, 
												ELogLevel.USR, 
												logType,
												logCategory,
												log.DateTime, 
												(int)log.MessageNo, 
												log.DBModuleName, 
												log.DBKey, 
												log.DBShortKey,
												log.Parameters, 
												log.DBParameters, 
												log.Optional);
		}


		/// <summary>
		/// Passes every argument through unchanged; all validation happens in the LogDataImpl
		/// constructor.
		/// </summary>
		LogData ILogBook.CreateLog (LogData.LogClasses logClass,
										LogData.LogTypes   logType,
										string             source,
										uint               messageNo,
										string             dBModuleName,
										string             dBKey,
										string             dBShortKey,
										string[]           parameters,
										bool[]             dbParameters,
										string             optional,
										string             instance, 
										DateTime          time)
		{
			return new LogDataImpl (logClass, logType, source, messageNo, dBModuleName, dBKey, dBShortKey, parameters, dbParameters, optional, instance, time);
		}

		/// <summary>
		/// The short key is the key with "Short" appended, so "Init" gives "InitShort". Optional
		/// text and instance are empty, and the time is the local time of the call.
		/// </summary>
		LogData ILogBook.CreateLog (LogData.LogClasses logClass,
										LogData.LogTypes   logType, 
										string             source, 
										uint               messageNo, 
										string             dBModuleName, 
										string             dBKey,
										params string []   parameters)
		{
			// A new bool array holds only false, so every parameter is flagged false. Sizing it
			// from parameters makes the constructor's length check pass. A null parameters array
			// throws NullReferenceException here, before that check runs.
			bool[] dbParameters = new bool[parameters.Length];

			return new LogDataImpl (logClass, logType, source, messageNo, dBModuleName, dBKey, dBKey + "Short", parameters, dbParameters, "", "", DateTime.Now);
		}

		ILogEnumerator ILogBook.GetLogEnumerator(LogFilters filter)
		{
			throw new NotSupportedException("Please use KrcEventLogReader class from KrcEventLog library!");
		}

		void ILogBook.Export(string fileName, ExportFormats exportFormat, LogFilters filter)
		{
			throw new NotSupportedException();
		}

		void ILogBook.Print(LogFilters filter)
		{
			throw new NotSupportedException();
		}

		int ILogBook.MaxEntries
		{
			get
			{
				throw new NotSupportedException();
			}
			set 
			{
				throw new NotSupportedException();
			}
		}
		#endregion

 
	}
	internal class LogDataImpl : LogData
	{
		internal PrimaryInterOp.Cross3Krc.TKLog tkLog;

		/// <summary>
		/// Adopts a filled record as it is, with no checks. LogNo and Level get values only this
		/// way, since the validating constructor never sets nLogNumber or eLogLevel.
		/// </summary>
		public LogDataImpl (PrimaryInterOp.Cross3Krc.TKLog krcLog)
		{
			tkLog = krcLog;
		}

		public LogDataImpl (LogData.LogClasses logClass,
								LogData.LogTypes   logType,
								string             source,
								uint               messageNo,
								string             dBModuleName,
								string             dBKey,
								string             dBShortKey,
								string[]           parameters,
								bool[]             dbParameters,
								string             optional,
								string             instance,
								DateTime          time)
		{
			#region Error checks
			// Only the empty string fails these comparisons; a null source, module name or key
			// passes them.
			if (source == String.Empty)
			{
				throw new ArgumentException("No Source", "source");
			}
			if (dBModuleName == String.Empty)
			{
				throw new ArgumentException("No ModuleName", "dBModuleName");
			}
			if (dBKey == String.Empty)
			{
				throw new ArgumentException("No Key", "dBKey");
			}
			if (dBShortKey == String.Empty)
			{
				throw new ArgumentException("No Key", "dBShortKey");
			}
			if (messageNo == 0)
			{
				throw new ArgumentOutOfRangeException("number", "Log Number == 0");
			}
			if (logClass == LogClasses.Unknown)
			{
				throw new ArgumentOutOfRangeException("logClass", "Log Class == Unknown");
			}
			if (logType == LogTypes.Unknown)
			{
				throw new ArgumentOutOfRangeException("logType", logType, "Log Type == Unknown");
			}
			if (parameters == null)
			{
				throw new ArgumentNullException("parameters", "Array parameter must not be NULL");
			}
			if (dbParameters == null)
			{
				throw new ArgumentNullException("dbParameters", "Array parameter must not be NULL");
			}
			// Each parameter needs a flag at the same index, so three values need exactly three
			// flags.
			if (parameters.Length != dbParameters.Length)
			{
				throw new ArgumentException("Parameters and dbParameters must have same length", "parameters, dbParameters");
			}
			#endregion

			tkLog.bstrSource    = source;
			tkLog.bstrInstance  = instance;
			// In an unchecked context a number above int.MaxValue wraps. For example, 3000000000
			// is stored as -1294967296, and MessageNo then returns that negative value.
			tkLog.nMessage      = (int) messageNo;
			tkLog.bstrDBModule  = dBModuleName;
			tkLog.bstrDBKey     = dBKey;
			tkLog.bstrDBShortKey = dBShortKey;
			tkLog.varParams     = parameters;
			tkLog.varDBParams   = dbParameters;
			tkLog.bstrOptional  = optional;
			tkLog.nLogClass     = (int) logClass;
			tkLog.nLogType      = (int) logType;

			// The time is stored as high, low and bias stamps; the DateTime property rebuilds it
			// with the matching MessageTime overload.
			Messages.MessageConvert.MessageTime(time, out tkLog.nHighTimeStamp, out tkLog.nLowTimeStamp, out tkLog.nBiasTimeStamp);
		}


		#region LogData Overrides

		public override string Source
		{
			get { return tkLog.bstrSource; }
		}

		public override LogTypes Type
		{
			get { return (LogTypes) tkLog.nLogType; }
		}

		public override LogClasses Class
		{
			get { return (LogClasses) tkLog.nLogClass; }
		}

		public override string Instance
		{
			get { return tkLog.bstrInstance; }
		}

		public override long MessageNo
		{
			get { return tkLog.nMessage; }
		}

		public override long LogNo
		{
			get { return tkLog.nLogNumber; }
		}

		public override LogLevels Level
		{
			get { return (LogLevels) tkLog.eLogLevel; }
		}

		public override string DBModuleName
		{
			get  { return tkLog.bstrDBModule; }
		}

		public override string DBKey
		{
			get { return tkLog.bstrDBKey; }
		}

		public override string DBShortKey
		{
			get { return tkLog.bstrDBShortKey;}
		}

		public override string[] Parameters
		{
			get { return (string[]) tkLog.varParams; }
		}

		public override bool[] DBParameters
		{
			get { return (bool[]) tkLog.varDBParams; }
		}

		public override string Optional
		{
			get { return tkLog.bstrOptional; }
		}

		public override DateTime DateTime
		{
			get { return Messages.MessageConvert.MessageTime(tkLog.nHighTimeStamp, tkLog.nLowTimeStamp, tkLog.nBiasTimeStamp); }


		}
		#endregion

	}
}
