using System.Xml.Serialization;

namespace sydaNia
{
    /// <summary>
    /// The back-office's event metadata: &lt;groupsList&gt;&lt;group&gt;…&lt;/group&gt;&lt;/groupsList&gt;.
    /// </summary>
    public class groupsList
    {
        [XmlElement("group")]
        public Group[] group { get; set; }
    }
}
