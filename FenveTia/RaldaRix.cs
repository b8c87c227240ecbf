/*
 * Filters attachments on messages submitted to an Exchange transport server: a routing agent
 * created by the factory checks each regular attachment against rule files on disk and then stamps
 * the subject, deletes the message, or saves it to a quarantine folder and then deletes it.
 * Settings and rules are key=value text files read through readoption at every use, so edits take
 * effect on the next message. checkrules is called repeatedly per attachment, each call resuming
 * after the previously matched rule file, and the handler keeps the strongest action across all
 * matches. Block and quarantine outcomes go to notify, which chooses recipients and sends HTML
 * notifications through the Chilkat mail component, while most steps append to a per-thread log
 * buffer that logwrite writes to weekly log files.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;

namespace FenveTia
{
    // The routing agent factory.
    public sealed class RaldaRixFactory : RoutingAgentFactory
    {
        // Create the routing agent instance.
        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            // Each call returns a new agent, but the settings and the log buffer are static
            // fields, so every instance shares them.
            return new RaldaRix();
        }
    }

    /// <summary>
    /// Holds the per-message handler and the static helpers it uses to read configuration, match
    /// rules, write logs and send notifications.
    /// </summary>
    public sealed class RaldaRix : RoutingAgent
    {
        /// <summary>
        /// The value here is only a starting value: the handler overwrites both logging flags from
        /// options.cfg before it uses them, and because they are static one message's reload also
        /// changes them for messages being handled on other threads.
        /// </summary>
        public static bool verboselogging = true;
        public static bool debuglogging = true;
        /// <summary>
        /// Each thread gets its own buffer, which the handler and checkrules both append to while
        /// one message is handled. A ThreadStatic initializer runs only on the thread that runs the
        /// static initializer, so on other threads the field starts null until the handler sets it
        /// to empty.
        /// </summary>
        [ThreadStatic]
        public static string logmsg = "";
        /// <summary>
        /// Root for the config, rules and log subfolders; every path the agent builds is this
        /// string plus a relative part, so it must end with a backslash.
        /// </summary>
        public static string basefolder = @"C:\SYTEVEXAttachFilterAgent\";
        /// <summary>
        /// Filled on every message from the quarantinefolder option, lowercased and given a
        /// trailing backslash; quarantined messages are saved here as &lt;guid&gt;.eml.
        /// </summary>
        public static string quarantinepath = "";

        /// <summary>
        /// Passed to MailMan.UnlockComponent before each notification is sent.
        /// </summary>
        public static string unlockcomponent = "CHILKAT_UNLOCK_CODE";  //string that unlocks chilkat smtp component.

        public RaldaRix()
        {
            // The routing agent acts only on the submitted-message event, so each message is
            // inspected once as it enters the queue.
            this.OnSubmittedMessage += new SubmittedMessageEventHandler(this.RaldaRix_OnSubmittedMessage);
        }

        /// <summary>
        /// Runs once per submitted message. The order is: reload settings, make sure the header is
        /// present, decide whether to skip, collect message details, run every regular named
        /// attachment through the rule files, fold the matched actions into one, then carry out
        /// that action. A message with no attachments, or where no rule fires, passes unchanged
        /// except for the header it may have received.
        /// </summary>
        private void RaldaRix_OnSubmittedMessage(SubmittedMessageEventSource source, QueuedMessageEventArgs e)
        {
            //Reset debug log.
            logmsg = "";

            //Variables
            bool continue_processing = true;

            // These strings collect the message details that notify and sendnotifmail later place
            // into the notification templates; they stay empty when processing is skipped.
            string email_from = "";
            string email_to = "";
            string email_subject = "";
            string email_timestamp = "";
            string email_attachments = "";
            string email_violating_attachments = "";
            string email_policy = "";

            // Names of all attachments with a file name. Unique is set so a name that appears
            // twice is listed once in the %attachments placeholder.
            Chilkat.StringArray email_attachments_array = new Chilkat.StringArray();
            email_attachments_array.Unique = true;

            // Names of violating attachments, with their sizes when a size rule fired, later used
            // for the %violatingattachments placeholder.
            Chilkat.StringArray email_violating_attachments_array = new Chilkat.StringArray();
            email_violating_attachments_array.Unique = true;

            //Check and save global agent settings
            if (readoption("verboselogging", (basefolder + @"config\options.cfg")).Trim().ToLower() == "true")
            {
                // Any value other than true, compared after trimming and lowercasing, turns the
                // flag off; that includes a missing key or a missing options.cfg, because
                // readoption then returns an empty string.
                verboselogging = true;
            }
            else
            {
                verboselogging = false;
            }
            if (readoption("debuglogging", (basefolder + @"config\options.cfg")).Trim().ToLower() == "true")
            {
                debuglogging = true;
            }
            else
            {
                debuglogging = false;
            }
            // The path is lowercased and given a trailing backslash so that quarantinepath + guid
            // + ".eml" forms a file name; an empty option therefore becomes a lone backslash.
            quarantinepath = readoption("quarantinefolder", (basefolder + @"config\options.cfg")).Trim().ToLower();
            if (!quarantinepath.EndsWith(@"\"))
            {
                quarantinepath += @"\";
            }


            //Stamp msg guid in header
            string msg_guid = System.Guid.NewGuid().ToString();
            // The buffer starts with a blank line so that each message's block is separated from
            // the previous one in the log file.
            logmsg = "\n";
            logmsg = logmsg + getcurrenttime() + " : New message received\n";

            // Headers are read and changed through the MIME document, so the added header travels
            // with the message written to quarantine.
            MimeDocument objMimeDocument = e.MailItem.Message.MimeDocument;

            HeaderList list = objMimeDocument.RootPart.Headers;

            // FindFirst returns null when the header is absent, which selects the stamping branch
            // below; the value of an existing header is only tested for being non-empty.
            Header header = list.FindFirst("X-SYTEVEXExchAttachFilter");

            if (header == null)
            {
                logmsg = logmsg + getcurrenttime() + " : Message does not contain X-SYTEVEXExchAttachFilter header entry yet\n";

                // The new header is inserted before the current last header, so it sits among the
                // existing headers and does not become the last one.
                MimeNode wantedNode = list.LastChild;

                TextHeader tHdr = new TextHeader("X-SYTEVEXExchAttachFilter", msg_guid);

                list.InsertBefore(tHdr, wantedNode);

                logmsg = logmsg + getcurrenttime() + " : X-SYTEVEXExchAttachFilter header entry stamped onto message. New guid : " + msg_guid + "\n";
            }
            else
            {
                logmsg = logmsg + getcurrenttime() + " : Message already contains X-SYTEVEXExchAttachFilter header entry : " + header.Value.ToString() + "\n";

                // Processing is skipped only when both hold: the header has a non-blank value and
                // the sender address matches a domain in internaldomains from notification.cfg. An
                // empty header value or an external sender goes on to full processing even though
                // the header exists.
                if (header.Value.ToString().Trim() != "" && checkdomainmatch(e.MailItem.FromAddress.ToString(), readoption("internaldomains", (basefolder + @"config\notification.cfg")).ToLower().Trim()))
                {
                    //A header with a non-empty value was found on a message from an internal sender. Ignore this email, since we have already been handling it.
                    continue_processing = false;
                }
                else
                {
                    logmsg = logmsg + getcurrenttime() + " : X-SYTEVEXExchAttachFilter header is emtpy or comes from an external sender, so message will be processed anyway\n";
                    //A header was found, but with an empty value or from an external sender : process normally
                    continue_processing = true;
                }
            }

            if (continue_processing)
            {
                // Everything below runs only for messages that were not skipped; the final verbose
                // log write after this block runs in both cases.
                MailItem item = e.MailItem;

                logmsg = logmsg + getcurrenttime() + " : Message details : \n";
                logmsg = logmsg + getcurrenttime() + " :  - From : " + item.FromAddress.ToString() + "\n";

                RoutingAddress sender = item.FromAddress;
                email_from = sender.ToString();

                // Builds a comma-and-space list of all envelope recipients, which later feeds rule
                // exceptions, domain checks and notifications.
                for (int lTo = 0; lTo < item.Recipients.Count; lTo++)
                {
                    logmsg = logmsg + getcurrenttime() + " :  - To : " + item.Recipients[lTo].Address.ToString() + "\n";

                    email_to = email_to + item.Recipients[lTo].Address.ToString() + ", ";
                }
                email_to = email_to.Trim();
                // Removes the separator left by the loop: two recipients produce "a@x, b@y, ",
                // which trimming makes "a@x, b@y," and this makes "a@x, b@y". With no recipients
                // the string stays empty and is left alone.
                if (email_to.EndsWith(",") && email_to.Length > 1)
                {
                    email_to = email_to.Substring(0, email_to.Length - 1);
                }

                email_subject = item.Message.Subject.ToString();
                // Date and time are rendered with the server's current culture, so the text placed
                // in %timestamp follows that format.
                email_timestamp = item.Message.Date.ToShortDateString() + " " + item.Message.Date.ToShortTimeString();

                logmsg = logmsg + getcurrenttime() + " :  - Subject : " + item.Message.Subject.ToString() + "\n";
                logmsg = logmsg + getcurrenttime() + " :  - Time : " + item.Message.Date.ToShortDateString() + " " + item.Message.Date.ToShortTimeString() + "\n";
                logmsg = logmsg + getcurrenttime() + " :  - Nr of attachments : " + item.Message.Attachments.Count.ToString() + "\n";

                // Messages without attachments skip rule matching entirely and receive no action.
                if (item.Message.Attachments.Count > 0)
                {
                    int idx = 0;

                    // The combined action starts at stamp, the weakest outcome; it is only acted
                    // on if at least one violation is counted, so the starting value alone never
                    // changes a message.
                    string filteraction = "stamp";

                    // Counts one for each rule that fires on an attachment, not for each
                    // attachment, so one file matched by two rules adds two.
                    int violating_attachments = 0;

                    // Text list of violating names appended to the subject when the stamp action
                    // uses its default wording.
                    string violating_attachments_extended = "";

                    while (idx < item.Message.Attachments.Count)
                    {

                        // Attachments are fetched by index on each pass so idx can walk the live
                        // collection up to its current count.
                        Attachment attachment = e.MailItem.Message.Attachments[idx];

                        // Any attachment with a name is listed for notifications, including ones
                        // that are not of the Regular type and so are never checked against rules.
                        if (attachment.FileName != null)
                        {
                            email_attachments_array.Append(attachment.FileName.ToString());
                        }

                        // Only regular attachments that have a file name are checked against the
                        // rules; inline or unnamed parts pass without a check.
                        if (attachment.AttachmentType == AttachmentType.Regular && attachment.FileName != null)
                        {
                            logmsg = logmsg + getcurrenttime() + " :    - File : " + attachment.FileName.ToString() + "\n";

                            //dangerous file type?
                            string checkresults = checkrules(attachment.FileName, email_from, email_to, "").Trim();

                            // Each pass handles one matched rule. checkrules returns
                            // "action,rulefilepath" or an empty string, and the end of the pass
                            // asks for the next rule after the current one, so every matching rule
                            // file is visited once for this attachment.
                            while (checkresults != "")
                            {
                                // The whole result is lowercased, including the rule path; this
                                // agrees with checkrules, which lowercases both lastrule and the
                                // file names it compares.
                                string[] ruleresult = checkresults.ToLower().Split(new Char[] { ',' });

                                if (ruleresult.Length > 1)
                                {
                                    logmsg = logmsg + getcurrenttime() + " :       !! Positive rule match - rule " + ruleresult[1] + ", action : " + ruleresult[0] + "\n";
                                    ruleresult[0] = ruleresult[0].ToLower().Trim();
                                    ruleresult[1] = ruleresult[1].ToLower().Trim();
                                }

                                string minsize_key = "0";
                                string maxsize_key = "0";

                                double minsize_real = 0;
                                double maxsize_real = 0;
                                int filesize = 0;
                                bool match = false;

                                minsize_key = readoption("minsize", ruleresult[1].Trim()).Trim().ToLower();
                                if (minsize_key == "")
                                {
                                    minsize_real = -1;
                                }
                                else
                                {
                                    try
                                    {
                                        minsize_real = Convert.ToDouble(minsize_key);
                                    }
                                    catch { }
                                }

                                maxsize_key = readoption("maxsize", ruleresult[1].Trim()).Trim().ToLower();
                                if (maxsize_key == "")
                                {
                                    maxsize_real = -1;
                                }
                                else
                                {
                                    try
                                    {
                                        maxsize_real = Convert.ToDouble(maxsize_key);
                                    }
                                    catch { }
                                }

                                logmsg = logmsg + getcurrenttime() + " :           Attachment minimum size : " + minsize_real.ToString() + " bytes\n";
                                logmsg = logmsg + getcurrenttime() + " :           Attachment maximum size : " + maxsize_real.ToString() + " bytes\n";

                                // A size check is needed when either bound is set. With both
                                // bounds empty the rule fires on the file name alone and the else
                                // branch below counts the violation.
                                if ((minsize_real >= 0) || (maxsize_real >= 0))
                                {
                                    logmsg = logmsg + getcurrenttime() + " :           This rule dictates that we need to validate attachment file size\n";

                                    // The content stream is read completely to measure the file,
                                    // and its reported Length is used as the initial buffer size
                                    // so one read usually fills it exactly.
                                    Stream attachmentstream = attachment.GetContentReadStream();
                                    byte[] attachment_filecontents = ReadFully(attachmentstream, (int)attachmentstream.Length);
                                    filesize = attachment_filecontents.Length;
                                    attachmentstream.Dispose();

                                    logmsg = logmsg + getcurrenttime() + " :       !! Attachment file size : " + filesize.ToString() + " bytes\n";
                                    // Check 1 covers rules with both bounds and tests an inclusive
                                    // range: with min 100 and max 500, a 300-byte file violates,
                                    // while a 600-byte file fails here and is not caught by checks
                                    // 2 or 3 either, since min is above 0 and max is above 0.
                                    if ((minsize_real > -1) && (maxsize_real >= 0))
                                    {
                                        logmsg = logmsg + getcurrenttime() + " :           File size check 1 : is file > minimum size and < maximum size ? \n";
                                        if ((filesize >= minsize_real) && (filesize <= maxsize_real))
                                        {
                                            violating_attachments++;
                                            match = true;
                                            violating_attachments_extended = violating_attachments_extended + " - " + attachment.FileName + " (" + filesize.ToString() + " bytes)";
                                            email_violating_attachments_array.Append(attachment.FileName + " (" + filesize.ToString() + " bytes)");
                                            logmsg = logmsg + getcurrenttime() + " :        Violation setting : Attachment is between " + minsize_key + " bytes and " + maxsize_key + " bytes. Action : " + ruleresult[0] + "\n";
                                        }
                                        else
                                        {
                                            logmsg = logmsg + getcurrenttime() + " :           File size check 1 result : no match \n";
                                        }
                                    }
                                    // Check 2 covers a missing or zero lower bound: with minsize
                                    // empty (-1) and maxsize 500, check 1 is skipped because min
                                    // is not above -1, and here a 300-byte file gives 300 <= 500,
                                    // so it violates.
                                    if ((minsize_real <= 0) && (maxsize_real >= 0) && !match)
                                    {
                                        logmsg = logmsg + getcurrenttime() + " :           File size check 2 : is file < maximum size ? (Ignore minimum size)\n";
                                        if (filesize <= maxsize_real)
                                        {
                                            violating_attachments++;
                                            match = true;
                                            violating_attachments_extended = violating_attachments_extended + " - " + attachment.FileName + " (" + filesize.ToString() + " bytes)";
                                            email_violating_attachments_array.Append(attachment.FileName + " (" + filesize.ToString() + " bytes)");
                                            logmsg = logmsg + getcurrenttime() + " :        Violation setting : Attachment is less than " + maxsize_key + " bytes. Action : " + ruleresult[0] + "\n";
                                        }
                                        else
                                        {
                                            logmsg = logmsg + getcurrenttime() + " :           File size check 2 result : no match \n";
                                        }
                                    }
                                    // Check 3 covers a missing or zero upper bound: with minsize
                                    // 1000 and maxsize empty (-1), checks 1 and 2 are skipped, and
                                    // here a 2000-byte file gives 2000 >= 1000, so it violates.
                                    // The !match guard in checks 2 and 3 keeps one rule from
                                    // counting a file twice.
                                    if ((minsize_real >= 0) && (maxsize_real <= 0) && !match)
                                    {
                                        logmsg = logmsg + getcurrenttime() + " :           File size check 3 : is file > minimum size ? (Ignore maximum size)\n";
                                        if (filesize >= minsize_real)
                                        {
                                            violating_attachments++;
                                            match = true;
                                            violating_attachments_extended = violating_attachments_extended + " - " + attachment.FileName + " (" + filesize.ToString() + " bytes)";
                                            email_violating_attachments_array.Append(attachment.FileName + " (" + filesize.ToString() + " bytes)");
                                            logmsg = logmsg + getcurrenttime() + " :        Violation setting : Attachment is larger than " + minsize_key + " bytes. Action : " + ruleresult[0] + "\n";
                                        }
                                        else
                                        {
                                            logmsg = logmsg + getcurrenttime() + " :           File size check 3 result : no match \n";
                                        }
                                    }

                                    // Folds this rule's action into the message outcome. Stamp is
                                    // replaced by any action; quarantine is replaced by anything
                                    // but stamp; block is never replaced. So block beats
                                    // quarantine beats stamp: a quarantine rule followed by a
                                    // stamp rule leaves quarantine. The policy description comes
                                    // from the rule that last set the action.
                                    if (match)
                                    {
                                        logmsg = logmsg + getcurrenttime() + " :       !! Action for this rule : " + ruleresult[0] + "\n";

                                        if (filteraction == "stamp")
                                        {
                                            // While the outcome is still stamp, each further stamp
                                            // match also replaces email_policy, so the description
                                            // from the last stamp rule seen is the one reported.
                                            filteraction = ruleresult[0];
                                            email_policy = readoption("description", ruleresult[1]);
                                        }
                                        else if (filteraction == "quarantine" && ruleresult[0] != "stamp")
                                        {
                                            // Another quarantine match also lands here and
                                            // replaces the policy description, even though the
                                            // action stays the same.
                                            filteraction = ruleresult[0];
                                            email_policy = readoption("description", ruleresult[1]);
                                        }
                                    }
                                    else
                                    {
                                        logmsg = logmsg + getcurrenttime() + " :       No match for this rule : \n";
                                    }


                                }
                                else
                                {
                                    //match - no filesize check needed
                                    violating_attachments++;
                                    // Without a size rule the violation is recorded by name only,
                                    // with no byte count, and the same precedence as above is
                                    // applied.
                                    violating_attachments_extended = violating_attachments_extended + " - " + attachment.FileName;
                                    email_violating_attachments_array.Append(attachment.FileName);
                                    // Same precedence as the size-checked path: stamp yields to
                                    // any action, quarantine yields to anything but stamp, and
                                    // block stays.
                                    if (filteraction == "stamp")
                                    {
                                        filteraction = ruleresult[0];
                                        email_policy = readoption("description", ruleresult[1]);
                                    }
                                    else if (filteraction == "quarantine" && ruleresult[0] != "stamp")
                                    {
                                        filteraction = ruleresult[0];
                                        email_policy = readoption("description", ruleresult[1]);
                                    }
                                    logmsg = logmsg + getcurrenttime() + " :        Attachment size doesn't matter\n";
                                    logmsg = logmsg + getcurrenttime() + " :       !! Action for this rule : " + ruleresult[0] + "\n";
                                }

                                logmsg = logmsg + getcurrenttime() + " :     Check if there are more rules that would apply to this attachment...\n";
                                // Passing the current rule path makes checkrules skip every file
                                // up to and including this one, so the loop ends once no later
                                // rule file matches.
                                checkresults = checkrules(attachment.FileName, email_from, email_to, ruleresult[1].Trim()).Trim();
                                if (checkresults != "")
                                {
                                    logmsg = logmsg + getcurrenttime() + " :    There is another rule that applies to this kind of attachments. Strongest one will win\n";
                                }
                                else
                                {
                                    logmsg = logmsg + getcurrenttime() + " :      No more rules for this attachment\n";
                                }
                            }
                        }


                        //counter
                        idx++;
                    }
                    // The outcome is applied only when some rule fired; otherwise filteraction is
                    // still its stamp starting value and is ignored.
                    if (violating_attachments > 0)
                    {
                        int fnpos = 0;

                        email_attachments = "";

                        // Both name lists are HTML-encoded and joined with <br> here because
                        // sendnotifmail places them into the HTML body without further encoding.
                        while (fnpos < email_attachments_array.Count)
                        {
                            email_attachments = email_attachments + System.Net.WebUtility.HtmlEncode(email_attachments_array.GetString(fnpos)) + "<br>";

                            fnpos++;
                        }

                        fnpos = 0;

                        email_violating_attachments = "";

                        while (fnpos < email_violating_attachments_array.Count)
                        {
                            email_violating_attachments = email_violating_attachments + System.Net.WebUtility.HtmlEncode(email_violating_attachments_array.GetString(fnpos)) + "<br>";

                            fnpos++;
                        }


                        logmsg = logmsg + getcurrenttime() + " :      After processing all rules, action that will be taken to this email : " + filteraction + "\n";
                        logmsg = logmsg + getcurrenttime() + " :      Policy description : " + email_policy + "\n";
                        // Only stamp, block and quarantine have branches, so a rule whose action
                        // is some other word sets filteraction to that word but changes nothing
                        // about the message.
                        if (filteraction == "stamp")
                        {
                            logwrite("", " : ** Email from " + email_from + " contains attachment(s) that result in having this email stamped.");
                            logwrite("", " : ** To : " + email_to);
                            logwrite("", " : ** Subject : " + email_subject);

                            string subject_extension = "";
                            // A non-empty stamp_subject from notification.cfg is appended as is;
                            // otherwise the default warning with the count and the violating names
                            // is appended to the existing subject.
                            subject_extension = readoption("stamp_subject", (basefolder + @"config\notification.cfg")).Trim();
                            if (subject_extension != "")
                            {
                                e.MailItem.Message.Subject = e.MailItem.Message.Subject + subject_extension;
                            }
                            else
                            {
                                e.MailItem.Message.Subject = e.MailItem.Message.Subject + " - (Warning: " + violating_attachments.ToString() + " possibly dangerous attachment(s) found in this email.)   " + violating_attachments_extended + ")";
                            }

                        }
                        // Block never stores the message: notifications go out first, while the
                        // details are still at hand, and then the message is removed from the
                        // queue.
                        if (filteraction == "block")
                        {
                            logwrite("", getcurrenttime() + " : ** Email from " + email_from + " contains attachment(s) that violate a filtering rule. Email is blocked");
                            logwrite("", getcurrenttime() + " : ** To : " + email_to);
                            logwrite("", getcurrenttime() + " : ** Subject : " + email_subject);                           

                            notify(email_from, email_to, email_subject, email_timestamp, email_attachments, email_violating_attachments, email_policy, filteraction, msg_guid);

                            try
                            {
                                // Delete removes the message from the submission queue, so it is
                                // never delivered; a failure is only logged and the message
                                // continues on its way.
                                source.Delete();
                                logmsg = logmsg + getcurrenttime() + " :      ** Message silently removed from queue **\n";
                            }
                            catch (Exception er)
                            {
                                logmsg = logmsg + getcurrenttime() + " :     ** Unable to remove message from queue : " + er.Message.ToString() + "\n";
                            }
                        }
                        // Quarantine writes the full MIME message to disk first and removes it
                        // from the queue only after a successful save.
                        if (filteraction == "quarantine")
                        {
                            logwrite("", getcurrenttime() + " : ** Email from " + email_from + " contains attachment(s) that violate a filtering rule. Email is put in quarantine");
                            logwrite("", getcurrenttime() + " : ** To : " + email_to);
                            logwrite("", getcurrenttime() + " : ** Subject : " + email_subject);

                            bool quarantined = false;
                            try
                            {
                                // The file is named by the GUID created for this message, the same
                                // value passed to the notifications as %guid, which ties a
                                // notification to its quarantined file.
                                using (Stream quarantinestream = new FileStream(quarantinepath + msg_guid + ".eml", FileMode.OpenOrCreate))
                                {
                                    e.MailItem.Message.MimeDocument.WriteTo(quarantinestream);
                                }
                                quarantined = true;

                                logmsg = logmsg + getcurrenttime() + " :      ** Message quarantined as " + quarantinepath + msg_guid + ".eml **\n";
                            }
                            catch (Exception erfs)
                            {
                                logmsg = logmsg + getcurrenttime() + " :  ** Unable to save eml message as " + quarantinepath + msg_guid + ".eml\n";
                                logmsg = logmsg + getcurrenttime() + " :  ** Error : " + erfs.Message.ToString() + "\n";
                            }

                            //a message that could not be saved stays in the queue
                            if (quarantined)
                            {
                                // Notifications and removal happen only after the save succeeded,
                                // so a notification never points to a quarantine file that was not
                                // written.
                                notify(email_from, email_to, email_subject, email_timestamp, email_attachments, email_violating_attachments, email_policy, filteraction, msg_guid);


                                try
                                {
                                    source.Delete();
                                    logmsg = logmsg + getcurrenttime() + " :      ** Message quarantined and then removed from queue **\n";
                                }
                                catch (Exception er)
                                {
                                    logmsg = logmsg + getcurrenttime() + " :     ** Unable to remove message from queue : " + er.Message.ToString() + "\n";
                                }
                            }

                        }
                    }
                    else
                    {
                        //attachments ok - do nothing
                        logmsg = logmsg + getcurrenttime() + " :   + Attachments are ok - no action needs to be taken\n";
                    }
                }
            }

            //verboselogging
            if (verboselogging)
            {
                // The whole per-message trace is written in one call at the end, which keeps lines
                // from one message together in the log file.
                logwrite("", logmsg + "\n\n");
            }

        }

        /// <summary>
        /// Decides which notification kinds to send for an action by reading flags named after it,
        /// for example block_notifyadmin or quarantine_notifyinternalsender, and calls
        /// sendnotifmail once per enabled kind. sendnotifmail decides whether an address actually
        /// qualifies.
        /// </summary>
        public static void notify(string from, string to, string subject, string timestamp, string allattachments, string violating_attachments, string policy, string action, string guid)
        {

            action = action.Trim().ToLower();

            //Notify admin
            if (readoption(action + "_notifyadmin", (basefolder + @"config\notification.cfg")).ToLower().Trim() == "true")
            {
                // The admin notice depends only on its flag, not on internaldomains.
                sendnotifmail("admin", from, to, subject, timestamp, allattachments, violating_attachments, policy, action, guid);
            }

            //Notify internal sender
            if (readoption("internaldomains", (basefolder + @"config\notification.cfg")).ToLower().Trim() != "")
            {
                // Sender notifications are considered only when internaldomains is set, because
                // internal versus external is judged against that list. Both sender kinds may be
                // enabled; sendnotifmail sends only the one that fits the sender's domain.
                if (readoption(action + "_notifyinternalsender", (basefolder + @"config\notification.cfg")).ToLower().Trim() == "true")
                {
                    sendnotifmail("internalsender", from, to, subject, timestamp, allattachments, violating_attachments, policy, action, guid);
                }

                // The external-sender notice goes to the same from address as the internal one;
                // which of the two is sent depends on checkdomainmatch in sendnotifmail.
                if (readoption(action + "_notifyexternalsender", (basefolder + @"config\notification.cfg")).ToLower().Trim() == "true")
                {
                    sendnotifmail("externalsender", from, to, subject, timestamp, allattachments, violating_attachments, policy, action, guid);
                }
            }

            //Notify internal recipient(s)
            if (readoption("internaldomains", (basefolder + @"config\notification.cfg")).ToLower().Trim() != "")
            {
                // Recipient notifications also need internaldomains; a message with both internal
                // and external recipients can trigger both kinds, each addressed only to its own
                // group.
                if (readoption(action + "_notifyinternalrecipient", (basefolder + @"config\notification.cfg")).ToLower().Trim() == "true")
                {
                    sendnotifmail("internalrecipient", from, to, subject, timestamp, allattachments, violating_attachments, policy, action, guid);
                }

                if (readoption(action + "_notifyexternalrecipient", (basefolder + @"config\notification.cfg")).ToLower().Trim() == "true")
                {
                    sendnotifmail("externalrecipient", from, to, subject, timestamp, allattachments, violating_attachments, policy, action, guid);
                }
            }

        }

        /// <summary>
        /// Builds and sends one HTML notification. The type picks the template file
        /// notification_&lt;action&gt;_&lt;admin|sender|recipient&gt;.txt and the addresses;
        /// nothing is sent unless a branch finds both a qualifying address and an existing
        /// template, which sets good_to_send. Each call creates and disposes its own mail objects.
        /// </summary>
        public static void sendnotifmail(string type, string from, string to, string subject, string timestamp, string allattachments, string violating_attachments, string policy, string action, string guid)
        {
            string buffer = "<html><body>";
            string subjected = "";
            string admindefinedsubject = "";

            // Subjects exist only for quarantine and block; for any other action the subject stays
            // empty.
            if (action == "quarantine")
            {
                admindefinedsubject = readoption("quarantine_subject", (basefolder + @"config\notification.cfg")).Trim();
                if (admindefinedsubject != "")
                {
                    subjected = admindefinedsubject;
                }
                else
                {
                    subjected = "Attachment filter has performed a " + action + " action";
                }

            }
            if (action == "block")
            {
                admindefinedsubject = readoption("block_subject", (basefolder + @"config\notification.cfg")).Trim();
                if (admindefinedsubject != "")
                {
                    subjected = admindefinedsubject;
                }
                else
                {
                    subjected = "Attachment filter has performed a " + action + " action";
                }
            }


            // Stays false unless one of the type branches below adds addresses and a template;
            // only then is the message sent.
            bool good_to_send = false;

            //SMTP component configuration
            string smtphost = "";
            // An empty smtpserver option falls back to localhost.
            smtphost = readoption("smtpserver", (basefolder + @"config\notification.cfg")).ToLower().Trim();
            if (smtphost.Trim() == "")
            {
                smtphost = "localhost";
            }
            string smtpport_string = readoption("smtpport", (basefolder + @"config\notification.cfg")).ToLower().Trim();
            int smtpport = 25;
            try
            {
                // An empty or non-numeric smtpport makes Convert.ToInt32 throw, and the catch
                // falls back to 25; "2525" would give 2525.
                smtpport = Convert.ToInt32(smtpport_string);
            }
            catch
            {
                smtpport = 25;
            }

            Chilkat.MailMan mailman = new Chilkat.MailMan();
            Chilkat.Email email = new Chilkat.Email();

            // The component is unlocked with the configured code before host and port are set and
            // the message is sent.
            mailman.UnlockComponent(unlockcomponent);
            mailman.SmtpPort = smtpport;
            mailman.SmtpHost = smtphost;

            // An empty notifemail option sends the notification with the null sender "<>".
            string emailfrom = readoption("notifemail", (basefolder + @"config\notification.cfg")).ToLower().Trim();
            if (emailfrom.Trim() == "")
            {
                emailfrom = "<>";
            }



            // The admin option may hold several comma-separated addresses, which are added one by
            // one below.
            string adminemail = readoption("admin", (basefolder + @"config\notification.cfg")).ToLower().Trim();

            // The admin branch needs a configured admin address; when it holds, the subject gets
            // the [Admin report] prefix even if the template file is then missing.
            if (type == "admin" && adminemail.Trim() != "")
            {
                subjected = "[Admin report] " + subjected;
                // Missing templates are not an error: the branch silently skips and nothing is
                // sent for this type.
                FileInfo info = new FileInfo(basefolder + @"config\notification_" + action + "_admin.txt");
                if (info.Exists)
                {
                    logwrite("", getcurrenttime() + " : Sending notification email for action " + action + " to admin " + adminemail + "\n");
                    buffer += readfile(basefolder + @"config\notification_" + action + "_admin.txt");
                    buffer = buffer + "</body></html>";
                    // Blank entries, as from a trailing comma, are skipped so no empty address is
                    // added.
                    string[] maddress = adminemail.Split(new Char[] { ',' });
                    for (int cm = 0; cm < maddress.Length; cm++)
                    {
                        if (maddress[cm].Trim() != "")
                        {
                            email.AddTo(maddress[cm], maddress[cm]);
                        }
                    }
                    good_to_send = true;
                }
            }

            //notif internal sender
            if (type == "internalsender")
            {
                // The internal-sender branch requires that the sender matches internaldomains; it
                // shares the _sender template with the external-sender branch.
                if (from != "")
                {
                    if (checkdomainmatch(from, readoption("internaldomains", (basefolder + @"config\notification.cfg")).ToLower().Trim()))
                    {
                        FileInfo info = new FileInfo(basefolder + @"config\notification_" + action + "_sender.txt");
                        if (info.Exists)
                        {
                            buffer += readfile(basefolder + @"config\notification_" + action + "_sender.txt");
                            buffer = buffer + "</body></html>";
                            email.AddTo(from, from);
                            good_to_send = true;

                            logwrite("", getcurrenttime() + " : Sending notification email for action " + action + " to internal sender " + from + "\n");
                        }
                    }
                }
            }

            //notif external sender
            if (type == "externalsender")
            {
                if (from != "")
                {
                    // The opposite test to the internal-sender branch, so for any one sender at
                    // most one of the two sender notices is sent.
                    if (!checkdomainmatch(from, readoption("internaldomains", (basefolder + @"config\notification.cfg")).ToLower().Trim()))
                    {
                        FileInfo info = new FileInfo(basefolder + @"config\notification_" + action + "_sender.txt");
                        if (info.Exists)
                        {
                            buffer += readfile(basefolder + @"config\notification_" + action + "_sender.txt");
                            buffer = buffer + "</body></html>";
                            email.AddTo(from, from);
                            good_to_send = true;
                            logwrite("", getcurrenttime() + " : Sending notification email for action " + action + " to external sender " + from);
                        }
                    }
                }
            }

            //notif internal recipient(s)
            if (type == "internalrecipient")
            {
                if (to != "")
                {
                    // checkdomainmatch returns true if any address in the list matches, so the
                    // branch opens when at least one recipient is internal, and the loop below
                    // then adds only the internal ones.
                    if (checkdomainmatch(to, readoption("internaldomains", (basefolder + @"config\notification.cfg")).ToLower().Trim()))
                    {
                        FileInfo info = new FileInfo(basefolder + @"config\notification_" + action + "_recipient.txt");
                        if (info.Exists)
                        {
                            buffer += readfile(basefolder + @"config\notification_" + action + "_recipient.txt");
                            buffer = buffer + "</body></html>";
                            string[] maddress = to.Split(new Char[] { ',' });
                            for (int cm = 0; cm < maddress.Length; cm++)
                            {
                                // Each recipient is tested on its own, so external recipients
                                // never receive the internal-recipient notice.
                                if (maddress[cm].Trim() != "" && checkdomainmatch(maddress[cm], readoption("internaldomains", (basefolder + @"config\notification.cfg")).ToLower().Trim()))
                                {
                                    email.AddTo(maddress[cm], maddress[cm]);
                                }
                            }
                            good_to_send = true;

                            logwrite("", getcurrenttime() + " : Sending notification email for action " + action + " to internal recipient(s) " + to);
                        }
                    }
                }
            }

            //notif external recipient(s)
            if (type == "externalrecipient")
            {
                if (to != "")
                {
                    // Opens the branch when at least one recipient is outside internaldomains; the
                    // loop then adds only those external addresses.
                    if (Array.Exists(to.Split(new Char[] { ',' }), address => !checkdomainmatch(address, readoption("internaldomains", (basefolder + @"config\notification.cfg")).ToLower().Trim())))
                    {
                        FileInfo info = new FileInfo(basefolder + @"config\notification_" + action + "_recipient.txt");
                        if (info.Exists)
                        {
                            buffer += readfile(basefolder + @"config\notification_" + action + "_recipient.txt");
                            buffer = buffer + "</body></html>";
                            string[] maddress = to.Split(new Char[] { ',' });
                            for (int cm = 0; cm < maddress.Length; cm++)
                            {
                                if (maddress[cm].Trim() != "" && !checkdomainmatch(maddress[cm], readoption("internaldomains", (basefolder + @"config\notification.cfg")).ToLower().Trim()))
                                {
                                    email.AddTo(maddress[cm], maddress[cm]);
                                }
                            }
                            good_to_send = true;

                            logwrite("", getcurrenttime() + " : Sending notification email for action " + action + " to external recipient(s) " + to);
                        }
                    }
                }
            }

            // Placeholders are plain text replacements made in order, so a new placeholder whose
            // name starts with an existing one, such as %tox after %to, must be replaced first.
            // %timestamp is not touched by %to because it does not start with those letters.
            buffer = buffer.Replace("%from", System.Net.WebUtility.HtmlEncode(from));
            buffer = buffer.Replace("%to", System.Net.WebUtility.HtmlEncode(to));
            buffer = buffer.Replace("%subject", System.Net.WebUtility.HtmlEncode(subject));
            buffer = buffer.Replace("%timestamp", System.Net.WebUtility.HtmlEncode(timestamp));
            // The two attachment lists were HTML-encoded by the handler, and %policy and %guid are
            // inserted as given.
            buffer = buffer.Replace("%attachments", allattachments);
            buffer = buffer.Replace("%violatingattachments", violating_attachments);
            buffer = buffer.Replace("%policy", policy);
            buffer = buffer.Replace("%guid", guid);
            buffer = buffer.Replace("%hostname", System.Environment.MachineName);
            // good_to_send guarantees that at least one address and a template were added, so an
            // empty shell is never sent.
            if (good_to_send)
            {
                string toaddresses = "";

                // Joins the To addresses without a separator, only for the log line below.
                for (int cm = 0; cm < email.NumTo; cm++)
                {
                    toaddresses = toaddresses + email.GetTo(cm);
                }

                email.Subject = subjected;
                email.From = emailfrom;
                email.SetHtmlBody(buffer);
                // SendEmail reports success as a boolean, which is logged; a failed send is not
                // retried.
                bool sent = mailman.SendEmail(email);
                email.Dispose();
                mailman.Dispose();

                logwrite("", getcurrenttime() + " : Email from " + email.From + " to " + toaddresses + " Subject : " + subjected);
                logwrite("", getcurrenttime() + (sent ? " : Email sent" : " : Email could not be sent"));


            }

        }

        public static bool checkdomainmatch(string emailaddresses, string domains)
        {
            emailaddresses = emailaddresses.Trim().ToLower();
            domains = domains.Trim().ToLower();
            bool response = false;
            string[] emails = emailaddresses.Split(new Char[] { ',' });
            string[] origdomains = domains.Split(new Char[] { ',' });
            for (int i = 0; i < emails.Length && !response; i++)
            {
                for (int k = 0; k < origdomains.Length && !response; k++)
                {
                    if (emails[i].Trim().EndsWith("@" + origdomains[k].Trim()) || emails[i].Trim().EndsWith("." + origdomains[k].Trim()))
                    {
                        response = true;
                    }
                }

            }
            return response;
        }

        /// <summary>
        /// Reads a text file into one string, opening it with ReadWrite sharing so a file that is
        /// open elsewhere can still be read. A missing or empty file, or a read error, is retried
        /// up to 15 times with a 1 ms pause and then yields an empty string.
        /// </summary>
        public static string readfile(string filename)
        {
            string line = "";
            string totalstring = "";
            int retry = 0;
            // An empty result is the only retry signal, so an empty template costs all 15 attempts
            // before the empty string is returned.
            while (retry < 15 && totalstring == "")
            {
                try
                {
                    if (File.Exists(filename))
                    {
                        using (FileStream lsfh = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (StreamReader reader = new StreamReader(lsfh))
                            {
                                while (reader.Peek() != -1)
                                {
                                    line = reader.ReadLine();
                                    try
                                    {
                                        // Lines are joined with no separator, so the line breaks
                                        // in a template are dropped.
                                        totalstring = totalstring + line;

                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    totalstring = "";
                }
                if (totalstring == "")
                {
                    retry++;
                    System.Threading.Thread.Sleep(1);
                }
            }
            return totalstring;
        }

        /// <summary>
        /// Reads a stream to its end into a byte array of exactly the bytes read. The buffer starts
        /// at initialLength, or 32768 when that is below 1, and doubles whenever it fills and
        /// another byte is still available.
        /// </summary>
        public static byte[] ReadFully(Stream stream, int initialLength)
        {
            // If we've been passed an unhelpful initial length, just
            // use 32K.
            if (initialLength < 1)
            {
                initialLength = 32768;
            }

            byte[] buffer = new byte[initialLength];
            int read = 0;

            int chunk;
            while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += chunk;

                // If we've reached the end of our buffer, check to see if there's
                // any more information
                if (read == buffer.Length)
                {
                    // A full buffer does not prove the stream ended, so one extra byte is probed:
                    // with a 10-byte stream and initialLength 10, the probe returns -1 and the
                    // full buffer is returned without a copy.
                    int nextByte = stream.ReadByte();

                    // End of stream? If so, we're done
                    if (nextByte == -1)
                    {
                        return buffer;
                    }

                    // Nope. Resize the buffer, put in the byte we've just
                    // read, and continue
                    byte[] newBuffer = new byte[buffer.Length * 2];
                    // After doubling, the probed byte is stored at position read and counted, so
                    // no data is lost between the probe and the next Read call.
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }
            }
            // Buffer is now too big. Shrink it.
            byte[] ret = new byte[read];
            // The final copy trims the buffer to the bytes actually read, for example 100 bytes
            // read into a 32768-byte buffer give a 100-byte array.
            Array.Copy(buffer, ret, read);
            return ret;
        }


        /// <summary>
        /// Appends one entry to this week's log file. Every call first removes *-log.txt files
        /// whose creation time is more than six months back, and every failure, whether in cleanup
        /// or in writing, is swallowed so logging never interrupts mail flow.
        /// </summary>
        private static void logwrite(string strex, string custmsg)
        {

            try
            {
                //clean log folder - delete log files older than 6 months.
                string path = basefolder + @"log\";
                DirectoryInfo di = new DirectoryInfo(@path);

                // Cleanup runs on each write, and each deletion has its own try so one locked file
                // does not stop the rest.
                foreach (FileInfo fi in di.GetFiles("*-log.txt"))
                {
                    if (fi.Exists)
                    {
                        if (fi.CreationTime < DateTime.Now.AddMonths(-6))
                        {
                            try
                            {
                                fi.Delete();
                            }
                            catch { }
                        }
                    }
                }

                {
                    // Month abbreviations indexed by Month - 1, giving jan for January through dec
                    // for December, used in the log file name.
                    ArrayList months = new ArrayList();
                    months.Add("jan");
                    months.Add("feb");
                    months.Add("mar");
                    months.Add("apr");
                    months.Add("may");
                    months.Add("jun");
                    months.Add("jul");
                    months.Add("aug");
                    months.Add("sep");
                    months.Add("oct");
                    months.Add("nov");
                    months.Add("dec");

                    // The name combines the week number and the month, such as W4-feb-log.txt for
                    // 1 February (day 32, 32 / 7 = 4). A week that spans two months writes to two
                    // files.
                    string logfile = "W" + NoOfWeek().ToString().Trim() + "-" + months[DateTime.Now.Month - 1].ToString().Trim() + "-log.txt";

                    // strex is used only when custmsg is blank.
                    if (custmsg.Trim() == "")
                    {
                        custmsg = strex;
                    }
                    // Both branches write the same way; the existing file is opened for append,
                    // otherwise a new one is created, and ReadWrite sharing lets other writers
                    // keep the file open.
                    if (File.Exists(path + logfile))
                    {
                        FileStream file = new FileStream(path + logfile, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                        StreamWriter ssr = new StreamWriter(file);
                        ssr.Write(custmsg + "\r\n");
                        ssr.Flush();
                        ssr.Close();
                        file.Close();
                    }
                    else
                    {
                        FileStream file = new FileStream(path + logfile, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                        StreamWriter ssr = new StreamWriter(file);
                        ssr.Write(custmsg + "\r\n");
                        ssr.Flush();
                        ssr.Close();
                        file.Close();
                    }

                }
            }
            catch
            {
                //something went wrong - unable to log
            }
        }

        /// <summary>
        /// Week number used in the log file name.
        /// </summary>
        private static int NoOfWeek()
        {
            // Integer division of the day of the year: days 1 to 6 give 0, day 7 gives 1, and day
            // 365 gives 52.
            int weekNo = DateTime.Now.DayOfYear / 7;
            return weekNo;
        }

        /// <summary>
        /// Returns the local time as yyyy/MM/dd HH:mm:ss, padding each one-digit part with a
        /// leading zero; used as the prefix of nearly every log line.
        /// </summary>
        private static string getcurrenttime()
        {

            string day;
            string month;
            string year;
            string hour;
            string minute;
            string second;

            day = System.Convert.ToString(DateTime.Now.Day);
            if (day.Length == 1)
            {
                day = "0" + day;
            }
            month = System.Convert.ToString(DateTime.Now.Month);
            if (month.Length == 1)
            {
                month = "0" + month;
            }
            year = System.Convert.ToString(DateTime.Now.Year);
            if (year.Length == 2)
            {
                year = System.Convert.ToString(System.Convert.ToDouble(year) + 1900);
            }
            hour = System.Convert.ToString(DateTime.Now.Hour);
            if (hour.Length == 1)
            {
                hour = "0" + hour;
            }
            minute = System.Convert.ToString(DateTime.Now.Minute);
            if (minute.Length == 1)
            {
                minute = "0" + minute;
            }
            second = System.Convert.ToString(DateTime.Now.Second);
            if (second.Length == 1)
            {
                second = "0" + second;
            }

            // Example: 5 March, 9:07:03 in the morning gives the day "05", the month "03" and the
            // result "<year>/03/05 09:07:03".
            return year + "/" + month + "/" + day + " " + hour + ":" + minute + ":" + second;


        }

        /// <summary>
        /// Finds the first rule file that matches an attachment and has no exception for the sender
        /// or recipients, and returns "action,fullpath", or an empty string. When lastrule names a
        /// rule file, matching resumes with the file after it, which is how the handler walks every
        /// matching rule in turn.
        /// </summary>
        private static string checkrules(string attachmentfilename, string fromaddresses, string toaddresses, string lastrule)
        {
            bool matchfound = false;
            bool allow_matching = false;
            bool resetfilename = false;
            string rulesfolder = basefolder + @"\rules";

            string attachmentfilenamefilter = "";
            string attachmentfileextensionfilter = "";
            string exceptionfrom = "";
            string exceptionto = "";
            string action = "";
            string winningrulefile = "";

            var dinfo = new DirectoryInfo(rulesfolder);

            lastrule = lastrule.Trim().ToLower();

            // Rule files are visited in the order GetFiles returns them, and that order decides
            // which rule is found first and where a resumed search continues.
            foreach (var fileinfo in dinfo.GetFiles("*.rule"))
            {
                logmsg = logmsg + getcurrenttime() + " :         - Rule match engine - current rule file : " + fileinfo.FullName.Trim().ToLower() + ", lastrulefile : " + lastrule + "\n";

                // Resume logic: with an empty lastrule every file may match from the start. With a
                // path given, files are skipped until that path is met; then lastrule is cleared
                // but that file is still skipped, because only the else branch grants matching, so
                // matching resumes at the next file. A path that is never met yields no match.
                if (lastrule != "")
                {
                    if (lastrule.Trim().ToLower().Trim() == fileinfo.FullName.ToLower().Trim())
                    {
                        resetfilename = true;
                        lastrule = "";
                    }
                }
                else
                {
                    if (lastrule == "" || resetfilename == true)
                    {
                        allow_matching = true;
                    }
                }

                logmsg = logmsg + getcurrenttime() + " :           Rule match engine - continue looking for matches ? " + allow_matching.ToString() + "\n";
                logmsg = logmsg + getcurrenttime() + " :           Rule match engine - wait to open file until next run ? " + resetfilename.ToString() + "\n";

                // Exists guards against a rule file removed after the listing was taken.
                if (allow_matching && fileinfo.Exists && !matchfound)
                {
                    logmsg = logmsg + getcurrenttime() + " :           Processing rule file " + fileinfo.FullName + "\n";

                    attachmentfilenamefilter = readoption("filename", fileinfo.FullName).Trim().ToLower();
                    attachmentfileextensionfilter = readoption("extension", fileinfo.FullName).Trim().ToLower();
                    exceptionfrom = readoption("exceptionfrom", fileinfo.FullName).Trim().ToLower();
                    exceptionto = readoption("exceptionto", fileinfo.FullName).Trim().ToLower();
                    action = readoption("action", fileinfo.FullName).Trim().ToLower();

                    // A rule needs every filter it defines to match. A rule with neither a
                    // filename nor an extension filter has 0 of 0 and therefore matches every
                    // attachment, subject only to its exceptions.
                    int matchphases_total = 0;
                    int matchphases_found = 0;

                    if (attachmentfilenamefilter.Trim() != "") { matchphases_total++; }
                    if (attachmentfileextensionfilter.Trim() != "") { matchphases_total++; }

                    // The filename filter is a case-insensitive substring test: the filter
                    // "invoice" matches "Invoice_March.pdf".
                    if (attachmentfilenamefilter.Trim() != "" && attachmentfilename.ToLower().Trim().Contains(attachmentfilenamefilter.Trim().ToLower()))
                    {
                        matchphases_found++;
                        logmsg += getcurrenttime() + " :           Rule match engine - attachment filename matches filename filter\n";
                    }

                    if (attachmentfileextensionfilter.Trim() != "")
                    {
                        // Extensions are a comma-separated list of plain suffixes; one hit counts
                        // the phase once. No dot is added, so an entry written as exe also matches
                        // a name such as annexe.
                        string[] af_extensions = attachmentfileextensionfilter.Split(new Char[] { ',' });
                        int cnt = 0;
                        bool match = false;
                        while (cnt < af_extensions.Length && match == false)
                        {
                            if (attachmentfilename.ToLower().Trim().EndsWith(af_extensions[cnt].Trim().ToLower()))
                            {
                                matchphases_found++;
                                match = true;
                                logmsg += getcurrenttime() + " :           Rule match engine - attachment file extension matches extension filter\n";
                            }

                            cnt++;
                        }
                    }

                    logmsg += getcurrenttime() + " :           Rule match engine - See if rule has a positive match \n";
                    logmsg += getcurrenttime() + " :           Rule match engine - Number of attributes that are required for positive match : " + matchphases_total.ToString() + "\n";
                    logmsg += getcurrenttime() + " :           Rule match engine - Number of attributes with match : " + matchphases_found.ToString() + "\n";

                    // When every defined filter matches, the rule is provisionally chosen and the
                    // exceptions below can still cancel it.
                    if (matchphases_found == matchphases_total)
                    {
                        matchfound = true;
                        winningrulefile = fileinfo.FullName;

                        logmsg += getcurrenttime() + " :           Rule match engine - checking for exceptions for 'From:' address\n";


                        // From exceptions are substring tests against the sender, and any hit
                        // cancels the rule. An empty entry, such as one left by a trailing
                        // separator, is contained in every address and so cancels the rule for all
                        // senders.
                        if (exceptionfrom.Trim() != "")
                        {
                            logmsg += getcurrenttime() + " :           Rule match engine - 'From:' address exceptions defined for : " + exceptionfrom.ToLower().Trim() + "\n";
                            // Semicolons are accepted as separators by turning them into commas
                            // before splitting.
                            exceptionfrom = exceptionfrom.Replace(";", ",");
                            logmsg += getcurrenttime() + " :           Rule match engine - 'From:' address exceptions - See if there is a match with " + fromaddresses.ToLower().Trim() + "\n";

                            string[] fromexceptions = exceptionfrom.Split(new Char[] { ',' });
                            for (int c = 0; c < fromexceptions.Length && matchfound == true; c++)
                            {
                                logmsg += getcurrenttime() + " :           Rule match engine - check match between '" + fromaddresses.ToString().Trim().ToLower() + "' and '" + fromexceptions[c].ToString().Trim().ToLower() + "'\n";

                                if (fromaddresses.ToLower().Trim().Contains(fromexceptions[c].Trim().ToLower()))
                                {
                                    logmsg += getcurrenttime() + " :           Rule match engine - rule will not be applied. Exception found for From: address " + fromaddresses + "\n";
                                    matchfound = false;
                                }
                            }
                            if (matchfound)
                            {
                                logmsg += getcurrenttime() + " :           Rule match engine - No match\n";
                            }
                        }

                        // To exceptions are checked only if no From exception already cancelled
                        // the rule.
                        if (exceptionto.Trim() != "")
                        {
                            if (matchfound)
                            {
                                int c = 0;

                                logmsg += getcurrenttime() + " :           Rule match engine - checking for exceptions for 'To:' address(es)\n";
                                exceptionto = exceptionto.Replace(";", ",");

                                string[] toexceptions = exceptionto.Split(new Char[] { ',' });

                                logmsg += getcurrenttime() + " :           Rule match engine - Number of exceptions for 'To:' address(es) : " + toexceptions.Length.ToString() + "\n";
                                logmsg += getcurrenttime() + " :           Rule match engine - 'To:' exceptions defined : " + exceptionto + "\n";

                                // toaddresses arrives as "a@x, b@y"; the leading space on each
                                // part is removed by Trim before comparing.
                                string[] toaddressesarray = toaddresses.Split(new Char[] { ',' });

                                logmsg += getcurrenttime() + " :           Rule match engine - Number of To: addresses : " + toaddressesarray.Length.ToString() + "\n";

                                for (; c < toaddressesarray.Length && matchfound == true; c++)
                                {
                                    for (int d = 0; d < toexceptions.Length && matchfound == true; d++)
                                    {
                                        logmsg += getcurrenttime() + " :           Rule match engine - check match between '" + toaddressesarray[c].ToString().Trim().ToLower() + "' and '" + toexceptions[d].ToString().Trim().ToLower() + "'\n";
                                        // One recipient matching one exception cancels the rule
                                        // for the whole message, even when other recipients have
                                        // no exception.
                                        if (toaddressesarray[c].Trim().ToLower().Contains(toexceptions[d].ToString().ToLower().Trim()))
                                        {
                                            logmsg += getcurrenttime() + " :           Rule match engine - rule will not be applied. Exception found for To: address " + toaddressesarray[c] + "\n";
                                            matchfound = false;
                                        }
                                    }
                                }
                                if (matchfound)
                                {
                                    logmsg += getcurrenttime() + " :           Rule match engine - Exception To: filter : no matches\n";
                                }

                            }
                        }
                    }

                    // Stops at the first rule that survives its exceptions; a cancelled rule lets
                    // the search continue with later files.
                    if (matchfound)
                    {
                        break;
                    }
                    else
                    {
                        logmsg += getcurrenttime() + " :           Rule match engine - no match\n";
                    }
                }
            }

            //debugging all active rule parameters
            if (debuglogging == true)
            {
                // The whole buffer accumulated so far is written on each call, so with debug
                // logging on, earlier lines are repeated once per rule lookup.
                logwrite("", "-------DEBUG INFO for this message------\n");
                logwrite("", logmsg);
                logwrite("", "-------END DEBUG INFO for this message------\n");
            }


            if (matchfound)
            {
                // The handler splits this on commas, taking the action first and the rule file
                // path second.
                return action + "," + winningrulefile;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the text after "key=" on the first line of the file that starts with that key,
        /// or an empty string when the file, the key or a read fails. The value is returned
        /// untrimmed; callers trim and lowercase as they need.
        /// </summary>
        private static string readoption(string parameter, string configfile)
        {
            string item = "";
            try
            {
                string line;

                bool found = false;

                // Only the key is lowercased and the comparison is case-sensitive, so keys in the
                // files must be written in lowercase at the very start of a line. For example,
                // smtpport=2525 yields "2525".
                string parameterfind = parameter.ToLower().Trim() + "=";

                // The length test rules out an empty parameter, whose search text would be just
                // "=".
                if (File.Exists(configfile) && parameterfind.Length > 1)
                {
                    using (FileStream filestr = File.Open(configfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (StreamReader reader = new StreamReader(filestr))
                        {


                            while (reader.Peek() != -1 && found == false)
                            {
                                line = reader.ReadLine();

                                try
                                {
                                    // A line shorter than the key makes Substring throw, and the
                                    // catch skips that line, so short and blank lines are ignored
                                    // rather than ending the search.
                                    if (line.Substring(0, parameterfind.Length) == parameterfind)
                                    {
                                        found = true;

                                        // Everything after the first "=" is kept, including
                                        // further "=" signs and trailing spaces.
                                        item = line.Substring(parameterfind.Length, line.Length - parameterfind.Length);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch { }
            // Every error path falls through to this return with the empty default, which callers
            // treat the same as an unset option.
            return item;
        }



    }


}
