/*
 * Each test creates WeldaRix or RaldaRix through its factory, submits a message built by Host, and
 * checks two things: whether the message was deleted, and the MIME text written afterwards. Both
 * tests of RaldaRix run inside a BaseFolder, which points RaldaRix.basefolder at a fresh copy.
 * WeldaRix's test uses none.
 */
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Xunit;

public class AgentTests
{
    [Fact]
    public void WeldaRixStripsTheMarkerAndMarksTheMessageBeforeItsLastHeader()
    {
        // The marker comes before Host's own headers, so it is the message's first header.
        MailItem item = Host.Message("X-SYTEVEXExchAttachFilter: 0f8fad5b-d9cb-469f-a165-70867728950e\r\n");
        RoutingAgent agent = new WeldaRix.WeldaRixFactory().CreateAgent(new SmtpServer());

        Assert.False(agent.SubmitMessage(item));

        string text = Host.Written(item);
        Assert.DoesNotContain("X-SYTEVEXExchAttachFilter:", text);
        // Host.Written turns CRLF into LF. Content-Type is the last header Host writes, so the new
        // header is expected just before it.
        Assert.Contains("\nX-SYTEVEXExchStrippedAttachFilterHeader: 1\nContent-Type: multipart/mixed;", text);
    }

    [Fact]
    public void RaldaRixStampsANewMessageWithItsMarker()
    {
        using (BaseFolder folder = new BaseFolder())
        {
            MailItem item = Host.Message("");

            Assert.False(folder.Submit(item));

            // The pattern is a lower-case GUID in its 8-4-4-4-12 form, placed before the last
            // header, Content-Type.
            Assert.Matches("\nX-SYTEVEXExchAttachFilter: [0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}\nContent-Type: multipart/mixed;", Host.Written(item));
        }
    }

    [Fact]
    public void RaldaRixLeavesAMarkedMessageFromAnInternalSenderAloneAndProcessesAnEmptyOrExternalMarker()
    {
        using (BaseFolder folder = new BaseFolder())
        {
            MailItem marked = Host.Message("X-SYTEVEXExchAttachFilter: 0f8fad5b-d9cb-469f-a165-70867728950e\r\n", "tool.exe");
            string before = Host.Written(marked);

            Assert.False(folder.Submit(marked));
            // Comparing the whole written text means any header added or removed fails the test.
            Assert.Equal(before, Host.Written(marked));

            Assert.True(folder.Submit(Host.Message("X-SYTEVEXExchAttachFilter:\r\n", "tool.exe")));
            Assert.True(folder.Submit(Host.Message("X-SYTEVEXExchAttachFilter: 0f8fad5b-d9cb-469f-a165-70867728950e\r\nFrom: eve@example.net\r\n", "tool.exe")));
        }
    }
}
