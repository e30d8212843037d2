using Skipper.Agent.Core;
using Xunit;

namespace SkipperAgent.Tests
{
    public class AddInPaneCommandTests
    {
        [Fact]
        public void TryParse_PageMessage_DecodesVerbAndCaseInsensitiveParameters()
        {
            const string message = "addin://run-suggested-action?actionId=host.script-approval.approve%3A7&Label=Reply%20all&agentInstruction=a+b%26c";

            Assert.True(AddinCommand.TryParse(message, out AddinCommand command));

            Assert.Equal("run-suggested-action", command.Verb);
            Assert.Equal("host.script-approval.approve:7", command.Parameters["actionid"]);
            Assert.Equal("Reply all", command.Parameters["label"]);
            // '+' decodes to a space and %26 to '&', so "a b&c" stays one value instead of being
            // split at the ampersand.
            Assert.Equal("a b&c", command.Parameters["AGENTINSTRUCTION"]);
            Assert.Equal(message, command.RawUri);
        }

        [Theory]
        [InlineData("https://example.com/?a=1")]
        [InlineData("addin://?page=connection")]
        [InlineData(null)]
        public void TryParse_NotACommand_ReturnsFalse(string message)
        {
            Assert.False(AddinCommand.TryParse(message, out AddinCommand command));
            Assert.Null(command);
        }
    }
}
