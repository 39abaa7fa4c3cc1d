/*
 * Maps numeric error codes to messages in one language, read from an XML file in which each
 * element has lang, code and description attributes.
 */
using System.IO;
using System.Xml;
using System.Collections;

namespace ADCHNET
{
	/// <summary>
	/// Load error messages from xml file.
	/// </summary>
	public class Errors
	{
		private Hashtable mErrorTable = new Hashtable();

		/// <summary>
		/// Keeps only elements whose lang equals the requested language; the table is not cleared,
		/// so a second load merges, and later entries overwrite earlier ones with the same code.
		/// </summary>
		public void LoadFromFile(string file, string language)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			using (FileStream stream = new FileStream(file, System.IO.FileMode.Open)) {
				doc.Load(stream);
			}


			XmlElement node = doc.DocumentElement;
			foreach (XmlNode n in node)
			{
				if (n is XmlElement)
				{
					XmlElement el = n as XmlElement;

					string lang = el.GetAttribute("lang");
					// The code is parsed for every element, including other languages, so a
					// non-numeric code anywhere throws.
					int code = int.Parse(el.GetAttribute("code"));
					string description = el.GetAttribute("description");

					if (lang == language)
					{
						SetMessage(code, description);
					}
				}
			}
		}

		public void SetMessage(int errorCode, string message)
		{
			if (!mErrorTable.ContainsKey(errorCode))
			{
				mErrorTable.Add(errorCode, message);
			}
			else
			{
				mErrorTable[errorCode] = message;
			}

		}

		/// <summary>
		/// A missing or empty message comes back as "Unknown Error", so callers always get text.
		/// </summary>
		public string GetMessage(int errorCode)
		{
			string s = (string)mErrorTable[errorCode];
			if (s == null || s == "")
			{
			return "Unknown Error";
			}
			return s;
		}
	}
}
