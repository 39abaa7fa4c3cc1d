/*
 * Routes log messages to the handlers attached to the static Logger.EventLogged delegate, wrapping
 * each one in a LoggerEventArgs that carries its code and timestamp.
 */
using System;

namespace ADCHNET
{
	public class LoggerEventArgs : EventArgs
	{
		private DateTime mDate;
		private string mMessage;
		private LoggerEventCode mCode;

		public LoggerEventArgs(string message, LoggerEventCode code, DateTime date)
		{
			mMessage = message;
			mDate = date;
			mCode = code;
		}

		#region Properties
		public string Message
		{
			get {return mMessage;}
		}
		public DateTime Date
		{
			get {return mDate;}
		}
		public LoggerEventCode Code
		{
			get {return mCode;}
		}
		#endregion
	}

	public class Logger
	{
		public static LoggerEventHandler EventLogged;

		public static void Log(string message, LoggerEventCode code)
		{
			if (EventLogged != null)
			{
				// With no subscriber the message is dropped; the sender is null and the time is
				// local time.
				EventLogged(null, new LoggerEventArgs(message, code, DateTime.Now));
			}
		}
	}
}
