using System;
using System.IO;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using Xunit;

// RaldaRix keeps its state in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Host
{
    // A message from alice@example.com to bob@example.com with one 100-byte attachment a name. The
    // headers given come first, so a From or To among them is the one read.
    internal static MailItem Message(string headers, params string[] attachments)
    {
        StringBuilder text = new StringBuilder(headers + "From: Alice <alice@example.com>\r\nTo: bob@example.com\r\n" +
            "Subject: report\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\nhello\r\n");
        foreach (string name in attachments)
        {
            text.Append("--b\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"" + name +
                "\"\r\n\r\n" + new string('x', 100) + "\r\n");
        }
        text.Append("--b--\r\n");
        return new MailItem(new MemoryStream(Encoding.UTF8.GetBytes(text.ToString())));
    }

    internal static string Written(MailItem item)
    {
        MemoryStream stream = new MemoryStream();
        item.Message.MimeDocument.WriteTo(stream);
        return Encoding.UTF8.GetString(stream.ToArray()).Replace("\r\n", "\n");
    }
}

// A copy of the shipped base folder at a temporary all-lowercase path, with its quarantine folder
// and RaldaRix pointed at it; the agent is created through its factory, as Exchange would.
internal sealed class BaseFolder : IDisposable
{
    private static readonly string Shipped = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../FenveTia/SYTEVEXAttachFilterAgent/"));
    internal readonly string Root = Path.GetTempPath() + Guid.NewGuid() + "/sytevexattachfilteragent/";

    internal BaseFolder()
    {
        foreach (string folder in Directory.GetDirectories(Shipped, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Root + folder.Substring(Shipped.Length));
        }
        foreach (string file in Directory.GetFiles(Shipped, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Root + file.Substring(Shipped.Length));
        }
        Set("options.cfg", "quarantinefolder", Root + "quarantine");
        FenveTia.RaldaRix.basefolder = Root;
    }

    // Sets key in config/file, in place of the line that held it.
    internal void Set(string file, string key, string value)
    {
        string path = Root + "config/" + file;
        string[] lines = File.ReadAllLines(path);
        File.WriteAllLines(path, Array.ConvertAll(lines, line => line.StartsWith(key + "=") ? key + "=" + value : line));
    }

    internal void Rule(string name, string lines)
    {
        File.WriteAllText(Root + "rules/" + name + ".rule", lines);
    }

    // Whether RaldaRix deleted the message from the queue.
    internal bool Submit(MailItem item)
    {
        return new FenveTia.RaldaRixFactory().CreateAgent(new SmtpServer()).SubmitMessage(item);
    }

    public void Dispose()
    {
        Directory.Delete(Path.GetDirectoryName(Root.TrimEnd('/')), true);
    }
}
