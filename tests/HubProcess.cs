/*
 * Runs the built hub as a separate dotnet process and drives it over ADC for tests. The
 * constructor prepares a fresh temporary folder with Errors.xml, the given or copied Users.xml,
 * and a Configuration.xml rewritten for a free loopback port. Start launches the hub and blocks
 * until it reports that it is listening. Connect then returns an AdcClient on that port, whose
 * Handshake, Join and Login methods send lines and read replies in the order the hub expects.
 * Dispose kills the process and deletes the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ADCHNET.Utilities;
using Xunit;

namespace ADCHNET.Tests
{
	/// <summary>
	/// The built hub as its own process, in a temporary folder, on a free loopback port.
	/// </summary>
	public class HubProcess : IDisposable
	{
		public static readonly string Bin = AppContext.BaseDirectory;

		private string mFolder;
		private int mPort;
		private Process mProcess;
		private StringBuilder mOutput = new StringBuilder();

		/// <param name="settings">Configuration keys to change, as name and value pairs</param>
		public HubProcess(string users = null, params string[] settings)
		{
			mFolder = Path.Combine(Path.GetTempPath(), "hub-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(mFolder);
			File.Copy(Path.Combine(Bin, "Errors.xml"), Path.Combine(mFolder, "Errors.xml"));
			File.WriteAllText(Path.Combine(mFolder, "Users.xml"), users ?? File.ReadAllText(Path.Combine(Bin, "Users.xml")));

			// Binding to port 0 makes the OS pick a free port, and stopping the probe releases it
			// so the hub can bind it.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			mPort = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			string config = File.ReadAllText(Path.Combine(Bin, "Configuration.xml"));
			config = Set(config, "HubPort", mPort.ToString());
			// The settings array is read as name, value pairs, so it needs an even length.
			for (int i = 0; i < settings.Length; i += 2)
			{
				config = Set(config, settings[i], settings[i + 1]);
			}
			File.WriteAllText(Path.Combine(mFolder, "Configuration.xml"), config);
		}

		private static string Set(string config, string name, string value)
		{
			// This keeps the captured name, type and value prefix and replaces everything up to
			// the closing quote. For example, value="x" becomes value="50123". If the name has no
			// match, the config is returned unchanged.
			return Regex.Replace(config, "(name=\"" + name + "\" type=\"\\w+\" value=\")[^\"]*", "${1}" + value);
		}

		public HubProcess Start()
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(Bin, "Hub.dll"));
			info.WorkingDirectory = mFolder;
			info.RedirectStandardOutput = true;
			mProcess = Process.Start(info);
			// Output events arrive on another thread, so appends and the Output getter lock the
			// same builder.
			mProcess.OutputDataReceived += (sender, e) => { lock (mOutput) { mOutput.AppendLine(e.Data); } };
			mProcess.BeginOutputReadLine();
			// The expected line includes the port, so it matches only this hub's startup message.
			WaitForOutput("Listening for clients on 127.0.0.1:" + mPort + ".");
			return this;
		}

		public void WaitForOutput(string text)
		{
			// Polls every 100 ms up to 300 times, about 30 seconds, then asserts so that a failure
			// shows the full output.
			for (int i = 0; i < 300 && !Output.Contains(text); i++)
			{
				Thread.Sleep(100);
			}
			Assert.Contains(text, Output);
		}

		public string Output
		{
			get {lock (mOutput) {return mOutput.ToString();}}
		}

		public string Folder
		{
			get {return mFolder;}
		}

		public AdcClient Connect()
		{
			return new AdcClient(mPort);
		}

		public void Dispose()
		{
			if (mProcess != null)
			{
				// Passing true also kills any child processes of the hub.
				mProcess.Kill(true);
				mProcess.WaitForExit();
			}
			Directory.Delete(mFolder, true);
		}
	}

	/// <summary>
	/// A client speaking ADC to the hub over TCP.
	/// </summary>
	public class AdcClient : IDisposable
	{
		public const string OperatorPid = "BB6TMP32JNHFCCQ5D4XVM3QNJRRC6JHE2LGGMLQ";

		private TcpClient mTcp;
		private StreamReader mReader;
		public string Sid;

		public AdcClient(int port)
		{
			mTcp = new TcpClient("127.0.0.1", port);
			// With this timeout, a read that waits longer than 5 seconds fails instead of hanging
			// the test.
			mTcp.ReceiveTimeout = 5000;
			mReader = new StreamReader(mTcp.GetStream(), Encoding.UTF8);
		}

		public void Send(string line)
		{
			Write(line + "\n");
		}

		public void Write(string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			mTcp.GetStream().Write(data, 0, data.Length);
		}

		/// <summary>
		/// The next line, or null once the hub has closed the connection.
		/// </summary>
		public string Read()
		{
			return mReader.ReadLine();
		}

		/// <summary>
		/// The lines up to and including the first that starts with prefix.
		/// </summary>
		public List<string> ReadUntil(string prefix)
		{
			List<string> lines = new List<string>();
			string line;
			do
			{
				line = Read();
				Assert.True(line != null, "Closed before " + prefix + " after: " + string.Join(" | ", lines));
				lines.Add(line);
			} while (!line.StartsWith(prefix));
			return lines;
		}

		public AdcClient Handshake()
		{
			Send("HSUP ADBASE ADTIGR");
			// [^1] is the ISID line itself, and Substring(5) drops "ISID " to leave the SID.
			Sid = ReadUntil("ISID ")[^1].Substring(5);
			ReadUntil("IINF ");
			return this;
		}

		public static string Cid(string pid)
		{
			// The CID is the base32 of the Tiger192 hash of the decoded PID bytes.
			return Base32.Encode(new Tiger192().ComputeHash(Base32.Decode(pid)));
		}

		/// <summary>
		/// The private id of an unregistered user.
		/// </summary>
		public static string Pid(string nick)
		{
			// The nick is padded with dots to 24 characters, so "bob" becomes "bob" plus 21 dots.
			// Longer nicks are not truncated.
			return Base32.Encode(Encoding.ASCII.GetBytes(nick.PadRight(24, '.')));
		}

		public void SendInfo(string nick, string pid)
		{
			Send("BINF " + Sid + " ID" + Cid(pid) + " PD" + pid + " NI" + nick + " I40.0.0.0");
		}

		/// <summary>
		/// An unregistered user joins and has read its own BINF.
		/// </summary>
		public AdcClient Join(string nick)
		{
			Handshake();
			SendInfo(nick, Pid(nick));
			// The hub echoes the user's own BINF, so this waits until the join is visible.
			ReadUntil("BINF " + Sid);
			return this;
		}

		public void SendPassword(string pid, string password)
		{
			// The reply hashes the CID bytes, then the password, then the salt from IGPA, in that
			// order.
			byte[] salt = Base32.Decode(ReadUntil("IGPA ")[^1].Substring(5));
			byte[] cid = Base32.Decode(Cid(pid));
			byte[] pass = Encoding.ASCII.GetBytes(password);
			byte[] brand = new byte[cid.Length + pass.Length + salt.Length];
			cid.CopyTo(brand, 0);
			pass.CopyTo(brand, cid.Length);
			salt.CopyTo(brand, cid.Length + pass.Length);
			Send("HPAS " + Base32.Encode(new Tiger192().ComputeHash(brand)));
		}

		/// <summary>
		/// A registered user logs in and has read its own BINF.
		/// </summary>
		public AdcClient Login(string nick, string pid, string password)
		{
			Handshake();
			SendInfo(nick, pid);
			SendPassword(pid, password);
			ReadUntil("BINF " + Sid);
			return this;
		}

		public void Dispose()
		{
			mTcp.Close();
		}
	}
}
