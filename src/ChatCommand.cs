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
		/// <param name="message">Chat text, as Command unescaped it</param>
		public void ParseMessage(string message)
		{
			string[] parts = message.Split(' ');
			mIdentifier = parts[0];

			int i;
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
