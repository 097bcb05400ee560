using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace HeadsetApi
{
    /// <summary>
    /// The EHS phone database, EhsPhones.xml beside the program: one Phone element per desk phone
    /// with its name, the slider position to set on the base and its EHS protocol
    /// (a ConfEhsProtocolType name).
    /// </summary>
    public class EhsSetting
    {
        public static string DatabasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EhsPhones.xml");

        private readonly List<XElement> phones;

        public EhsSetting()
        {
            phones = File.Exists(DatabasePath) ? XDocument.Load(DatabasePath).Root.Elements("Phone").ToList() : new List<XElement>();
            Exists = File.Exists(DatabasePath);
        }

        public bool Exists { get; }

        public List<string> getPhoneNames()
        {
            return phones.Select(p => (string)p.Attribute("Name")).ToList();
        }

        /// <summary>The slider position of the phone, or an empty string for an unknown phone.</summary>
        public string getSliderPositionFromName(string phoneName)
        {
            return (string)Find(phoneName)?.Attribute("Slider") ?? string.Empty;
        }

        public ConfEhsProtocolType? getProtocolFromName(string phoneName)
        {
            var protocol = (string)Find(phoneName)?.Attribute("Protocol");
            return protocol == null ? (ConfEhsProtocolType?)null : (ConfEhsProtocolType)Enum.Parse(typeof(ConfEhsProtocolType), protocol);
        }

        private XElement Find(string phoneName)
        {
            return phones.FirstOrDefault(p => (string)p.Attribute("Name") == phoneName);
        }
    }
}
