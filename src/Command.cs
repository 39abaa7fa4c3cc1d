/*
 * Models one ADC protocol line: a one-letter message type, a three-letter action code, optional
 * source and target session ids, and an ordered parameter list. ParseMessage fills these fields
 * from a line and unescapes the parameters; GetMessage, also used by ToString, rebuilds the line
 * with spaces, newlines and backslashes escaped. Named parameters are plain strings that begin
 * with their name, e.g. "NIbob" for NI. The static helpers convert between UTF-8 bytes and text
 * and split received text into one Command per non-blank line.
 */
using System;
using System.Text;
using System.Collections;
using ADCHNET.Utilities;

namespace ADCHNET
{
	/// <summary>
	/// Abstracts an ADC command
	/// </summary>
	public class Command
	{
		private string mMessageType;
		private string mActionType;
		/// <summary>
		/// Source session id; empty unless set by a constructor or parsed from a B, D, F or U line.
		/// </summary>
		private string mSid;
		/// <summary>
		/// Target session id, used only by D commands.
		/// </summary>
		private string mTargetSid;
		/// <summary>
		/// Parameters in order, stored unescaped; a named parameter is its name followed directly
		/// by its value.
		/// </summary>
		private ArrayList mParameters;

		/// <summary>
		/// Message type letters; they decide which session ids follow the action code.
		/// </summary>
		public static readonly string MessageTypeBroadcast	= "B";
		public static readonly string MessageTypeClient		= "C";
		public static readonly string MessageTypeDirect		= "D";
		public static readonly string MessageTypeFeature	= "F";
		public static readonly string MessageTypeHub		= "H";
		public static readonly string MessageTypeInfo		= "I";
		public static readonly string MessageTypeUDP		= "U";

		public static readonly string ActionSTA				= "STA";
		public static readonly string ActionSUP				= "SUP";
		public static readonly string ActionSID				= "SID";
		public static readonly string ActionINF				= "INF";
		public static readonly string ActionMSG				= "MSG";
		public static readonly string ActionSCH				= "SCH";
		public static readonly string ActionRES				= "RES";
		public static readonly string ActionCTM				= "CTM";
		public static readonly string ActionRCM				= "RCM";
		public static readonly string ActionGPA				= "GPA";
		public static readonly string ActionPAS				= "PAS";
		public static readonly string ActionQUI				= "QUI";
		public static readonly string ActionDSC				= "DSC";
		public static readonly string ActionGET				= "GET";
		public static readonly string ActionGFI				= "GFI";
		public static readonly string ActionSND				= "SND";
		public static readonly string ActionNTD				= "NTD";


		/// <summary>
		/// Starts with empty session ids and no parameters; the type and action stay null until set
		/// or parsed.
		/// </summary>
		public Command()
		{
			mParameters = new ArrayList();
			mSid = "";
			mTargetSid = "";
		}

		public Command(string messageType, string actionType): this()
		{
			mMessageType = messageType;
			mActionType = actionType;
		}

		public Command(string messageType, string actionType, string sid): this()
		{
			mMessageType = messageType;
			mActionType = actionType;
			mSid = sid;
		}

		public Command(string messageType, string actionType, string sid, string targetSid): this()		
		{
			mMessageType = messageType;
			mActionType = actionType;
			mSid = sid;
			mTargetSid = targetSid;
		}

		/// <summary>
		/// Parses a command given an input string
		/// </summary>
		/// <param name="message">Command serialized</param>
		public void ParseMessage(string message)
		{
			// The line must have at least four characters, the type letter followed by the action
			// code; shorter input throws.
			mMessageType = message.Substring(0, 1);
			mActionType = message.Substring(1, 3);

			// Tokens are split on single spaces, so consecutive spaces produce empty parameters;
			// token 0 is the type plus action.
			string[] parts = message.Split(' ');

			int pos = 1;

			// B, D, F and U lines carry the sender's SID as the next token, and D also carries the
			// target SID after it; a line missing these tokens throws.
			if (mMessageType == MessageTypeBroadcast || mMessageType == MessageTypeDirect || mMessageType == MessageTypeFeature || mMessageType == MessageTypeUDP)
			{
				mSid = parts[pos];
				pos++;
			}

			if (mMessageType == MessageTypeDirect)
			{
				mTargetSid = parts[pos];
				pos++;
			}

			int i;
			for (i = pos; i < parts.Length; i++)
			{
				StringBuilder value = new StringBuilder();
				int j;
				// Undoes escaping: \s becomes a space, \n a newline, and a backslash before any
				// other character yields that character, so \\ gives one backslash; a trailing
				// lone backslash is kept. E.g. hi\sthere becomes "hi there".
				for (j = 0; j < parts[i].Length; j++)
				{
					char c = parts[i][j];
					if (c == '\\' && j + 1 < parts[i].Length)
					{
						j++;
						c = parts[i][j] == 's' ? ' ' : parts[i][j] == 'n' ? '\n' : parts[i][j];
					}
					value.Append(c);
				}
				mParameters.Add(value.ToString());
			}
		}

