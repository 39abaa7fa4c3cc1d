/*
 * Keeps registered users, each with a password and a table of privilege flags, keyed by private id
 * in one static Hashtable, so every Users instance sees the same entries. LoadFromFile fills the
 * table from an XML file whose root children are users and whose grandchildren are privileges.
 * GetPrivilege answers for unknown ids from the entry named default. Enumeration walks a copy of
 * the users taken when GetEnumerator is called.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;

namespace ADCHNET
{
	public sealed class Users : IEnumerable
	{
		private static Hashtable mUserTable = new Hashtable();

		public void LoadFromFile(string file) 
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, external resources referenced by the document are not fetched.
			doc.XmlResolver = null;

			using (FileStream stream = new FileStream(file, FileMode.Open)) {
				doc.Load(stream);
			}

			XmlElement root = doc.DocumentElement;

			foreach (XmlNode userElement in root) {
				if (userElement is XmlElement) {
					XmlElement e = userElement as XmlElement;
					string privateId = e.GetAttribute("privateId");
					string password = e.GetAttribute("password");

					// A user element without a privateId attribute becomes the default entry that
					// GetPrivilege falls back to.
					if (privateId == "") {
						privateId = "default";
					}
					// For a duplicate id the first password is kept, but the privileges listed
					// under the later element are still applied to that first entry.
					this.AddUser(privateId, password);

					foreach (XmlNode privilegeElement in e.ChildNodes) {
						if (privilegeElement is XmlElement) {
							XmlElement el = privilegeElement as XmlElement;

							string privilegeType = el.GetAttribute("type");
							string privilegeValue = el.GetAttribute("value");

							// Type names match case-insensitively; an unknown name, or a value
							// bool.Parse rejects, throws and stops the load, leaving the users
							// added so far in place.
							PrivilegeTypeCode type = (PrivilegeTypeCode) Enum.Parse(typeof(PrivilegeTypeCode), privilegeType, true);
							bool    value = bool.Parse(privilegeValue);

							this.SetPrivilege(privateId, type, value);
						}
					}
				}
			}
		}
		
		public void AddUser(string privateId, string password)
		{
			User user = new User(privateId, password);
			// Existing ids are left untouched, so adding cannot overwrite a password.
			if (!mUserTable.ContainsKey(privateId)) {
				mUserTable.Add(privateId, user);
			}
		}

		public void RemoveUser(string privateId)
		{
			if (mUserTable.ContainsKey(privateId)) {
				mUserTable.Remove(privateId);
			}
		}

		public string GetPassword(string privateId)
		{
			if (mUserTable.ContainsKey(privateId)) {
				return ((User) mUserTable[privateId]).Password;
			}
			return null;
		}

		public void SetPassword(string privateId, string password)
		{
			if (mUserTable.ContainsKey(privateId)) {
				((User) mUserTable[privateId]).Password = password;
			}
		}

		public bool GetPrivilege(string privateId, PrivilegeTypeCode type) 
		{
			if (mUserTable.ContainsKey(privateId)) {
				// A privilege missing from the user's table unboxes null and throws, so every
				// privilege queried must be set; ids that are not registered use the default
				// entry, which must exist.
				return (bool) ((User)mUserTable[privateId]).Privileges[type];
			}
			return (bool) ((User)mUserTable["default"]).Privileges[type];
		}

		public void SetPrivilege(string privateId, PrivilegeTypeCode type, bool value)
		{
			if (mUserTable.ContainsKey(privateId)) {
				((User) mUserTable[privateId]).Privileges[type] = value;
			}
		}

		public bool IsRegistered(string privateId) 
		{
			return mUserTable.ContainsKey(privateId);
		}

		// For IEnumerable
		public IEnumerator GetEnumerator()
		{
			ArrayList users = new ArrayList(mUserTable.Values);
			return new UserEnumerator(users);
		}
	}

	/// <summary>
	/// The privilege table maps PrivilegeTypeCode values to boxed bools and is handed out directly,
	/// so callers change it in place.
	/// </summary>
	public sealed class User
	{
		private string      mPrivateId;
		private string      mPassword;
		private Hashtable	mPrivileges;

		public User(string privateId, string password)
		{
			mPrivateId  = privateId;
			mPassword   = password;
			mPrivileges = new Hashtable();
		}

		public string PrivateId
		{
			get {
				return mPrivateId;
			}
		}

		public string Password 
		{
			get {
				return mPassword;
			}
			set {
				mPassword = value;
			}
		}

		public Hashtable Privileges
		{
			get {
				return mPrivileges;
			}
		}
	}

	/// <summary>
	/// Starts before index 0; Current is valid only after MoveNext has returned true, and at the
	/// end MoveNext keeps returning false without moving.
	/// </summary>
	public sealed class UserEnumerator : IEnumerator 
	{
		private ArrayList    mList;
		private int          mIndex;

		// Constructor taking the List to enumerate.
		public UserEnumerator(ArrayList userList) 
		{
			mList = userList;
			mIndex = -1;
		}

		// Defines the object that is returned by the call to Current.
		public object Current 
		{
			get { 
				return(mList[mIndex]);
			}
		}
		
		// Advances the enumerator to the next element of the collection.
		public bool MoveNext() 
		{
			if (mIndex >= mList.Count - 1) { // Avoid out of range
				return false;
			}
			else {
				mIndex++;
			}
			return true;
		}

		// Sets the enumerator to its initial position, 
		// which is before the first element in the collection.
		public void Reset() 
		{
			mIndex = -1;
		}
	}
}
