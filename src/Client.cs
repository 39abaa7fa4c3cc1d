using System.Net.Sockets;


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

	/// <summary>
	/// States are listed in the order a session moves through them, Disconnected first.
	/// </summary>
	public enum ClientStateCode
	{
		Disconnected,
		Protocol,
		Identify,
		Verify,
		Normal,
		Data
	}

	/// <summary>
	/// The returned bool lets a handler report whether it dealt with the command.
	/// </summary>
	public delegate bool CommandHandler(Client client, Command command);
	public delegate bool ChatCommandHandler(Client client, ChatCommand command);

	public interface IClientListener {
		void OnClientConnected(Client client, ClientEventArgs e);
		void OnClientDisconnected(Client client, ClientEventArgs e);
		void OnClientCommandReceived(Client client, ClientEventArgs e);
		void OnClientCommandSent(Client client, ClientEventArgs e);
	}
}
