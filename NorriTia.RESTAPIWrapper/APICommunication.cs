/*
 * Data holder for a communication: author user ID, subject, body, sender and reply-to contact IDs,
 * and recipient contact IDs. The constructor creates the recipient list empty so callers can add
 * to it directly.
 */
using System.Collections.Generic;

namespace NorriTia.RESTAPIWrapper
{
    public class APICommunication
    {
        public int AuthorUserId { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public int FromContactId { get; set; }
        public int ReplyToContactId { get; set; }
        public List<int> Contacts { get; set; }

        public APICommunication()
        {
            this.Contacts = new List<int>();
        }
    }
}
