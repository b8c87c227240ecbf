/*
 * xUnit builds a new instance for each test, so every test gets its own BaseFolder from the field
 * initialiser, and Dispose deletes it. Rules are written as .rule files of key=value lines, and
 * settings are changed in place with Set before the message is submitted. A true from Submit means
 * RaldaRix deleted the message from the queue; false means it went on.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Exchange.Data.Transport;
using Xunit;

// RaldaRix's rules, stamp, block, quarantine and logging, on a copy of the shipped base folder.
public class FilterTests : IDisposable
{
    private readonly BaseFolder folder = new BaseFolder();

    public void Dispose()
    {
        folder.Dispose();
    }

    [Fact]
    public void TheShippedRuleBlocksAnExecutableAndLetsATextFileThrough()
    {
        // One blocked attachment among others gets the whole message deleted. notes.txt alone
        // passes.
        Assert.True(folder.Submit(Host.Message("", "notes.txt", "tool.exe")));
        Assert.False(folder.Submit(Host.Message("", "notes.txt")));
    }

    [Fact]
    public void AFilenameAndAnExtensionFilterMustBothFit()
    {
        // Going by the asserts below, filename=invoice fits Invoice-12.PDF regardless of case, and
        // .pdf in the comma list fits .PDF. A name lacking either part is not blocked.
        folder.Rule("invoices", "description=Invoices\nfilename=invoice\nextension=.zip, .pdf\naction=block\n");

        Assert.True(folder.Submit(Host.Message("", "Invoice-12.PDF")));
        Assert.False(folder.Submit(Host.Message("", "invoice-12.doc")));
        Assert.False(folder.Submit(Host.Message("", "report.pdf")));
    }

    /// <summary>
    /// Host's attachments are 100 bytes, so minsize=50 and maxsize=200 fit while minsize=200 and
    /// maxsize=50 don't. The partial entries alice@ and bob@ are expected to except Host's sender
    /// and recipient. Exceptions naming other addresses leave the rule blocking.
    /// </summary>
    [Theory]
    [InlineData("exceptionfrom=carol@example.com;alice@", false)]
    [InlineData("exceptionto=nobody@example.com,bob@", false)]
    [InlineData("exceptionfrom=carol@example.com\nexceptionto=nobody@example.com", true)]
    [InlineData("minsize=50", true)]
    [InlineData("minsize=200", false)]
    [InlineData("maxsize=200", true)]
    [InlineData("maxsize=50", false)]
    [InlineData("minsize=50\nmaxsize=200", true)]
    [InlineData("minsize=150\nmaxsize=200", false)]
    public void ExceptionsAndSizeLimitsDecideWhetherARuleFitsAHundredByteAttachment(string fields, bool blocked)
    {
        folder.Rule("pdf", "extension=.pdf\naction=block\n" + fields + "\n");

        Assert.Equal(blocked, folder.Submit(Host.Message("", "report.pdf")));
    }

    [Fact]
    public void TheStrongestActionWins()
    {
        // Stamp plus quarantine is expected to quarantine, saving one .eml.
        folder.Rule("stamp", "extension=.pdf\naction=stamp\n");
        folder.Rule("quarantine", "extension=.pdf\naction=quarantine\n");
        Assert.True(folder.Submit(Host.Message("", "report.pdf")));
        Assert.Single(Directory.GetFiles(folder.Root + "quarantine", "*.eml"));

        // With block added, the message is still deleted but the count stays one, so block
        // outranks quarantine and nothing more is saved.
        folder.Rule("block", "extension=.pdf\naction=block\n");
        Assert.True(folder.Submit(Host.Message("", "report.pdf")));
        Assert.Single(Directory.GetFiles(folder.Root + "quarantine", "*.eml"));
    }

    /// <summary>
    /// An empty stamp_subject gives a default warning that counts and names only report.doc, the
    /// stamped attachment. A set one is appended straight onto the subject.
    /// </summary>
    [Theory]
    [InlineData("", "report - (Warning: 1 possibly dangerous attachment(s) found in this email.)    - report.doc)")]
    [InlineData("[attachments checked]", "report[attachments checked]")]
    public void AStampGoesOnTheSubject(string stampSubject, string subject)
    {
        folder.Set("notification.cfg", "stamp_subject", stampSubject);
        folder.Rule("doc", "extension=.doc\naction=stamp\n");
        MailItem item = Host.Message("", "report.doc", "notes.txt");

        // A stamp alone leaves the message in the queue.
        Assert.False(folder.Submit(item));

        Assert.Equal(subject, item.Message.Subject);
    }

    [Fact]
    public void QuarantineSavesTheMarkedMessageUnderItsGuidAndDeletesItOnlyOnceSaved()
    {
        folder.Rule("zip", "extension=.zip\naction=quarantine\n");

        Assert.True(folder.Submit(Host.Message("", "archive.zip")));

        string saved = Assert.Single(Directory.GetFiles(folder.Root + "quarantine", "*.eml"));
        string text = File.ReadAllText(saved);
        // The saved file is named after the GUID in its marker header and holds the attachment.
        Assert.Contains("X-SYTEVEXExchAttachFilter: " + Path.GetFileNameWithoutExtension(saved), text);
        Assert.Contains("filename=\"archive.zip\"", text);

        // A quarantine folder that does not exist makes saving fail, and the message is then
        // expected to stay in the queue.
        folder.Set("options.cfg", "quarantinefolder", folder.Root + "missing");
        Assert.False(folder.Submit(Host.Message("", "archive.zip")));
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void LoggingWritesTheTracesItIsAskedForAndDropsOldLogs(bool verbose, bool debug)
    {
        // bool.ToString gives True or False, which ToLower turns into true or false.
        folder.Set("options.cfg", "verboselogging", verbose.ToString().ToLower());
        folder.Set("options.cfg", "debuglogging", debug.ToString().ToLower());
        // A log in the same name form, dated seven months back, which the submit is expected to
        // delete.
        string old = folder.Root + "log/W99-jan-log.txt";
        File.WriteAllText(old, "");
        File.SetCreationTime(old, DateTime.Now.AddMonths(-7));
        // Mono reads a file's creation time from its last write on Linux.
        File.SetLastWriteTime(old, DateTime.Now.AddMonths(-7));

        Assert.False(folder.Submit(Host.Message("", "notes.txt")));

        // The current log's name uses the week as DayOfYear / 7 by integer division and the
        // invariant month abbreviation in lower case. For example, day 45 in February gives
        // W6-feb-log.txt.
        string log = File.ReadAllText(folder.Root + "log/W" + DateTime.Now.DayOfYear / 7 + "-" +
            DateTime.Now.ToString("MMM", CultureInfo.InvariantCulture).ToLower() + "-log.txt");
        // Each InlineData turns one trace on and the other off, so each text is checked both
        // present and absent.
        Assert.Equal(verbose, log.Contains("Attachments are ok - no action needs to be taken"));
        Assert.Equal(debug, log.Contains("-------DEBUG INFO for this message------"));
        Assert.False(File.Exists(old));
    }
}
