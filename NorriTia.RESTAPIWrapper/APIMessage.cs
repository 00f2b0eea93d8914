/*
 * Mail-style message data: sender, reply-to and recipient MailAddress values, subject and body.
 * The constructor creates the recipient collection empty.
 */
using System.Collections.ObjectModel;
using System.Net.Mail;

namespace NorriTia.RESTAPIWrapper
{
    public class APIMessage
    {
        public MailAddress FromAddress { get; set; }
        public Collection<MailAddress> ToAddresses { get; set; }
        public MailAddress ReplyToAddress { get; set; }
        public string Subject { get; set; }

        public string Body { get; set; }

        public APIMessage()
        {
            ToAddresses = new Collection<MailAddress>();
        }

        
    }
}
