/*
 * Carries an inline resource or an attachment with its id and content type, storing the bytes as a
 * Base64 string so they fit in XML text.
 */
using System.IO;
using System.Xml.Serialization;

namespace DalviLio
{
    public class EmailResource
    {
        [XmlAttribute]
        public string Id { get; set; }
        [XmlAttribute]
        public string ContentType { get; set; }
        [XmlElement]
        public string Data { get; set; }
        public EmailResource()
        {

        }
        public EmailResource(string id, string contentType, byte[] source)
        {
            Id = id;
            ContentType = contentType;
            Data = System.Convert.ToBase64String(source);
        }
        /// <summary>
        /// Reads the whole file into memory first; a missing or unreadable file throws from
        /// File.ReadAllBytes.
        /// </summary>
        public EmailResource(string id, string contentType, string sFileName)
        {
            Id = id;
            ContentType = contentType;
            byte[] source = File.ReadAllBytes(sFileName);
            Data = System.Convert.ToBase64String(source);
        }
    }
}
