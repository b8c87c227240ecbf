// Stand-in for Exchange's MIME tree (Microsoft.Exchange.Data.Mime): the root part's headers, as a
// node list that can be searched and edited. Parsing and writing hand on to MimeKit, so every edit
// shows in what WriteTo writes.
using System;
using System.IO;
using Kit = MimeKit;

namespace Microsoft.Exchange.Data.Mime
{
    public class MimeDocument
    {
        internal readonly Kit.MimeEntity Entity;

        public MimeDocument(Stream stream)
        {
            Entity = Kit.MimeEntity.Load(stream);
            RootPart = new MimePart(new HeaderList(Entity.Headers));
        }

        public MimePart RootPart { get; private set; }

        public void WriteTo(Stream stream)
        {
            Entity.WriteTo(stream);
        }
    }

    public class MimePart
    {
        internal MimePart(HeaderList headers)
        {
            Headers = headers;
        }

        public HeaderList Headers { get; private set; }
    }

    public abstract class MimeNode
    {
        public virtual MimeNode LastChild
        {
            get { return null; }
        }

        public virtual MimeNode InsertBefore(MimeNode newChild, MimeNode refChild)
        {
            throw new NotSupportedException("This node has no children.");
        }
    }

    public class HeaderList : MimeNode
    {
        internal readonly Kit.HeaderList Inner;

        internal HeaderList(Kit.HeaderList inner)
        {
            Inner = inner;
        }

        // The first header of that name (any case), or null.
        public Header FindFirst(string name)
        {
            int index = Inner.IndexOf(name);
            return index < 0 ? null : new Header(Inner[index], this);
        }

        public override MimeNode LastChild
        {
            get { return Inner.Count == 0 ? null : new Header(Inner[Inner.Count - 1], this); }
        }

        // Inserts newChild before refChild; at the end where refChild is null.
        public override MimeNode InsertBefore(MimeNode newChild, MimeNode refChild)
        {
            Header header = (Header)newChild;
            Inner.Insert(refChild == null ? Inner.Count : Inner.IndexOf(((Header)refChild).Inner), header.Inner);
            header.Parent = this;
            return newChild;
        }
    }

    public class Header : MimeNode
    {
        internal readonly Kit.Header Inner;
        internal HeaderList Parent;

        protected Header(string name, string value)
        {
            Inner = new Kit.Header(name, value);
        }

        internal Header(Kit.Header inner, HeaderList parent)
        {
            Inner = inner;
            Parent = parent;
        }

        public string Value
        {
            get { return Inner.Value; }
        }

        public void RemoveFromParent()
        {
            if (Parent != null)
            {
                Parent.Inner.Remove(Inner);
                Parent = null;
            }
        }
    }

    public class TextHeader : Header
    {
        public TextHeader(string name, string value) : base(name, value)
        {
        }
    }
}
