/*
 * Holds the mail server host, username, password, port and SSL flag that are serialized with each
 * message, plus a LogLevel enum whose values rise from Fatal at 1 to Trace at 6, with None at 7.
 */
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace DalviLio
{
    public class EmailServer
    {
        [XmlElement]
        public string Server { get; set; }
        [XmlElement]
        public string Username { get; set; }
        [XmlElement]
        public string Password { get; set; }
        [XmlElement]
        public int Port { get; set; }
        [XmlElement]
        public bool EnableSsl { get; set; }
    }
    public enum LogLevel
    {
        Ignored = 0,
        Fatal = 1,
        Error = 2,
        Warn = 3,
        Info = 4,
        Debug = 5,
        Trace = 6,
        None = 7
    }
}
