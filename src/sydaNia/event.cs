/*
 * Holds one back-office event as XmlSerializer reads it: its id, date and type, and its attributes
 * as repeated sibling elements.
 */
using System.Xml.Serialization;

namespace sydaNia
{
    /// <summary>
    /// A cash-desk event: &lt;id/&gt;&lt;date/&gt;&lt;type/&gt;&lt;attribute&gt;…&lt;/attribute&gt;….
    /// </summary>
    public class @event
    {
        public string id { get; set; }
        public string date { get; set; }
        public string type { get; set; }
        [XmlElement("attribute")]
        public eventAttribute[] attribute { get; set; }
    }
}
