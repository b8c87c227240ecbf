// Stand-in for Exchange's transport types (Microsoft.Exchange.Data.Transport). A MailItem is read
// from a message's MIME text; its envelope sender comes from From, its recipients from To and Cc.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;
using Kit = MimeKit;

namespace Microsoft.Exchange.Data.Transport
{
    public class SmtpServer
    {
    }

    public struct RoutingAddress
    {
        private readonly string address;

        public RoutingAddress(string address)
        {
            this.address = address;
        }

        public override string ToString()
        {
            return address ?? "";
        }
    }

    public class EnvelopeRecipient
    {
        public EnvelopeRecipient(RoutingAddress address)
        {
            Address = address;
        }

        public RoutingAddress Address { get; private set; }
    }

    public class MailItem
    {
        /// <summary>
        /// Unlike Exchange, which takes FromAddress and Recipients from the SMTP envelope, this
        /// stub parses them from headers, so a Bcc recipient is never listed.
        /// </summary>
        public MailItem(Stream mime)
        {
            MimeDocument document = new MimeDocument(mime);
            Message = new EmailMessage(document);
            Kit.HeaderList headers = document.Entity.Headers;
            FromAddress = new RoutingAddress(Mailboxes(headers, "From").FirstOrDefault());
            Recipients = Mailboxes(headers, "To").Concat(Mailboxes(headers, "Cc"))
                .Select(address => new EnvelopeRecipient(new RoutingAddress(address))).ToList();
        }

        public EmailMessage Message { get; private set; }

        public RoutingAddress FromAddress { get; private set; }

        public IList<EnvelopeRecipient> Recipients { get; private set; }

        private static IEnumerable<string> Mailboxes(Kit.HeaderList headers, string field)
        {
            Kit.InternetAddressList list;
            if (headers[field] == null || !Kit.InternetAddressList.TryParse(headers[field], out list))
            {
                return Enumerable.Empty<string>();
            }
            return list.Mailboxes.Select(mailbox => mailbox.Address);
        }
    }
}
