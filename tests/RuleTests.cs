/*
 * Exercises the hub's parsing, hashing, error and user classes directly, without running a hub.
 * The Errors and Users tests load the same shipped XML files from HubProcess.Bin that the hub
 * uses.
 */
using System.IO;
using System.Text;
using ADCHNET.Utilities;
using Xunit;

namespace ADCHNET.Tests
{
	/// <summary>
	/// The rules that the jobs rest on, in the hub's own classes.
	/// </summary>
	public class RuleTests
	{
		[Fact]
		public void CommandParsesAndSerializesEachForm()
		{
			// D form: source then target SID. Positional params come back unescaped, and named
			// ones are found by their two-letter prefix; an absent name gives "". ToString
			// re-escapes to the original line.
			Command direct = new Command();
			direct.ParseMessage("DMSG AAAB AAAC hello\\sthere PMAAAB");
			Assert.Equal("D", direct.MessageType);
			Assert.Equal("MSG", direct.ActionType);
			Assert.Equal("AAAB", direct.SessionId);
			Assert.Equal("AAAC", direct.TargetSessionId);
			Assert.Equal("hello there", direct.GetParam(0));
			Assert.Equal("AAAB", direct.GetParam("PM"));
			Assert.Equal("", direct.GetParam("XX"));
			Assert.Equal("DMSG AAAB AAAC hello\\sthere PMAAAB", direct.ToString());

			// The blank line is skipped, so two commands result. H carries no SID, so SessionId
			// stays "" and ADBASE, ADTIGR are params 0 and 1.
			Command[] commands = Command.ProcessMessage("BINF AAAB NIalice\n\nHSUP ADBASE ADTIGR\n");
			Assert.Equal(2, commands.Length);
			Assert.Equal("AAAB", commands[0].SessionId);
			Assert.Equal("NIalice", commands[0].GetParam(0));
			Assert.Equal("", commands[1].SessionId);
			Assert.Equal("ADTIGR", commands[1].GetParam(1));

			Command info = new Command(Command.MessageTypeInfo, Command.ActionMSG);
			// Spaces are escaped as \s and newlines as \n.
			info.AddParam("two words\nand a line");
			Assert.Equal("IMSG two\\swords\\nand\\sa\\sline", info.ToString());
		}

		[Fact]
		public void ChatCommandUnescapesAndSplitsTheText()
		{
			Command message = new Command();
			// The wire text is /kick\sbob\sback\\slash. Command turns \s into a space and \\ into
			// \, so the text reads "/kick bob back\slash", and ChatCommand splits on spaces only.
			message.ParseMessage("BMSG AAAB /kick\\sbob\\sback\\\\slash");

			ChatCommand command = new ChatCommand();
			command.ParseMessage(message.GetParam(0));
			Assert.Equal("/kick", command.Identifier);
			Assert.Equal("bob", command.GetParam(0));
			Assert.Equal("back\\slash", command.GetParam(1));
			Assert.Equal("", command.GetParam(2));
		}

		[Fact]
		public void TigerHashesThePublishedVector()
		{
			byte[] hash = new Tiger192().ComputeHash(Encoding.ASCII.GetBytes("abc"));
			Assert.Equal("2AAB1484E8C158F2BFB8C5FF41B57A525129131C957B5F93", System.Convert.ToHexString(hash));
		}

		[Fact]
		public void ErrorsFallBackToUnknownError()
		{
			Errors errors = new Errors();
			errors.LoadFromFile(Path.Combine(HubProcess.Bin, "Errors.xml"), "en");
			Assert.Equal("Wrong password.", errors.GetMessage(23));
			// A code with no entry, or a language with no entries at all, falls back to "Unknown
			// Error".
			Assert.Equal("Unknown Error", errors.GetMessage(99));

			errors = new Errors();
			errors.LoadFromFile(Path.Combine(HubProcess.Bin, "Errors.xml"), "de");
			Assert.Equal("Unknown Error", errors.GetMessage(23));
		}

		[Fact]
		public void UsersFallBackToTheDefaultAccount()
		{
			Users users = new Users();
			users.LoadFromFile(Path.Combine(HubProcess.Bin, "Users.xml"));
			// The operator is registered with Kick; an unknown PID gets the default account, which
			// may chat but not kick.
			Assert.True(users.IsRegistered(AdcClient.OperatorPid));
			Assert.True(users.GetPrivilege(AdcClient.OperatorPid, PrivilegeTypeCode.Kick));
			Assert.False(users.IsRegistered("unknown"));
			Assert.False(users.GetPrivilege("unknown", PrivilegeTypeCode.Kick));
			Assert.True(users.GetPrivilege("unknown", PrivilegeTypeCode.Chat));
		}

		[Fact]
		public void SetPasswordChangesTheRegisteredPassword()
		{
			Users users = new Users();
			// SetPassword overwrites the password given to AddUser.
			users.AddUser("setpassword", "old");
			users.SetPassword("setpassword", "new");
			Assert.Equal("new", users.GetPassword("setpassword"));
		}
	}
}
