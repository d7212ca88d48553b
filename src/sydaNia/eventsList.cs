/*
 * Holds the page of events the back-office returns: the repeated event elements and the revision
 * number sent with them.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace sydaNia
{
    /// <summary>
    /// The back-office's events: &lt;eventsList&gt;&lt;event&gt;…&lt;/event&gt;…&lt;revision/&gt;&lt;/eventsList&gt;.
    /// </summary>
    public class eventsList
    {
        [XmlElement("event")]
        public List<@event> @event { get; set; }
        public int revision { get; set; }
    }
}
