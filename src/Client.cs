/*
 * Represents one connected peer. The constructor assigns a four-character session id and starts in
 * the Protocol state, Receive runs a loop that cuts incoming bytes into complete lines and turns
 * them into commands, and Send writes outgoing messages. Each step is reported to registered
 * IClientListener objects through OnEvent: Receive raises Connected on entry, CommandReceived for
 * each parsed command and Disconnected on exit, and Send raises CommandSent after each write that
 * succeeds. The peer's INF fields live in one Command that UpdateInfo merges into and GetInfo
 * copies out, both under a lock on that command.
 */
using System;
using System.Net;
using System.Threading;
using System.Collections;
using System.Net.Sockets;
using ADCHNET.Utilities;


namespace ADCHNET
{
	public delegate void ClientEventHandler(Client c, ClientEventArgs e);

	public enum ClientEventCode
	{
		Connected        = 1,
		Disconnected     = 2,
		CommandReceived  = 3,
		CommandSent      = 4
	}

	public enum ClientStateCode
	{
		Disconnected,
		Protocol,
		Identify,
		Verify,
		Normal,
		Data
	}

	public delegate bool CommandHandler(Client client, Command command);
	public delegate bool ChatCommandHandler(Client client, ChatCommand command);

	public interface IClientListener {
		void OnClientConnected(Client client, ClientEventArgs e);
		void OnClientDisconnected(Client client, ClientEventArgs e);
		void OnClientCommandReceived(Client client, ClientEventArgs e);
		void OnClientCommandSent(Client client, ClientEventArgs e);
	}

	/// <summary>
	/// Carries the event code and, for CommandReceived and CommandSent, the command involved;
	/// Connected and Disconnected pass null.
	/// </summary>
	public class ClientEventArgs : EventArgs
	{
		private ClientEventCode mCode;
		private Command mCommand;

		public ClientEventArgs(ClientEventCode code, Command command)
		{
			mCode = code;
			mCommand = command;
		}

		#region Properties
		public ClientEventCode Code
		{
			get {return mCode;}
		}
		public Command Command
		{
			get {return mCommand;}
		}
		#endregion
	}

	/// <summary>
	/// One connection to the hub, read on a thread of its own.
	/// </summary>
	public class Client
	{
		/// <summary>
		/// Shared by every Client and incremented atomically, so constructors running at the same
		/// time get distinct counter values.
		/// </summary>
		private static int mSessionCount = 0;

		private Socket mSocket;
		private IPAddress mAddress;
		private string mSessionId;
		private string mPrivateId;
		private ClientStateCode mState;
		private byte[] mSalt;
		private Command mInfo;
		private ArrayList mListeners;

		public Client(Socket socket)
		{
			mSocket = socket;
			// Stored here so the address stays available after the socket has been closed.
			mAddress = ((IPEndPoint)socket.RemoteEndPoint).Address;

			// The 20 bits of the counter become the 4 characters of the SID
			int n = Interlocked.Increment(ref mSessionCount);
			// The three shifts lay bits 19..12, 11..4 and 3..0 of the counter end to end, followed
			// by four zero bits, so higher counter bits are dropped; for n = 1 the bytes are 0x00,
			// 0x00, 0x10.
			mSessionId = Base32.Encode(new byte[] {(byte)(n >> 12), (byte)(n >> 4), (byte)(n << 4)}).Substring(0, 4);

			mPrivateId = "";
			mState = ClientStateCode.Protocol;
			// mInfo also serves as the lock guarding the INF fields in UpdateInfo, GetInfo and the
			// ClientId and Nickname getters.
			mInfo = new Command(Command.MessageTypeBroadcast, Command.ActionINF, mSessionId);
			mListeners = new ArrayList();
		}

		public void AddListener(IClientListener listener)
		{
			lock (mListeners)
			{
				mListeners.Add(listener);
			}
		}

		public void RemoveListener(IClientListener listener)
		{
			lock (mListeners)
			{
				mListeners.Remove(listener);
			}
		}

		/// <summary>
		/// Listeners are called on the copy without holding the lock, so a slow or re-entrant
		/// listener cannot block AddListener or RemoveListener on other threads.
		/// </summary>
		private void OnEvent(ClientEventCode code, Command command)
		{
			ClientEventArgs e = new ClientEventArgs(code, command);
			ArrayList listeners;
			lock (mListeners)
			{
				// A listener may remove itself while the event is delivered
				listeners = new ArrayList(mListeners);
			}

			foreach (IClientListener listener in listeners)
			{
				switch (code)
				{
					case ClientEventCode.Connected: listener.OnClientConnected(this, e); break;
					case ClientEventCode.Disconnected: listener.OnClientDisconnected(this, e); break;
					case ClientEventCode.CommandReceived: listener.OnClientCommandReceived(this, e); break;
					case ClientEventCode.CommandSent: listener.OnClientCommandSent(this, e); break;
				}
			}
		}

