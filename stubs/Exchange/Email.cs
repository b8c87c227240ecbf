// Stand-in for Exchange's message view (Microsoft.Exchange.Data.Transport.Email): the subject,
// date and attachments of a message, read from and written to its MimeDocument through MimeKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Mime;
using Kit = MimeKit;

namespace Microsoft.Exchange.Data.Transport.Email
{
    public enum AttachmentType
    {
        Regular,
        Inline,
        EmbeddedMessage
    }

    public class EmailMessage
    {
        public EmailMessage(MimeDocument mimeDocument)
        {
            MimeDocument = mimeDocument;
            Attachments = Parts(mimeDocument.Entity)
                .Where(part => part.IsAttachment || part is Kit.MessagePart || FileNameOf(part) != null)
                .Select(part => new Attachment(part)).ToList();
        }

        public MimeDocument MimeDocument { get; private set; }

        public IList<Attachment> Attachments { get; private set; }

        public string Subject
        {
            get { return MimeDocument.Entity.Headers[Kit.HeaderId.Subject] ?? ""; }
            set { MimeDocument.Entity.Headers[Kit.HeaderId.Subject] = value; }
        }

        public DateTime Date
        {
            get
            {
                DateTimeOffset date;
                string value = MimeDocument.Entity.Headers[Kit.HeaderId.Date];
                return value != null && Kit.Utils.DateUtils.TryParse(value, out date) ? date.LocalDateTime : DateTime.MinValue;
            }
        }

        private static IEnumerable<Kit.MimeEntity> Parts(Kit.MimeEntity entity)
        {
            Kit.Multipart multipart = entity as Kit.Multipart;
            return multipart == null ? new[] { entity } : multipart.SelectMany(Parts);
        }

        internal static string FileNameOf(Kit.MimeEntity part)
        {
            return part.ContentDisposition?.FileName ?? part.ContentType.Name;
        }
    }

    public class Attachment
    {
        private readonly Kit.MimeEntity part;

        internal Attachment(Kit.MimeEntity part)
        {
            this.part = part;
        }

        public string FileName
        {
            get { return EmailMessage.FileNameOf(part); }
        }

        public AttachmentType AttachmentType
        {
            get
            {
                if (part is Kit.MessagePart)
                {
                    return AttachmentType.EmbeddedMessage;
                }
                return part.ContentDisposition != null && !part.IsAttachment ? AttachmentType.Inline : AttachmentType.Regular;
            }
        }

        // The decoded content, as a seekable stream.
        public Stream GetContentReadStream()
        {
            MemoryStream stream = new MemoryStream();
            Kit.MimePart mimePart = part as Kit.MimePart;
            if (mimePart != null)
            {
                mimePart.Content?.DecodeTo(stream);
            }
            else
            {
                ((Kit.MessagePart)part).Message.WriteTo(stream);
            }
            stream.Position = 0;
            return stream;
        }
    }
}
