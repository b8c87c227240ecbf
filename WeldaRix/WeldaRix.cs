using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Mime;
 
namespace WeldaRix {
    // The routing agent factory.
    public sealed class WeldaRixFactory : RoutingAgentFactory {
        // Create the routing agent instance.
        public override RoutingAgent CreateAgent(SmtpServer server) {
            // Each call returns a new agent that subscribes its own handler.
            return new WeldaRix();
        }
    }
    // The routing agent.
    public sealed class WeldaRix : RoutingAgent {
        // Constructor.
        public WeldaRix() {
        	// Subscribe to Submitted Message Events.
            this.OnSubmittedMessage +=
                  new SubmittedMessageEventHandler(WeldaRix_OnSubmittedMessage);
        }

        /// <summary>
        /// Runs once per submitted message. The stripped-marker header is added whether or not a
        /// marker was found, and it goes before the last header as it stands after the removal.
        /// </summary>
        private void WeldaRix_OnSubmittedMessage(SubmittedMessageEventSource source, QueuedMessageEventArgs e) {
            // Get the MIME document of the message from the event arguments.
            MimeDocument mimedoc = e.MailItem.Message.MimeDocument;

            // Get the headers list
            HeaderList headerList = mimedoc.RootPart.Headers;

            //Remove Header if it exists.
            Header  ourHeader = headerList.FindFirst("X-SYTEVEXExchAttachFilter");
            // Only the first marker header is removed, so any duplicates stay on the message.
            if (ourHeader != null) {
                try {
                    // Any failure here is swallowed, so the message still gets the new header and
                    // continues on its way.
                    ourHeader.RemoveFromParent();
                } catch { // catchall errors
                }
            }

            // Get the last Header from the headers list
            MimeNode RootLastChild  = headerList.LastChild;

            // Create new Header
            TextHeader  theNewHeader = new TextHeader("X-SYTEVEXExchStrippedAttachFilterHeader", "1");

            // Add our new Header to the message. Just before the last one.
            headerList.InsertBefore(theNewHeader,RootLastChild);
       }
    }
}
