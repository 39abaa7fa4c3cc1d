using System.Text;
using System.Collections;

namespace ADCHNET
{
	/// <summary>
	/// Abstracts a command typed in the chat, such as "/kick bob"
	/// </summary>
	public class ChatCommand
	{
		private string mIdentifier;
		private ArrayList mParameters;

		public ChatCommand()
		{
			mIdentifier = "";
			mParameters = new ArrayList();
		}

		/// <summary>
		/// Parses a chat command given the text of a MSG parameter
		/// </summary>
		/// <param name="message">Chat text, ADC-escaped</param>
		public void ParseMessage(string message)
		{
			StringBuilder text = new StringBuilder();

			int i;
			for (i = 0; i < message.Length; i++)
			{
				char c = message[i];
				if (c == '\\' && i + 1 < message.Length)
				{
					i++;
					c = message[i] == 's' ? ' ' : message[i] == 'n' ? '\n' : message[i];
				}
				text.Append(c);
			}

			string[] parts = text.ToString().Split(' ');
			mIdentifier = parts[0];

			for (i = 1; i < parts.Length; i++)
			{
				mParameters.Add(parts[i]);
			}
		}

		public string GetParam(int i)
		{
			if (i < mParameters.Count)
			{
				return (string)mParameters[i];
			}

			return "";
		}

		public string Identifier
		{
			get {return mIdentifier;}
		}
	}
}
