/*
 * Holds typed settings read from an XML file in which each child of the root element is one
 * setting with name, type and value attributes. LoadFromFile replaces the whole table, and
 * GetValue returns the stored object, which callers cast to the type the file declared.
 */
using System.IO;
using System.Xml;
using System.Collections;

namespace ADCHNET
{
	/// <summary>
	/// Reads name/value pairs from a configuration file in xml
	/// </summary>
	public class Configuration
	{
		private Hashtable mConfigurationTable;

		public Configuration()
		{
			mConfigurationTable = new Hashtable();
		}

		/// <summary>
		/// Returns null for a missing key.
		/// </summary>
		public object GetValue(string key)
		{
			if (mConfigurationTable.ContainsKey(key))
			{
				return mConfigurationTable[key];
			}

			return null;
		}

		public void SetValue(string key, object value)
		{
			mConfigurationTable[key] = value;
		}

		public void LoadFromFile(string file)
		{
			// The table is cleared first, so a file that fails midway leaves only the settings
			// read before the failure.
			mConfigurationTable.Clear();

			XmlDocument doc = new XmlDocument();
			// No resolver is set, so external DTDs and entities referenced by the file are not
			// fetched.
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
					
					string name = el.GetAttribute("name");
					string type = el.GetAttribute("type");
					object value = null;

					// Only string, int, long and bool values are converted; any other type stores
					// null under the name, and a bad number or boolean throws from Parse.
					if (type == "string")
					{
						value = el.GetAttribute("value");
					}
					else if (type == "int")
					{
						value = int.Parse(el.GetAttribute("value"));
					}
					else if (type == "long")
					{
						value = long.Parse(el.GetAttribute("value"));
					}
					else if (type == "bool")
					{
						value = bool.Parse(el.GetAttribute("value"));
					}

					SetValue(name, value);
				}
			}
		}

	}
}
