/*
 * Tracks connected clients by session id, walks each one through the ADC login states and relays
 * the commands they send. A Client reports its events through IClientListener, and
 * OnClientCommandReceived passes each command to DispatchCommand, which looks up a handler by
 * action code. Handlers check the client's state and may advance it: SUP moves Protocol to
 * Identify, INF moves Identify to Verify or Normal, and PAS moves Verify to Normal. A handler
 * returns true only when its command should be relayed to other clients. Message text starting
 * with a slash goes to chat command handlers instead, and iterating the manager yields a snapshot
 * of the clients.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Collections;
using System.Security.Cryptography;
using ADCHNET.Utilities;

namespace ADCHNET
{
	public class ClientManager : IClientListener, IEnumerable
	{
		/// <summary>
		/// Connected clients keyed by session id; AddClient and RemoveClient keep at most one entry
		/// per id.
		/// </summary>
		private Hashtable mClientTable;
		/// <summary>
		/// Maps three-letter action codes to CommandHandler delegates; the keys must be strings,
		/// because DispatchCommand casts them when matching.
		/// </summary>
		private Hashtable mCommandHandlers;
		/// <summary>
		/// Maps a chat command's leading word to a ChatCommandHandler delegate, compared by exact
		/// string equality with ChatCommand.Identifier.
		/// </summary>
		private Hashtable mChatCommandHandlers;
		
		public ClientManager()
		{
			mClientTable = new Hashtable();
			mCommandHandlers = new Hashtable();
			mChatCommandHandlers = new Hashtable();
	
			// Registering the same action code twice would throw, so each protocol action has
			// exactly one handler.
			AddCommandHandler(Command.ActionSUP, new CommandHandler(HandleSUPCommand));
			AddCommandHandler(Command.ActionINF, new CommandHandler(HandleINFCommand));
			AddCommandHandler(Command.ActionPAS, new CommandHandler(HandlePASCommand));
			AddCommandHandler(Command.ActionMSG, new CommandHandler(HandleMSGCommand));
			AddCommandHandler(Command.ActionCTM, new CommandHandler(HandleCTMCommand));
			AddCommandHandler(Command.ActionRCM, new CommandHandler(HandleRCMCommand));
			AddCommandHandler(Command.ActionSCH, new CommandHandler(HandleSCHCommand));

			AddChatCommandHandler("/grant", new ChatCommandHandler(HandleChatCommandGrant));
			AddChatCommandHandler("/revoke", new ChatCommandHandler(HandleChatCommandRevoke));
			AddChatCommandHandler("/kick", new ChatCommandHandler(HandleChatCommandKick));
		}

		//
		// Managing client maintenence
		//
		
		public void AddClient(Client client)
		{
			// A client whose session id is already present is ignored, and the first one stays
			// registered.
			if (!mClientTable.ContainsKey(client.SessionId))
			{
				mClientTable.Add(client.SessionId, client);
			}
		}

		public void RemoveClient(Client client)
		{
			// Removal goes by session id and does nothing when the id is not present.
			if (mClientTable.ContainsKey(client.SessionId))
			{
				mClientTable.Remove(client.SessionId);
			}
		}

		//
		// Command handlers and their management
		//

		public void AddCommandHandler(object identifier, object handler)
		{
			// Identifiers must be unique; the handler is stored as an object and cast to
			// CommandHandler only when a command is dispatched.
			if (mCommandHandlers.Contains(identifier))
			{
				throw new Exception("Command handler already exists: " + identifier + ".");
			}

			mCommandHandlers.Add(identifier, handler);
		}

		public void RemoveCommandHandler(object identifier, object handler)
		{
			// Removal goes by identifier alone and throws when nothing is registered under it.
			if (!mCommandHandlers.Contains(identifier))
			{
				throw new Exception("Command handler doesn't exist: " + identifier + ".");
			}

			mCommandHandlers.Remove(identifier);
		}

		public void AddChatCommandHandler(object identifier, object handler)
		{
			// Same uniqueness rule as for command handlers; the value is cast to
			// ChatCommandHandler at dispatch.
			if (mChatCommandHandlers.Contains(identifier))
			{
				throw new Exception("Chat command handler already exist: " + identifier + ".");
			}

			mChatCommandHandlers.Add(identifier, handler);
		}

		public void RemoveChatCommandHandler(object identifier, object handler)
		{
			if (!mChatCommandHandlers.Contains(identifier))
			{
				throw new Exception("Chat command handler doesn't exists: " + identifier + ".");
			}

			mChatCommandHandlers.Remove(identifier);
		}
		
		//
		// Managing client events
		//

		public void OnClientAuthenticated(Client client)
		{
			// Send client infomration of all other clients to new client
			Command command = null;

			// Sends every other client's INF to the newcomer, so it receives the current user list
			// before the welcome message.
			foreach (Client c in this)
			{
				if (c != client)
				{
					command = c.GetInfo();
					client.Send(command.ToString());
				}
			}

			// Send welcome message
			command = new Command(Command.MessageTypeInfo, Command.ActionMSG);
			// The welcome text is built from the WelcomeMessage and Version configuration values
			// and goes only to the new client.
			command.AddParam(Server.GetConfiguration().GetValue("WelcomeMessage") + " This hub is running " + 
				"ADCH.NET Version " + Server.GetConfiguration().GetValue("Version") + ".");
			client.Send(command.ToString());
		}

		public void OnClientConnected(Client client, ClientEventArgs e)
		{
			// Assumes the socket's remote endpoint is an IP endpoint; only the address is logged,
			// not the port.
			string address = ((System.Net.IPEndPoint)client.Socket.RemoteEndPoint).Address.ToString();
			Logger.Log("[" + client.SessionId + "] Connected from " + address, LoggerEventCode.Client);
		}

		public void OnClientDisconnected(Client client, ClientEventArgs e)
		{
			// Drops the client from the table and unsubscribes, so no further events from it reach
			// this manager.
			RemoveClient(client);
			client.RemoveListener(this);
			Logger.Log("[" + client.SessionId + "] Disconnected", LoggerEventCode.Client);
		}

		public void OnClientCommandReceived(Client client, ClientEventArgs e)
		{
			Logger.Log("[" + client.SessionId + "] Command Received: " + e.Command, LoggerEventCode.Network);
			// Every received command is logged before dispatch, including commands that are later
			// rejected.
			DispatchCommand(client, e.Command);
		}

		public void OnClientCommandSent(Client client, ClientEventArgs e)
		{
			Logger.Log("[" + client.SessionId + "] Command Sent: " + e.Command, LoggerEventCode.Network);
		}

		private void DispatchCommand(Client client, Command command)
		{
			// supported records that a handler exists; valid is that handler's verdict on whether
			// to relay the command.
			bool supported = false;
			bool valid = false;

			// Commands carrying a session id must carry the sender's own
			if ((command.MessageType == Command.MessageTypeBroadcast || command.MessageType == Command.MessageTypeDirect ||
				command.MessageType == Command.MessageTypeFeature) && command.SessionId != client.SessionId)
			{
				// B, D or F commands whose SID differs from the sender's are dropped here, before
				// any handler runs, so a client cannot send under another session id.
				Logger.Log("[" + client.SessionId + "] Session id mismatch: " + command.SessionId, LoggerEventCode.Client);
				return;
			}
		
			// Linear scan for the handler whose key equals the action code; the first match runs
			// and the loop stops.
			foreach(DictionaryEntry entry in mCommandHandlers)
			{
				if ((string)entry.Key == command.ActionType)
				{
					CommandHandler handler = (CommandHandler)entry.Value;
					valid = handler(client, command);
					supported = true;
					break;
				}
			}

			// If the command was valid, then broadcast it to everyone else
			if (valid)
			{
				// Relaying depends on the message type: B goes to all clients, D goes to the
				// target session, and any other type is not relayed even when it is valid.
				if (command.MessageType == Command.MessageTypeBroadcast)
				{
					foreach (Client c in this)
					{
						if (c != client)
						{
							c.Send(command.ToString());
						}
					}

					// Even though it only gets sent to the client once, the client uses to know their SessionId
					client.Send(command.ToString()); 
				}
				else if (command.MessageType == Command.MessageTypeDirect)
				{
					// Every client whose session id equals the target receives the command; if
					// none matches, only the sender's echo below goes out.
					string trg = command.TargetSessionId;

					foreach (Client c in this)
					{
						if (c.SessionId == trg)
						{
							c.Send(command.ToString());
						}
					}

					// The sender receives its own direct command as well.
					client.Send(command.ToString());
				}

			}

			// Reached only when no handler matched; a handler that rejects a command still counts
			// as supported.
			if (!supported)
			{
				Logger.Log("Command Not Supported", LoggerEventCode.Client);
			}
		}

		private void DispatchChatCommand(Client client, ChatCommand command)
		{
			// Unknown chat commands match nothing and are ignored without notice; the handler's
			// return value is not used.
			foreach(DictionaryEntry entry in mChatCommandHandlers)
			{
				if ((string)entry.Key == command.Identifier)
				{
					ChatCommandHandler handler = (ChatCommandHandler)entry.Value;
					handler(client, command);
					break;
				}
			}
		}

		//
		// Command filtering and verification
		//

		private byte[] Salt()
		{
			// Fills 24 bytes from the cryptographic random generator; AuthenticateClient stores
			// them on the client for the later PAS check.
			RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
			int length = 24;
			byte[] salt = new byte[length];
			rng.GetBytes(salt);
			return salt;
		}

		// Disallow client from specifying their own PrivateId or address
		private void ScrubCommand(Client client, Command command)
		{
			// PD is removed so that the relayed INF does not pass the client's private id on to
			// others.
			if (command.HasParam("PD"))
			{
				command.RemoveParam("PD");
			}

			// HasParam only matches a parameter longer than its name, so an I4 with no value is
			// left alone; otherwise the claimed address is replaced by the one the client object
			// holds.
			if (command.HasParam("I4"))
			{
				command.RemoveParam("I4");
				command.AddParam("I4", client.IPv4Address);
			}

			if (command.HasParam("I6"))
			{
				command.RemoveParam("I6");
				command.AddParam("I6", client.IPv6Address);
			}
		}

		private void AuthenticateClient(Client client)
		{
			// Send GPA
			Command command = new Command(Command.MessageTypeInfo, Command.ActionGPA);

			// Generate SALT
			byte[] salt = Salt();
			// The salt is kept on the client because HandlePASCommand rebuilds the expected hash
			// from it.
			client.Salt = salt;
			client.State = ClientStateCode.Verify;
			// The GPA carries the Base32-encoded salt as its only parameter.
			command.AddParam(Base32.Encode(salt));

			// Send command
			client.Send(command.ToString());
		}

		//
		// Event handlers for specific commands
		//

		private bool HandleSUPCommand(Client client, Command command)
		{
			// Verify client is at the right state
			if (client.State != ClientStateCode.Protocol)
			{
				// A command arriving in the wrong state gets an STA error with a message looked up
				// in Errors and an FC field naming the command, then the connection is closed.
				Command error = new Command(Command.MessageTypeInfo, Command.ActionSTA);
				error.AddParam("243");
				error.AddParam(Server.GetErrors().GetMessage(43));
				// FC is the message type followed by the action, e.g. "H" and "SUP" give "HSUP".
				error.AddParam("FC", command.MessageType.ToString() + command.ActionType);
				client.Send(error.ToString());
				client.Disconnect();
				return false;
			}

			// Send some data to client
			Command supports = new Command(Command.MessageTypeInfo, Command.ActionSUP);
			// The reply order is the hub's SUP, then the SID the client must use, then the hub's
			// INF built from configuration.
			supports.AddParam("AD", "BASE"); // Adding support for BASE
			client.Send(supports.ToString());

			Command sid = new Command(Command.MessageTypeInfo, Command.ActionSID);
			sid.AddParam(client.SessionId);
			client.Send(sid.ToString());

			Command info = new Command(Command.MessageTypeInfo, Command.ActionINF);
			info.AddParam("HU", "1");
			info.AddParam("HI", "1");
			info.AddParam("NI", (string)Server.GetConfiguration().GetValue("HubName"));
			info.AddParam("DE", (string)Server.GetConfiguration().GetValue("HubDescription"));
			info.AddParam("VE", (string)Server.GetConfiguration().GetValue("Version"));
			client.Send(info.ToString());

			// Set next state
			client.State = ClientStateCode.Identify;

			// Returns false so that the handshake SUP is never relayed to other clients.
			return false;
		}

		/// <summary>
		/// Handles INF both during login and afterwards; in Identify state it picks the next step:
		/// registered private ids go to password verification, and unregistered ones are either
		/// refused or logged in at once. The command is relayed only for Normal-state updates and
		/// for unregistered logins.
		/// </summary>
		private bool HandleINFCommand(Client client, Command command)
		{
			// Verify client is at the right state
			if (client.State != ClientStateCode.Identify && client.State != ClientStateCode.Normal)
			{
				Command error = new Command(Command.MessageTypeInfo, Command.ActionSTA);
				error.AddParam("243");
				error.AddParam(Server.GetErrors().GetMessage(43));
				error.AddParam("FC", command.MessageType.ToString() + command.ActionType);
				client.Send(error.ToString());
				client.Disconnect();
				return false;
			}

			// Internalize the client with the information provided
			client.UpdateInfo(command);

			// Clients already in Normal state skip the login logic; their update is only scrubbed
			// and relayed.
			if (client.State != ClientStateCode.Normal)
			{
				// Log the user in if they need to be
				if (Server.GetUsers().IsRegistered(client.PrivateId))
				{
					// Returns false to hold back this INF; HandlePASCommand sends the client's
					// info to everyone once the password checks out.
					client.State = ClientStateCode.Verify;
					AuthenticateClient(client);
					return false;
				}
				else
				{
					// AllowUnregisteredUsers must be present in configuration as a bool; false
					// refuses the client with an STA and closes the connection.
					if (!(bool)Server.GetConfiguration().GetValue("AllowUnregisteredUsers"))
					{
						// Send message to client stating they are not allowed
						Command error = new Command(Command.MessageTypeInfo, Command.ActionSTA);
						error.AddParam("226");
						error.AddParam(Server.GetErrors().GetMessage(26));
						client.Send(error.ToString());
						client.Disconnect();
						return false;
					}

					// Otherwise, user is who they claim to be
					client.State = ClientStateCode.Normal;
					// The newcomer gets the user list and welcome first; DispatchCommand then
					// relays this INF to the others.
					OnClientAuthenticated(client);
				}
			}

			// Scrubbing changes the same command object that DispatchCommand relays afterwards.
			ScrubCommand(client, command);

			return true;
		}

		/// <summary>
		/// Verifies the answer to the GPA challenge; on success it logs the client in and announces
		/// it, otherwise it disconnects. It always returns false, so the PAS itself is never
		/// relayed.
		/// </summary>
		private bool HandlePASCommand(Client client, Command command)
		{
			// Verify client is at the right state
			if (client.State != ClientStateCode.Verify)
			{
				Command error = new Command(Command.MessageTypeInfo, Command.ActionSTA);
				error.AddParam("243");
				error.AddParam(Server.GetErrors().GetMessage(43));
				error.AddParam("FC", command.MessageType.ToString() + command.ActionType);
				client.Send(error.ToString());
				client.Disconnect();
				return false;
			}

			// Append the PID and password to the SALT and take the TIGER hash
			byte[] pid = Base32.Decode(client.ClientId);
			// The password is looked up by private id, while the hash input starts with the
			// Base32-decoded client id.
			byte[] pass = Encoding.ASCII.GetBytes(Server.GetUsers().GetPassword(client.PrivateId));
			byte[] salt = client.Salt;
			Tiger192 tiger = new Tiger192();
			tiger.Initialize();
			// brand is pid, password and salt concatenated; e.g. a 24-byte pid, a 6-byte password
			// and the 24-byte salt give 54 bytes, with the password at offset 24 and the salt at
			// offset 30.
			byte[] brand = new byte[pid.Length + pass.Length + salt.Length];
			pid.CopyTo(brand, 0);
			pass.CopyTo(brand, pid.Length);
			salt.CopyTo(brand, pid.Length + pass.Length);
			tiger.ComputeHash(brand);
			// The expected answer is the Base32 form of the Tiger digest, compared as a string
			// with the first PAS parameter.
			string response = Base32.Encode(tiger.Hash);

			// Compare the two to determine if the client is legitimate
			if (response != command.GetParam(0))
			{
				// On a mismatch the client gets an STA error and is disconnected without reaching
				// Normal state.
				Command error = new Command(Command.MessageTypeInfo, Command.ActionSTA);
				error.AddParam("223");
				error.AddParam(Server.GetErrors().GetMessage(23));
				client.Send(error.ToString());
				client.Disconnect();
				return false;
			}

			// If they are, then set their state to normal and tell everyone else about them
			client.State = ClientStateCode.Normal;
			// The client first receives the user list and welcome; then its own INF goes to every
			// client, itself included.
			OnClientAuthenticated(client);
			Command notify = client.GetInfo();

			// Everyone except myself needs to see the inf
			foreach (Client c in this)
			{
				if (c != client)
				{
					c.Send(notify.ToString());
				}
			}

			// But I need to see all of my info
			client.Send(notify.ToString());

			return false;
		}

		private bool HandleMSGCommand(Client client, Command command)
		{
			// Verify client is at the right state
			if (client.State != ClientStateCode.Normal)
			{
				Command error = new Command(Command.MessageTypeInfo, Command.ActionSTA);
				error.AddParam("243");
				error.AddParam(Server.GetErrors().GetMessage(43));
				error.AddParam("FC", command.MessageType.ToString() + command.ActionType);
				client.Send(error.ToString());
				client.Disconnect();
				return false;
			}

			// The first parameter is the message text, already unescaped by Command.ParseMessage.
			string param = command.GetParam(0);
			// Text starting with a slash is treated as a chat command and is never relayed as
			// chat.
			if (param.StartsWith("/"))
			{
				ChatCommand chatCommand = new ChatCommand();
				chatCommand.ParseMessage(param);
				DispatchChatCommand(client, chatCommand);
				return false;
			}
			else
			{
				// Plain text is relayed only if the sender holds the Chat privilege; otherwise it
				// is dropped without notice.
				if (Server.GetUsers().GetPrivilege(client.PrivateId, PrivilegeTypeCode.Chat))
				{
					// Everything seems to be fine, accept command
					return true;
				}

				return false;
			}
		}

		private bool HandleCTMCommand(Client client, Command command)
		{
			// Verify client is at the right state
			if (client.State != ClientStateCode.Normal)
			{
				Command error = new Command(Command.MessageTypeInfo, Command.ActionSTA);
				error.AddParam("243");
				error.AddParam(Server.GetErrors().GetMessage(43));
				error.AddParam("FC", command.MessageType.ToString() + command.ActionType);
				client.Send(error.ToString());
				client.Disconnect();
				return false;
			}

			// CTM, RCM and SCH are checked for state only, so a Normal client's command is relayed
			// unchanged.
			return true;
		}

		private bool HandleRCMCommand(Client client, Command command)
		{
			// Verify client is at the right state
			if (client.State != ClientStateCode.Normal)
			{
				Command error = new Command(Command.MessageTypeInfo, Command.ActionSTA);
				error.AddParam("243");
				error.AddParam(Server.GetErrors().GetMessage(43));
				error.AddParam("FC", command.MessageType.ToString() + command.ActionType);
				client.Send(error.ToString());
				client.Disconnect();
				return false;
			}

			return true;
		}

		private bool HandleSCHCommand(Client client, Command command)
		{
			// Verify client is at the right state
			if (client.State != ClientStateCode.Normal)
			{
				Command error = new Command(Command.MessageTypeInfo, Command.ActionSTA);
				error.AddParam("243");
				error.AddParam(Server.GetErrors().GetMessage(43));
				error.AddParam("FC", command.MessageType.ToString() + command.ActionType);
				client.Send(error.ToString());
				client.Disconnect();
				return false;
			}

			return true;
		}

		//
		// Properties and Enumeration
		//

		public int Count
		{
			get {return mClientTable.Count;}
		}

		/// <summary>
		/// Returns the private id of the first client, in snapshot order, with exactly this
		/// nickname, and throws when none matches; the chat handlers catch this to report an
		/// unknown nickname.
		/// </summary>
		private string FindPrivateId(string nickname)
		{
			foreach (Client c in this)
			{
				if (c.Nickname == nickname)
				{
					return c.PrivateId;
				}
			}

			throw new Exception("Nickname not found.");
		}

		private string FindClientId(string nickname)
		{
			foreach (Client c in this)
			{
				if (c.Nickname == nickname)
				{
					return c.ClientId;
				}
			}

			throw new Exception("Nickname not found.");
		}

		/// <summary>
		/// Same lookup, returning the session id that /kick needs.
		/// </summary>
		private string FindSessionId(string nickname)
		{
			foreach (Client c in this)
			{
				if (c.Nickname == nickname)
				{
					return c.SessionId;
				}
			}

			throw new Exception("Nickname not found.");
		}

		public IEnumerator GetEnumerator()
		{
			// Copies the clients into an array, so each loop sees a fixed snapshot and the table
			// can change during the loop, e.g. through RemoveClient, without disturbing it.
			object[] clients = new object[mClientTable.Count];
			mClientTable.Values.CopyTo(clients, 0);
			return new ClientManagerEnumerator(clients);
		}
	
		//
		// Chat command handlers
		//

		private bool HandleChatCommandGrant(Client client, ChatCommand command)
		{
			// Granting requires the Grant privilege; without it the issuer gets an STA and nothing
			// changes.
			if (!Server.GetUsers().GetPrivilege(client.PrivateId, PrivilegeTypeCode.Grant))
			{
				// Send message to client stating they are not authorized
				Command error = new Command(Command.MessageTypeInfo, Command.ActionSTA);
				error.AddParam("225");
				error.AddParam(Server.GetErrors().GetMessage(25));
				client.Send(error.ToString());
				return false;
			}
			
			// Parse parameters
			PrivilegeTypeCode type = PrivilegeTypeCode.Connect;
			try
			{
				// The privilege name is parsed case-insensitively, so "chat" and "CHAT" both give
				// PrivilegeTypeCode.Chat.
				type = (PrivilegeTypeCode)Enum.Parse(typeof(PrivilegeTypeCode), command.GetParam(0), true);
			}
			catch(Exception)
			{
				Command error = new Command(Command.MessageTypeInfo, Command.ActionMSG);
				error.AddParam("Command failed: Unknown Privilege Type.");
				client.Send(error.ToString());
				return false;
			}

			string privateId;
			try
			{
				// The second parameter names the target by nickname, which is resolved to the
				// private id that the users store is keyed by.
				privateId = FindPrivateId(command.GetParam(1));
			}
			catch(Exception)
			{
				Command error = new Command(Command.MessageTypeInfo, Command.ActionMSG);
				error.AddParam("Command failed: Unknown Nickname.");
				client.Send(error.ToString());
				return false;
			}
	
			Server.GetUsers().SetPrivilege(privateId, type, true);
			Command result = new Command(Command.MessageTypeInfo, Command.ActionMSG);
			result.AddParam("[Notice] " + client.Nickname + " has granted " + type.ToString().ToUpper() + " privileges to " + 
				command.GetParam(1) + ".");

			// The notice goes to every client, the issuer included.
			foreach (Client c in this)
			{
				c.Send(result.ToString());
			}

			return true;
		}

		/// <summary>
		/// Mirrors the grant handler with the same privilege check and parsing, but sets the
		/// privilege to false.
		/// </summary>
		private bool HandleChatCommandRevoke(Client client, ChatCommand command)
		{
			if (!Server.GetUsers().GetPrivilege(client.PrivateId, PrivilegeTypeCode.Grant))
			{
				// Send message to client stating they are not authorized
				Command error = new Command(Command.MessageTypeInfo, Command.ActionSTA);
				error.AddParam("225");
				error.AddParam(Server.GetErrors().GetMessage(25));
				client.Send(error.ToString());
				return false;
			}
			
			// Parse parameters
			PrivilegeTypeCode type = PrivilegeTypeCode.Connect;
			try
			{
				type = (PrivilegeTypeCode)Enum.Parse(typeof(PrivilegeTypeCode), command.GetParam(0), true);
			}
			catch(Exception)
			{
				Command error = new Command(Command.MessageTypeInfo, Command.ActionMSG);
				error.AddParam("Command failed: Unknown Privilege Type.");
				client.Send(error.ToString());
				return false;
			}

			string privateId;
			try
			{
				privateId = FindPrivateId(command.GetParam(1));
			}
			catch(Exception)
			{
				Command error = new Command(Command.MessageTypeInfo, Command.ActionMSG);
				error.AddParam("Command failed: Unknown Nickname.");
				client.Send(error.ToString());
				return false;
			}
	
			Server.GetUsers().SetPrivilege(privateId, type, false);
			Command result = new Command(Command.MessageTypeInfo, Command.ActionMSG);
			result.AddParam("[Notice] " + client.Nickname + " has revoked " + type.ToString().ToUpper() + " privileges from " + 
				command.GetParam(1) + ".");

			foreach (Client c in this)
			{
				c.Send(result.ToString());
			}

			return true;
		}

		private bool HandleChatCommandKick(Client client, ChatCommand command)
		{
			// Kicking requires the Kick privilege.
			if (!Server.GetUsers().GetPrivilege(client.PrivateId, PrivilegeTypeCode.Kick))
			{
				// Send message to client stating they are not authorized
				Command error = new Command(Command.MessageTypeInfo, Command.ActionSTA);
				error.AddParam("225");
				error.AddParam(Server.GetErrors().GetMessage(25));
				client.Send(error.ToString());
				return false;
			}
			
			string sessionId;
			try
			{
				// The first parameter is the target's nickname; the second becomes the MS reason
				// of the QUI.
				sessionId = FindSessionId(command.GetParam(0));
			}
			catch
			{
				Command error = new Command(Command.MessageTypeInfo, Command.ActionMSG);
				error.AddParam("Command failed: Unknown Nickname.");
				client.Send(error.ToString());
				return false;
			}

			Command kick = new Command(Command.MessageTypeInfo, Command.ActionQUI);
			kick.AddParam(sessionId);
			kick.AddParam("MS", command.GetParam(1));
			// Every client, the kicked one included, is sent the QUI, and the target is
			// disconnected within the same pass over the snapshot.
			foreach (Client c in this)
			{
				c.Send(kick.ToString());
				if (c.SessionId == sessionId)
				{
					c.Disconnect();
				}
			}

			return true;
		}

		private bool HandleChatCommandBan(Client client, ChatCommand command)
		{
			return false;
		}

		private bool HandleChatCommandUser(Client client, ChatCommand command)
		{
			return false;
		}
	}

	/// <summary>
	/// Walks a fixed array of clients; mIndex starts at -1, so Current is valid only after MoveNext
	/// has returned true.
	/// </summary>
	public sealed class ClientManagerEnumerator : IEnumerator
	{
		private object[] mClients;
		private int mIndex;
		
		public ClientManagerEnumerator(object[] clients)
		{
			mClients = clients;
			mIndex = -1;
		}

		public object Current
		{
			get {return mClients[mIndex];}
		}

		public bool MoveNext()
		{
			// With 3 clients MoveNext succeeds as the index moves to 0, 1 and 2, then fails at 2;
			// with none, the check -1 >= -1 fails at once.
			if (mIndex >= mClients.Length - 1)
			{
				return false;
			}

			mIndex++;
			return true;
		}

		public void Reset()
		{
			mIndex = -1;
		}
	}
}
