/*
 * Main loads configuration, error texts and users into static fields, then builds the hub and runs
 * its accept loop. The constructor empties the log file and subscribes to Logger events. Each
 * event whose code is within the configured LogLevel is printed and appended to that file. Run
 * listens on TCP and gives every accepted connection its own Client, registered with the
 * ClientManager and served on a new thread.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Net.Sockets;

namespace ADCHNET{
	class Server{
		public const string Version = "0.2";
		
		private static Configuration mConfiguration;
		private static Errors mErrors;
		private static Users mUsers;
		
		private ClientManager mClientManager;
		private int mThreadCount;
		
		public Server(){
			this.mThreadCount = 0;
			this.mClientManager = new ClientManager();
			this.InitializeLog();
			Logger.Log("ADCH.NET Hub Initialized. Version " + Server.Version, LoggerEventCode.Hub);
		}
		
		private void InitializeLog(){
			string file = (string) Server.GetConfiguration().GetValue("LogFile");
			
			Logger.EventLogged += new LoggerEventHandler(HandleEventLogged);
			
			// FileMode.Create truncates any existing log, so each run starts with an empty file
			// that the handler then appends to.
			FileStream fs = new FileStream(file, FileMode.Create);
			fs.Close();
		}
		
		public static Configuration GetConfiguration(){
			return Server.mConfiguration;
		}
		
		public static Errors GetErrors(){
			return Server.mErrors;
		}
		
		public static Users GetUsers(){
			return Server.mUsers;
		}
		
		public void Run(){
			IPHostEntry ipe = Dns.GetHostByName((String) Server.GetConfiguration().GetValue("HubAddress"));
			// Only the first resolved address is bound.
			IPAddress ip = ipe.AddressList[0];
			int port = (int) Server.GetConfiguration().GetValue("HubPort");
			
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			socket.Bind(new IPEndPoint(ip, port));
			// Up to 32 pending connections may queue before Accept takes them.
			socket.Listen(32);
			
			Logger.Log( "Listening for clients on "+ ip.ToString() + ":" + port + ".", LoggerEventCode.Hub );
			
			// The loop has no exit, so Run never returns and Main blocks here.
			while( true ){
				Client cli = new Client(socket.Accept());
				this.mClientManager.AddClient(cli);
				cli.AddListener(this.mClientManager);
				Thread thread = new Thread( new ThreadStart(cli.Receive) );
				// Names count up from zero, e.g. ADCHNET_CLI_0, then ADCHNET_CLI_1.
				thread.Name = "ADCHNET_CLI_" + (this.mThreadCount++);
				thread.Start();
				Logger.Log("Client Thread Started: " + thread.Name, LoggerEventCode.Thread);
			}
		}
		
		private void HandleEventLogged(object sender, LoggerEventArgs e){
			// With LogLevel 2, events whose code value is 0, 1 or 2 are written and higher ones
			// are dropped.
			if( (int) Server.GetConfiguration().GetValue("LogLevel") >= (int) e.Code ){
				string msg = "[" + e.Date.ToShortDateString() + " " + e.Date.ToShortTimeString() + "] ["+e.Code.ToString()+"] " + e.Message;
				Console.WriteLine(msg);
				
				string file = (string) Server.GetConfiguration().GetValue("LogFile");
				
				// Client threads log at the same time; one writer at a time keeps the file free.
				lock(this){
					try{
						StreamWriter sw = new StreamWriter(file, true);
						sw.WriteLine(msg);
						sw.Close();
					}catch(Exception){}
				}
			}
		}
		
		[STAThread]
		static void Main(string[] args){
			// Configuration must be loaded before new Server(), because the constructor reads
			// LogFile from it.
			Server.mConfiguration = new Configuration();
			Server.mConfiguration.LoadFromFile("Configuration.xml");
			Server.mConfiguration.SetValue("Version", Server.Version);
			
			Server.mErrors = new Errors();
			Server.mErrors.LoadFromFile("Errors.xml", "en");
			
			Server.mUsers = new Users();
			Server.mUsers.LoadFromFile("Users.xml");
			
			Server s = new Server();
			
			s.Run();
		}
	}
}
