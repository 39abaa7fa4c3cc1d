/*
 * Starts a fresh hub through HubProcess in each test and talks to it over ADC connections,
 * asserting on the exact lines each client receives and on the hub's console and log output. The
 * using blocks dispose every client and the hub even when an assertion fails. Settings vary by
 * passing a users file, or a setting name and value, to HubProcess. A null from Read is asserted
 * after each refusal that should end a connection.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using Xunit;

namespace ADCHNET.Tests
{
	/// <summary>
	/// The jobs of the hub, each against the running hub as a client sees it.
	/// </summary>
	public class HubTests
	{
		/// <summary>
		/// Matched only as a prefix, so the text after "running" stays unchecked.
		/// </summary>
		private const string Welcome = "IMSG Welcome\\sto\\sthe\\shub.\\sThis\\shub\\sis\\srunning\\s";
		/// <summary>
		/// Computed once so the account spliced in by UsersWithBob and bob's logins use the same
		/// PID.
		/// </summary>
		private static readonly string BobPid = AdcClient.Pid("bob");

		/// <summary>
		/// The shipped users, with bob as a registered user who may chat.
		/// </summary>
		private static string UsersWithBob()
		{
			// Relies on the shipped file containing the closing users tag: the shipped accounts,
			// the operator among them, stay, and bob is added with the Chat privilege. Without
			// that tag bob would not be added.
			return File.ReadAllText(Path.Combine(HubProcess.Bin, "Users.xml")).Replace("</users>",
				"<user privateId=\"" + BobPid + "\" password=\"bobpass\"><privilege type=\"Chat\" value=\"true\" /></user></users>");
		}

		[Fact]
		public void HandshakeAnswersSupAndRefusesCommandsOutOfState()
		{
			// All three connections are open before anything is sent, so the broken one can be
			// shown to end alone.
			using (HubProcess hub = new HubProcess().Start())
			using (AdcClient broken = hub.Connect())
			using (AdcClient client = hub.Connect())
			using (AdcClient early = hub.Connect())
			{
				// A command that can't be parsed ends only its own connection
				broken.Send("X");
				Assert.Null(broken.Read());
				hub.WaitForOutput("[Error]");

				// A command split over two reads, then two commands in one, with CRLF and a blank line
				client.Write("HSUP AD");
				// The pause lets "HSUP AD" arrive as its own read, so the hub must hold the
				// partial line until the rest comes.
				Thread.Sleep(200);
				client.Write("BASE\r\n \r\nHSUP ADBASE\n");
				// Only the first HSUP gets ISUP, ISID and IINF; the whitespace-only line and the
				// empty line yield no reply.
				Assert.Equal("ISUP ADBASE", client.Read());
				string sid = client.Read();
				// A SID is four base32 characters.
				Assert.Matches("^ISID [A-Z2-7]{4}$", sid);
				Assert.Equal("IINF HU1 HI1 NIHub DEAn\\sADC\\shub VE0.2", client.Read());

				// The second HSUP arrives after the handshake and is refused with STA 243; FC
				// names the refused command, and the connection then closes.
				Assert.Equal("ISTA 243 Command\\snot\\svalid\\sin\\sthe\\scurrent\\sstate. FCHSUP", client.Read());
				Assert.Null(client.Read());

				// BMSG after SUP but before INF is also out of state.
				early.Handshake().Send("BMSG " + early.Sid + " hello");
				Assert.Equal("ISTA 243 Command\\snot\\svalid\\sin\\sthe\\scurrent\\sstate. FCBMSG", early.Read());
				Assert.Null(early.Read());
			}
		}

		[Fact]
		public void IdentifyWelcomesUnregisteredUsersAndHidesPrivateIds()
		{
			using (HubProcess hub = new HubProcess().Start())
			using (AdcClient alice = hub.Connect().Handshake())
			{
				alice.SendInfo("alice\\sjones", AdcClient.Pid("alice"));
				// The welcome comes first, then the user's own BINF. That BINF carries the CID
				// derived from the PID instead of the PID, plus the I4 address.
				Assert.StartsWith(Welcome, alice.Read());
				string info = alice.Read();
				Assert.Equal("BINF " + alice.Sid + " ID" + AdcClient.Cid(AdcClient.Pid("alice")) + " NIalice\\sjones I4127.0.0.1", info);

				using (AdcClient bob = hub.Connect().Handshake())
				{
					bob.SendInfo("bob", BobPid);
					// Reading up to his own BINF gives bob every line sent before it, which must
					// include alice's entry and no PD field.
					List<string> lines = bob.ReadUntil("BINF " + bob.Sid);
					Assert.Contains(info, lines);
					Assert.DoesNotContain(lines, line => line.Contains(" PD"));
					Assert.StartsWith("BINF " + bob.Sid + " ID", alice.Read());
				}
			}
		}

		[Fact]
		public void IdentifyRefusesUnregisteredUsersWhenNotAllowed()
		{
			// This setting pair turns off unregistered users, so alice gets STA 226 right after
			// INF and is disconnected.
			using (HubProcess hub = new HubProcess(null, "AllowUnregisteredUsers", "false").Start())
			using (AdcClient alice = hub.Connect().Handshake())
			{
				alice.SendInfo("alice", AdcClient.Pid("alice"));
				Assert.Equal("ISTA 226 This\\shub\\sis\\sfor\\sregistered\\susers\\sonly.", alice.Read());
				Assert.Null(alice.Read());
			}
		}

		[Fact]
		public void ChatReachesEveryoneOrTheTargetAndDropsForgedSessionIds()
		{
			using (HubProcess hub = new HubProcess().Start())
			using (AdcClient alice = hub.Connect().Join("alice"))
			using (AdcClient bob = hub.Connect().Join("bob"))
			using (AdcClient carol = hub.Connect().Join("carol"))
			{
				string broadcast = "BMSG " + alice.Sid + " hello\\sall";
				alice.Send(broadcast);
				foreach (AdcClient c in new AdcClient[] {alice, bob, carol})
				{
					// ReadUntil skips the join lines; its last line is the first BMSG, and the
					// sender receives the broadcast too.
					Assert.Equal(broadcast, c.ReadUntil("BMSG ")[^1]);
				}

				string direct = "DMSG " + alice.Sid + " " + bob.Sid + " psst";
				alice.Send(direct);
				// The broadcast acts as a marker: once carol reads it, a DMSG to her would have
				// arrived before it.
				alice.Send("BMSG " + alice.Sid + " after");
				Assert.Equal(direct, bob.ReadUntil("DMSG ")[^1]);
				Assert.Equal(direct, alice.ReadUntil("DMSG ")[^1]);
				Assert.DoesNotContain(direct, carol.ReadUntil("BMSG " + alice.Sid + " after"));

				// Bob's line names alice's SID, so it is dropped. The one-element array shows
				// carol got nothing before bob's genuine message.
				bob.Send("BMSG " + alice.Sid + " forged");
				bob.Send("BMSG " + bob.Sid + " after");
				Assert.Equal(new string[] {"BMSG " + bob.Sid + " after"}, carol.ReadUntil("BMSG "));
			}
		}

		[Fact]
		public void SearchesConnectionRequestsAndInfoUpdatesAreRelayed()
		{
			using (HubProcess hub = new HubProcess().Start())
			using (AdcClient alice = hub.Connect().Join("alice"))
			using (AdcClient bob = hub.Connect().Join("bob"))
			{
				// Drains bob's join so each following Read returns exactly the relayed command.
				alice.ReadUntil("BINF " + bob.Sid);
				// Broadcast search, direct connect request, reverse connect request and an info
				// update; each must reach alice unchanged.
				string[] commands = {
					"BSCH " + bob.Sid + " ANmusic TOtoken",
					"DCTM " + bob.Sid + " " + alice.Sid + " ADC/1.0 4000 token",
					"DRCM " + bob.Sid + " " + alice.Sid + " ADC/1.0 token",
					"BINF " + bob.Sid + " NIbobby"};
				foreach (string command in commands)
				{
					bob.Send(command);
					Assert.Equal(command, alice.Read());
				}
			}
		}

		[Fact]
		public void UserWhoLeavesIsRemoved()
		{
			using (HubProcess hub = new HubProcess().Start())
			using (AdcClient alice = hub.Connect().Join("alice"))
			{
				// Outside a using block so bob can be disposed midway; the wait on the hub log
				// keeps carol from joining before bob is removed.
				AdcClient bob = hub.Connect().Join("bob");
				string bobSid = bob.Sid;
				bob.Dispose();
				hub.WaitForOutput("[" + bobSid + "] Disconnected");

				using (AdcClient carol = hub.Connect().Handshake())
				{
					carol.SendInfo("carol", AdcClient.Pid("carol"));
					// The user list precedes the welcome, so these lines hold every user still
					// online.
					List<string> lines = carol.ReadUntil(Welcome);
					Assert.Contains(lines, line => line.StartsWith("BINF " + alice.Sid));
					Assert.DoesNotContain(lines, line => line.StartsWith("BINF " + bobSid));
				}
			}
		}

		[Fact]
		public void RegisteredUserLogsInWithPasswordAndWrongPasswordIsRefused()
		{
			using (HubProcess hub = new HubProcess().Start())
			using (AdcClient alice = hub.Connect().Join("alice"))
			using (AdcClient intruder = hub.Connect().Handshake())
			using (AdcClient op = hub.Connect().Handshake())
			{
				intruder.SendInfo("op", AdcClient.OperatorPid);
				Assert.StartsWith("IGPA ", intruder.Read());
				// 39 characters is the unpadded base32 length of a 192-bit hash (192 / 5 = 38.4,
				// rounded up), but this is not the right response.
				intruder.Send("HPAS " + new string('A', 39));
				Assert.Equal("ISTA 223 Wrong\\spassword.", intruder.Read());
				Assert.Null(intruder.Read());

				op.SendInfo("op", AdcClient.OperatorPid);
				op.SendPassword(AdcClient.OperatorPid, "changeme");
				List<string> lines = op.ReadUntil("BINF " + op.Sid);
				// After a successful password, the welcome is the next-to-last line and the user's
				// own BINF the last.
				Assert.StartsWith(Welcome, lines[^2]);
				string info = "BINF " + op.Sid + " ID" + AdcClient.Cid(AdcClient.OperatorPid) + " NIop I4127.0.0.1";
				Assert.Equal(info, lines[^1]);
				// Alice sees only the operator's BINF, again with a CID and no PD.
				Assert.Equal(new string[] {info}, alice.ReadUntil("BINF " + op.Sid));
			}
		}

		[Fact]
		public void GrantAndRevokeChangeWhoMayChat()
		{
			// Op and bob log in from the file; alice joins unregistered.
			using (HubProcess hub = new HubProcess(UsersWithBob()).Start())
			using (AdcClient op = hub.Connect().Login("op", AdcClient.OperatorPid, "changeme"))
			using (AdcClient bob = hub.Connect().Login("bob", BobPid, "bobpass"))
			using (AdcClient alice = hub.Connect().Join("alice"))
			{
				// The chat text is unescaped by Command and split on spaces by ChatCommand, giving
				// "/revoke", "chat", "bob".
				op.Send("BMSG " + op.Sid + " /revoke\\schat\\sbob");
				foreach (AdcClient c in new AdcClient[] {op, bob, alice})
				{
					// The notice goes to every user, bob included.
					Assert.Equal("IMSG [Notice]\\sop\\shas\\srevoked\\sCHAT\\sprivileges\\sfrom\\sbob.", c.ReadUntil("IMSG ")[^1]);
				}
				bob.Send("BMSG " + bob.Sid + " hidden");
				bob.Send("BSCH " + bob.Sid + " ANafter");
				// Bob's chat is dropped without a reply; the search is the marker, and the
				// one-element result shows "hidden" never reached alice.
				Assert.Equal(new string[] {"BSCH " + bob.Sid + " ANafter"}, alice.ReadUntil("B"));

				op.Send("BMSG " + op.Sid + " /grant\\schat\\sbob");
				Assert.Equal("IMSG [Notice]\\sop\\shas\\sgranted\\sCHAT\\sprivileges\\sto\\sbob.", alice.Read());
				bob.Send("BMSG " + bob.Sid + " visible");
				Assert.Equal("BMSG " + bob.Sid + " visible", alice.Read());
			}
		}

		[Fact]
		public void KickDisconnectsTheUser()
		{
			using (HubProcess hub = new HubProcess().Start())
			using (AdcClient op = hub.Connect().Login("op", AdcClient.OperatorPid, "changeme"))
			using (AdcClient bob = hub.Connect().Join("bob"))
			{
				op.Send("BMSG " + op.Sid + " /kick\\sbob\\sflooding");
				// The kick reason comes back in the MS field of the QUI.
				string quit = "IQUI " + bob.Sid + " MSflooding";
				Assert.Equal(quit, op.ReadUntil("IQUI ")[^1]);
				Assert.Equal(quit, bob.Read());
				Assert.Null(bob.Read());
				hub.WaitForOutput("[" + bob.Sid + "] Disconnected");
			}
		}

		[Fact]
		public void ChatCommandsRefuseUsersWithoutPrivilegeAndUnknownNames()
		{
			using (HubProcess hub = new HubProcess().Start())
			using (AdcClient op = hub.Connect().Login("op", AdcClient.OperatorPid, "changeme"))
			using (AdcClient alice = hub.Connect().Join("alice"))
			{
				// Alice is unregistered, so each of the three commands is refused with STA 225.
				string refused = "ISTA 225 You\\sare\\snot\\sallowed\\sto\\suse\\sthat\\scommand.";
				foreach (string command in new string[] {"/grant\\schat\\salice", "/revoke\\schat\\salice", "/kick\\sop"})
				{
					alice.Send("BMSG " + alice.Sid + " " + command);
					Assert.Equal(refused, alice.Read());
				}

				// Drains alice's join so the op's Reads line up with each reply.
				op.ReadUntil("BINF " + alice.Sid);
				op.Send("BMSG " + op.Sid + " /grant\\sflying\\salice");
				Assert.Equal("IMSG Command\\sfailed:\\sUnknown\\sPrivilege\\sType.", op.Read());
				op.Send("BMSG " + op.Sid + " /revoke\\schat\\snobody");
				Assert.Equal("IMSG Command\\sfailed:\\sUnknown\\sNickname.", op.Read());
				op.Send("BMSG " + op.Sid + " /kick\\snobody");
				Assert.Equal("IMSG Command\\sfailed:\\sUnknown\\sNickname.", op.Read());
			}
		}

		[Fact]
		public void LogLevelFiltersConsoleAndFreshLogFile()
		{
			// The hub is created without starting so the log file can be seeded first.
			using (HubProcess hub = new HubProcess(null, "LogLevel", "1"))
			{
				string log = Path.Combine(hub.Folder, "hub.log");
				File.WriteAllText(log, "stale line");
				hub.Start();
				// A handshake produces client and network activity, which level 1 must keep out of
				// both the file and the console. The stale line must be gone because the log
				// starts fresh.
				using (AdcClient client = hub.Connect().Handshake())
				{
					string written = File.ReadAllText(log);
					Assert.Contains("[Hub] Listening for clients on", written);
					Assert.DoesNotContain("stale line", written);
					Assert.DoesNotContain("[Client]", written);
					Assert.DoesNotContain("[Client]", hub.Output);
					Assert.DoesNotContain("[Network]", hub.Output);
				}
			}
		}
	}
}
