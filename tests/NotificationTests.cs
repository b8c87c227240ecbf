using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MimeKit;
using Xunit;

// Block and quarantine notifications, sent by the Chilkat stand-in to an SMTP listener of the
// test's own, set as smtpserver and smtpport in the copy of the shipped base folder.
public class NotificationTests : IDisposable
{
    private readonly BaseFolder folder = new BaseFolder();
    private readonly SmtpListener smtp = new SmtpListener();

    public NotificationTests()
    {
        // This matches the loopback address the listener binds to.
        folder.Set("notification.cfg", "smtpserver", "127.0.0.1");
        folder.Set("notification.cfg", "smtpport", smtp.Port.ToString());
    }

    public void Dispose()
    {
        smtp.Dispose();
        folder.Dispose();
    }

    /// <summary>
    /// Only To mailboxes are compared, exactly and case-sensitively. A mail with several recipients
    /// shows under each of them.
    /// </summary>
    private MimeMessage[] MailsTo(string address)
    {
        return smtp.Mails.Where(mail => mail.To.Mailboxes.Any(mailbox => mailbox.Address == address)).ToArray();
    }

    /// <summary>
    /// Empty or set, the admin subject is expected to start with [Admin report]; empty gives a
    /// default text after it.
    /// </summary>
    [Theory]
    [InlineData("", "[Admin report] Attachment filter has performed a block action")]
    [InlineData("Attachment blocked", "[Admin report] Attachment blocked")]
    public void TheAdminIsToldOfABlockWithTheFilledInTemplate(string blockSubject, string subject)
    {
        folder.Set("notification.cfg", "block_subject", blockSubject);
        Microsoft.Exchange.Data.Transport.MailItem item = Host.Message("", "notes.txt", "tool.exe");

        Assert.True(folder.Submit(item));

        // The GUID RaldaRix stamped into the message is read back from its written text so it can
        // be found in the notice.
        string guid = Regex.Match(Host.Written(item), "X-SYTEVEXExchAttachFilter: (\\S+)").Groups[1].Value;
        // Only block_subject and the SMTP settings are changed, so the admin and sender addresses
        // come from the copied shipped settings.
        MimeMessage mail = Assert.Single(MailsTo("postmaster@example.com"));
        Assert.Equal(subject, mail.Subject);
        Assert.Equal("attachfilter@example.com", mail.From.Mailboxes.Single().Address);
        Assert.StartsWith("<html><body><p>The message from alice@example.com to bob@example.com, subject \"report\", sent ", mail.HtmlBody);
        Assert.Contains("<p>Against the policy:<br>tool.exe<br></p>", mail.HtmlBody);
        Assert.Contains("<p>Message id " + guid + ", on ", mail.HtmlBody);
        // The test takes any % left in the body as a template placeholder that was not filled in.
        Assert.DoesNotContain("%", mail.HtmlBody);
    }

    [Fact]
    public void QuarantineTellsInternalSendersAndInternalAndExternalRecipientsButNotAnExternalSender()
    {
        folder.Rule("zip", "extension=.zip\naction=quarantine\n");

        Assert.True(folder.Submit(Host.Message("", "archive.zip")));
        Assert.True(folder.Submit(Host.Message("From: eve@example.net\r\n", "archive.zip")));

        // The admin hears of each message, alice gets a sender's notice, eve gets none, and bob
        // gets a recipient's notice for each.
        Assert.Equal(2, MailsTo("postmaster@example.com").Length);
        Assert.Contains("<p>Your message to bob@example.com,", Assert.Single(MailsTo("alice@example.com")).HtmlBody);
        Assert.Empty(MailsTo("eve@example.net"));
        Assert.All(MailsTo("bob@example.com"), mail => Assert.Contains("<p>A message to you from ", mail.HtmlBody));
        Assert.Equal(2, MailsTo("bob@example.com").Length);

        // Each recipient of a mixed message gets the notice of its own side.
        smtp.Mails.Clear();
        folder.Set("notification.cfg", "quarantine_notifyexternalrecipient", "true");
        Assert.True(folder.Submit(Host.Message("To: bob@example.com, dave@example.org\r\n", "archive.zip")));
        Assert.Equal("bob@example.com", Assert.Single(Assert.Single(MailsTo("bob@example.com")).To.Mailboxes).Address);
        Assert.Equal("dave@example.org", Assert.Single(Assert.Single(MailsTo("dave@example.org")).To.Mailboxes).Address);
    }

    [Fact]
    public void AStampedMessageSendsNothing()
    {
        folder.Rule("doc", "extension=.doc\naction=stamp\n");

        // A stamp neither deletes the message nor sends any mail.
        Assert.False(folder.Submit(Host.Message("", "report.doc")));

        Assert.Empty(smtp.Mails);
    }
}

// A small SMTP server on 127.0.0.1 that keeps each mail it is given.
internal sealed class SmtpListener : IDisposable
{
    /// <summary>
    /// Filled on the Serve thread, each mail before the 250 reply to its DATA.
    /// </summary>
    internal readonly List<MimeMessage> Mails = new List<MimeMessage>();
    internal readonly int Port;
    private readonly TcpListener listener;

    internal SmtpListener()
    {
        // A free port above 32767, beyond an Int16.
        for (Port = 40000 + new Random().Next(10000); listener == null; )
        {
            // Start throws SocketException where the port is taken, and the loop then tries the
            // next one. For example, a draw of 1234 tries 41234 first.
            try
            {
                listener = new TcpListener(IPAddress.Loopback, Port);
                listener.Start();
            }
            catch (SocketException)
            {
                listener = null;
                Port++;
            }
        }
        // A background thread can't keep the test process alive while it blocks in
        // AcceptTcpClient.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Serves one connection at a time. Every command line gets 250, DATA gets 354 before its body,
    /// and QUIT ends the session with 221.
    /// </summary>
    private void Serve()
    {
        try
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                    writer.WriteLine("220 ready");
                    for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                    {
                        if (line.StartsWith("DATA"))
                        {
                            writer.WriteLine("354 go on");
                            StringBuilder data = new StringBuilder();
                            // The body is read up to the lone "." line. A leading dot is removed
                            // as SMTP dot-stuffing requires, so "..x" becomes ".x".
                            for (line = reader.ReadLine(); line != "."; line = reader.ReadLine())
                            {
                                data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                            }
                            Mails.Add(MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(data.ToString()))));
                        }
                        writer.WriteLine("250 ok");
                    }
                    writer.WriteLine("221 bye");
                }
            }
        }
        catch (Exception)
        {
            // The listener was stopped.
        }
    }

    /// <summary>
    /// Stopping the listener makes the blocked AcceptTcpClient throw, which ends Serve's loop.
    /// </summary>
    public void Dispose()
    {
        listener.Stop();
    }
}
