// Stand-in for Exchange's routing agent API (Microsoft.Exchange.Data.Transport.Routing): only what
// the agents call, plus SubmitMessage, the host's side, with which the example and the tests play
// Exchange's part.
using System;

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }

    public delegate void SubmittedMessageEventHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs e);

    public abstract class RoutingAgent
    {
        protected event SubmittedMessageEventHandler OnSubmittedMessage;

        // Raises OnSubmittedMessage for the message, as Exchange does on submission; answers
        // whether the agent deleted the message from the queue.
        public bool SubmitMessage(MailItem mailItem)
        {
            SubmittedMessageEventSource source = new SubmittedMessageEventSource();
            if (OnSubmittedMessage != null)
            {
                OnSubmittedMessage(source, new QueuedMessageEventArgs(mailItem));
            }
            return source.Deleted;
        }
    }

    public class SubmittedMessageEventSource
    {
        internal bool Deleted;

        // Takes the message out of the queue: it goes no further.
        public void Delete()
        {
            Deleted = true;
        }
    }

    public class QueuedMessageEventArgs : EventArgs
    {
        public QueuedMessageEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; private set; }
    }
}
