using System.Xml.Serialization;

namespace sydaNia
{
    /// <summary>
    /// A group of event types: &lt;id/&gt;&lt;name/&gt;&lt;type&gt;…&lt;/type&gt;….
    /// </summary>
    public class Group
    {
        public string id { get; set; }
        public string name { get; set; }
        [XmlElement("type")]
        public type[] type { get; set; }
    }
}
