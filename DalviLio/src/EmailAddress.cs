/*
 * Holds an email address and its display name, both written as XML attributes when a message is
 * serialized.
 */
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace DalviLio
{
    public class EmailAddress
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor.
        /// </summary>
        public EmailAddress()
        {

        }
        public EmailAddress(string address, string displayName)
        {
            Address = address;
            DisplayName = displayName;
        }
        [XmlAttribute]
        public string Address { get; set; }
        [XmlAttribute]
        public string DisplayName { get; set; }
    }    
}