		/// <summary>
		/// Returns a string representation of a command.
		/// </summary>
		/// <returns>command serialized</returns>
		public string GetMessage()
		{
			string result = mMessageType + mActionType;
			// For the header, B, F and U add the SID, D adds the SID and target SID, and other
			// types such as I, H and C add neither.
			if (mMessageType == MessageTypeBroadcast || mMessageType == MessageTypeFeature || mMessageType == MessageTypeUDP)
			{
				result += " " + mSid + " ";
			}
			else if (mMessageType == MessageTypeDirect)
			{
				result += " " + mSid + " " + mTargetSid + " ";
			}
			else
			{
				result += " ";
			}

			int i;
			for (i = 0; i < mParameters.Count; i++)
			{
				string value = (string)mParameters[i];
				// Backslashes are doubled first so that the backslashes added for spaces and
				// newlines are not doubled again; e.g. a b\c serializes as a\sb\\c.
				value = value.Replace("\\", "\\\\");
				value = value.Replace(" ", "\\s");
				value = value.Replace("\n", "\\n");
				result += value + " ";
			}

			// Trim removes the space left after the last token.
			result = result.Trim();
			return result;
		}

		public string GetParam(int i)
		{
			// Positional access; an index past the last parameter throws from ArrayList.
			return (string)mParameters[i];
		}

		public void AddParam(string value)
		{
			mParameters.Add(value);
		}

		public string ActionType
		{
			get {return mActionType;}
		}

		public string MessageType
		{
			get {return mMessageType;}
		}

		public string SessionId
		{
			get {return mSid;}
		}

		public string TargetSessionId
		{
			get {return mTargetSid;}
		}

		public int ParamCount
		{
			get {return mParameters.Count;}
		}

		/// <summary>
		/// Matches the first parameter that starts with the name and is strictly longer than it, so
		/// a name with an empty value, such as a bare PD, is not found.
		/// </summary>
		public bool HasParam(string name)
		{
			foreach (string s in mParameters)
			{
				if (s.Length > name.Length)
				{
					if (name == s.Substring(0,name.Length))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the text after the name in the first match, e.g. "NI" on "NIbob" gives "bob", or
		/// an empty string when nothing matches.
		/// </summary>
		public string GetParam(string name)
		{
			foreach (string s in mParameters)
			{
				if (s.Length > name.Length)
				{
					if (name == s.Substring(0,name.Length))
					{
						return s.Substring(name.Length, s.Length - name.Length);
					}
				}
			}

			return "";
		}

		/// <summary>
		/// Name and value are joined without a separator, the form that HasParam and GetParam
		/// expect.
		/// </summary>
		public void AddParam(string name, string value)
		{
			string p = name + value;
			mParameters.Add(p);
		}

		/// <summary>
		/// Unlike HasParam, this also matches a parameter equal to the name itself, and it removes
		/// only the first match.
		/// </summary>
		public void RemoveParam(string name)
		{
			for (int i = 0; i < mParameters.Count; i++)
			{
				string s = (string)mParameters[i];
				if (s.Length >= name.Length)
				{
					if (name == s.Substring(0, name.Length))
					{
						mParameters.RemoveAt(i);
						return;
					}
				}
			}
		}

		/// <summary>
		/// Decodes a buffer into a ADC command
		/// </summary>
		/// <param name="buffer">Buffer containing the ADC command to decode</param>
		/// <param name="length">Number of characters in buffer to decode</param>
		/// <returns>ADC command in serailized form</returns>
		public static string DecodeMessage(byte[] buffer, int length)
		{
			// Decodes only the first length bytes as UTF-8 and trims surrounding whitespace,
			// including the line's trailing newline.
			string result = Encoding.UTF8.GetString(buffer, 0, length);
			
			result = result.Trim();
			
			return result;
		}

		/// <summary>
		/// Encodes an ADC command into a byte buffer
		/// </summary>
		/// <param name="message">Serialized command</param>
		/// <returns></returns>
		public static byte[] EncodeMessage(string message)
		{
			// Each outgoing line ends with exactly one newline, the separator that ProcessMessage
			// splits on.
			message = message.Trim();
			message +="\n";
						
			return Encoding.UTF8.GetBytes(message);
		}

		public static Command[] ProcessMessage(string message)
		{
			ArrayList commands = new ArrayList();
		
			// Splits the text into lines and parses each non-blank one; e.g. "HSUP ADBASE\n\nBINF
			// AAAB NIbob" yields two commands.
			string[] parts = message.Split( '\n' );

			foreach (string segment in parts)
			{
				string part = segment.Trim();
				if (part.Length > 0)
				{
					Command c = new Command();
					c.ParseMessage(part);
					commands.Add(c);
				}
			}

			Command[] result = new Command[commands.Count];
			commands.CopyTo(result);

			return result;
		}

		public override string ToString()
		{
			// ToString returns the wire form, so callers pass command.ToString() straight to Send.
			return GetMessage();
		}
	}
}