		/// <summary>
		/// Blocks the calling thread until the peer closes or the socket fails, then marks the
		/// client Disconnected, closes the socket and raises Disconnected, whether the loop ended
		/// normally or by an exception.
		/// </summary>
		public void Receive()
		{
			OnEvent(ClientEventCode.Connected, null);

			try
			{
				byte[] buffer = new byte[4096];
				int length = 0;
				int read;
				// Each read appends after the bytes kept from earlier reads and fills at most the
				// free tail of the buffer.
				while ((read = mSocket.Receive(buffer, length, buffer.Length - length, SocketFlags.None)) > 0)
				{
					length += read;

					// Only complete lines are handed on; the rest waits for the next read
					int end = Array.LastIndexOf(buffer, (byte)'\n', length - 1);
					// Example: with 10 bytes held and the last newline at index 6, bytes 0..6 are
					// decoded as one message and the 3 bytes after it move to the front, leaving
					// length 3.
					if (end >= 0)
					{
						string message = Command.DecodeMessage(buffer, end + 1);
						length -= end + 1;
						Array.Copy(buffer, end + 1, buffer, 0, length);

						foreach (Command command in Command.ProcessMessage(message))
						{
							OnEvent(ClientEventCode.CommandReceived, command);
						}
					}

					// A full buffer here means it held no newline; doubling makes room for the
					// rest of the line, since a read into zero free bytes would return 0 and end
					// the loop as though the peer had closed.
					if (length == buffer.Length)
					{
						Array.Resize(ref buffer, buffer.Length * 2);
					}
				}
			}
			catch (SocketException) {}
			catch (ObjectDisposedException) {}
			catch (Exception ex)
			{
				// Socket errors and disposal are the usual ways the loop ends and pass silently;
				// anything else is logged with the session id before the same cleanup runs.
				Logger.Log("[" + mSessionId + "] " + ex.ToString(), LoggerEventCode.Error);
			}

			mState = ClientStateCode.Disconnected;
			mSocket.Close();
			OnEvent(ClientEventCode.Disconnected, null);
		}

		/// <summary>
		/// Writes are serialized by locking the socket, so calls from several threads do not
		/// interleave; CommandSent is raised only when the write did not throw, with the message
		/// parsed back into a fresh Command.
		/// </summary>
		public void Send(string message)
		{
			try
			{
				lock (mSocket)
				{
					mSocket.Send(Command.EncodeMessage(message));
				}
			}
			catch (Exception)
			{
				// The client has gone; its own thread ends the connection
				return;
			}

			Command command = new Command();
			command.ParseMessage(message);
			OnEvent(ClientEventCode.CommandSent, command);
		}

		/// <summary>
		/// Shutting down both directions makes the blocked read in Receive end, so that thread
		/// closes the socket and raises Disconnected; any exception here, as on a socket already
		/// closed, is ignored.
		/// </summary>
		public void Disconnect()
		{
			try
			{
				mSocket.Shutdown(SocketShutdown.Both);
			}
			catch (Exception) {}
		}

		/// <summary>
		/// INF updates are incremental: each field replaces the one of the same name, an empty one
		/// removes it.
		/// </summary>
		public void UpdateInfo(Command command)
		{
			lock (mInfo)
			{
				for (int i = 0; i < command.ParamCount; i++)
				{
					string field = command.GetParam(i);
					// Fields shorter than two characters have no name and are skipped.
					if (field.Length < 2)
					{
						continue;
					}

					string name = field.Substring(0, 2);
					string value = field.Substring(2);

					// The private id stays with the hub, and the address is the one the hub sees
					if (name == "PD")
					{
						mPrivateId = value;
						continue;
					}
					// An I4 or I6 field with a value is replaced by the address the socket sees,
					// which is empty when the connection uses the other family, so the field is
					// then removed; an IPv6 peer sending I4 loses it.
					if (value != "" && name == "I4")
					{
						value = IPv4Address;
					}
					if (value != "" && name == "I6")
					{
						value = IPv6Address;
					}

					// Example: NIbob replaces any NI field with the value bob, while a bare NI
					// only removes it.
					mInfo.RemoveParam(name);
					if (value != "")
					{
						mInfo.AddParam(name, value);
					}
				}
			}
		}

		/// <summary>
		/// The copy is made by printing mInfo and parsing the text, so callers get a Command they
		/// can change without touching the client's own one.
		/// </summary>
		public Command GetInfo()
		{
			Command info = new Command();
			lock (mInfo)
			{
				info.ParseMessage(mInfo.ToString());
			}
			return info;
		}

		#region Properties
		public Socket Socket
		{
			get {return mSocket;}
		}
		public string SessionId
		{
			get {return mSessionId;}
		}
		/// <summary>
		/// Written by Receive on its own thread and by any caller of the setter, without a lock.
		/// </summary>
		public ClientStateCode State
		{
			get {return mState;}
			set {mState = value;}
		}
		public byte[] Salt
		{
			get {return mSalt;}
			set {mSalt = value;}
		}
		public string PrivateId
		{
			get {return mPrivateId;}
		}
		public string ClientId
		{
			get {lock (mInfo) {return mInfo.GetParam("ID");}}
		}
		public string Nickname
		{
			get {lock (mInfo) {return mInfo.GetParam("NI");}}
		}
		/// <summary>
		/// At most one of IPv4Address and IPv6Address is non-empty, chosen by the address family of
		/// the remote end.
		/// </summary>
		public string IPv4Address
		{
			get {return mAddress.AddressFamily == AddressFamily.InterNetwork ? mAddress.ToString() : "";}
		}
		public string IPv6Address
		{
			get {return mAddress.AddressFamily == AddressFamily.InterNetworkV6 ? mAddress.ToString() : "";}
		}
		#endregion
	}
}
