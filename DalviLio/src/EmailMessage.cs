/*
 * Describes one email as an XML-serializable object: the sender, the To, Cc and Bcc recipients,
 * the subject, HTML and text bodies, inline resources, attachments and the server to send through.
 * Load rebuilds a message from an XML string with XmlSerializer. Each list is written as repeated
 * elements with no wrapper element, and Resources and Attachments use the element names Resource
 * and Attachment.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace DalviLio
{
    public class EmailMessage
    {
        [XmlAttribute]
        public int Id { get; set; }
        [XmlElement]
        public EmailAddress From { get; set; }
        [XmlElement]
        public List<EmailAddress> To { get; set; }
        [XmlElement]
        public List<EmailAddress> Bcc { get; set; }
        [XmlElement]
        public List<EmailAddress> Cc { get; set; }
        [XmlAttribute]
        public string Subject { get; set; }
        [XmlElement]
        public string HtmlBody { get; set; }
        [XmlElement]
        public string TextBody { get; set; }
        [XmlElement("Resource")]
        public List<EmailResource> Resources { get; set; }
        [XmlElement("Attachment")]
        public List<EmailResource> Attachments { get; set; }
        [XmlElement]
        public EmailServer EmailServer { get; set; }
        /// <summary>
        /// Id starts at -1 and every list starts empty, so a list whose elements are absent from
        /// the XML stays empty rather than null.
        /// </summary>
        private EmailMessage()
        {
            Id = -1;
            Attachments = new List<EmailResource>();
            Resources = new List<EmailResource>();
            To = new List<EmailAddress>();
            Cc = new List<EmailAddress>();
            Bcc = new List<EmailAddress>();
        }
        public EmailMessage(int id)
        {
            Id = id;
            Attachments = new List<EmailResource>();
            Resources = new List<EmailResource>();
            To = new List<EmailAddress>();
            Cc = new List<EmailAddress>();
            Bcc = new List<EmailAddress>();
        }
        /// <summary>
        /// Parses sStr as XML whose root maps to EmailMessage; malformed input makes Deserialize
        /// throw InvalidOperationException.
        /// </summary>
        public static EmailMessage Load(string sStr)
        {
            using (StringReader oReader = new StringReader(sStr))
            {
                XmlSerializer oSerializer = new XmlSerializer(typeof(EmailMessage));
                return (EmailMessage)oSerializer.Deserialize(oReader);
            }
        }        
    }    
}
