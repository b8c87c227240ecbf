// Stand-in for the Chilkat mail component: only the members the attachment filter calls.
// There is no licence key here: UnlockComponent always answers false. SendEmail really sends the
// mail, as HTML, over SMTP to SmtpHost:SmtpPort through System.Net.Mail.
using System;
using System.Collections.Generic;
using System.Net.Mail;

namespace Chilkat
{
    public class StringArray
    {
        private readonly List<string> items = new List<string>();

        // Where true, a string already held is not appended again.
        public bool Unique { get; set; }

        public int Count
        {
            get { return items.Count; }
        }

        public bool Append(string str)
        {
            if (Unique && items.Contains(str))
            {
                return false;
            }
            items.Add(str);
            return true;
        }

        public string GetString(int index)
        {
            return items[index];
        }
    }

    public class Email : IDisposable
    {
        internal readonly List<MailAddress> To = new List<MailAddress>();
        internal string HtmlBody = "";

        public string Subject { get; set; }

        public string From { get; set; }

        public int NumTo
        {
            get { return To.Count; }
        }

        // Answers false where the address is not one.
        public bool AddTo(string friendlyName, string emailAddress)
        {
            try
            {
                To.Add(new MailAddress(emailAddress.Trim(), friendlyName.Trim()));
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public string GetTo(int index)
        {
            return To[index].ToString();
        }

        public void SetHtmlBody(string html)
        {
            HtmlBody = html;
        }

        public void Dispose()
        {
        }
    }

    public class MailMan : IDisposable
    {
        public string SmtpHost { get; set; }

        public int SmtpPort { get; set; }

        // No key unlocks this stand-in.
        public bool UnlockComponent(string unlockCode)
        {
            return false;
        }

        // Answers false where the mail could not be sent.
        public bool SendEmail(Email email)
        {
            try
            {
                using (MailMessage message = new MailMessage())
                using (SmtpClient client = new SmtpClient(SmtpHost, SmtpPort))
                {
                    message.From = new MailAddress(email.From);
                    email.To.ForEach(message.To.Add);
                    message.Subject = email.Subject;
                    message.Body = email.HtmlBody;
                    message.IsBodyHtml = true;
                    client.Send(message);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
        }
    }
}
