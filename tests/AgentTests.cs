using System.IO;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Xunit;

// RaldaRix keeps its state in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AgentTests
{
    internal static MailItem Message(string headers)
    {
        return new MailItem(new MemoryStream(Encoding.UTF8.GetBytes(
            "From: Alice <alice@example.com>\r\nTo: bob@example.org\r\nSubject: report\r\n" + headers +
            "Content-Type: text/plain\r\n\r\nhello\r\n")));
    }

    internal static string Written(MailItem item)
    {
        MemoryStream stream = new MemoryStream();
        item.Message.MimeDocument.WriteTo(stream);
        return Encoding.UTF8.GetString(stream.ToArray()).Replace("\r\n", "\n");
    }

    [Fact]
    public void WeldaRixStripsTheMarkerAndMarksTheMessageBeforeItsLastHeader()
    {
        MailItem item = Message("X-SYTEVEXExchAttachFilter: 0f8fad5b-d9cb-469f-a165-70867728950e\r\n");
        RoutingAgent agent = new WeldaRix.WeldaRixFactory().CreateAgent(new SmtpServer());

        Assert.False(agent.SubmitMessage(item));

        string text = Written(item);
        Assert.DoesNotContain("X-SYTEVEXExchAttachFilter:", text);
        Assert.Contains("X-SYTEVEXExchStrippedAttachFilterHeader: 1\nContent-Type: text/plain\n\n", text);
    }

    [Fact]
    public void RaldaRixStampsANewMessageWithItsMarker()
    {
        FenveTia.RaldaRix.basefolder = Path.GetTempPath();
        MailItem item = Message("");
        RoutingAgent agent = new FenveTia.RaldaRixFactory().CreateAgent(new SmtpServer());

        Assert.False(agent.SubmitMessage(item));

        Assert.Matches("\nX-SYTEVEXExchAttachFilter: [0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}\nContent-Type: text/plain\n", Written(item));
    }
}
