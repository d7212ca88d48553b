/*
 * Checks how XmlSerializer writes and reads ScheduleType's optional elements through their
 * Specified flags.
 */
using System.IO;
using System.Xml.Serialization;
using sydaNia;
using Xunit;

namespace Tests
{
    public class ScheduleTypeTests
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(ScheduleType));

        private static string Write(ScheduleType schedule)
        {
            // A StringWriter keeps the output as text for the Contains checks.
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, schedule);
            return writer.ToString();
        }

        [Fact]
        public void OptionalElementsFollowTheirSpecifiedFlags()
        {
            // With the flags left false, comment and tariff are left out even though they are set,
            // while lengthMinutes is written even at 0.
            string xml = Write(new ScheduleType { comment = "night", tariff = 5m });
            Assert.DoesNotContain("<comment>", xml);
            Assert.DoesNotContain("<tariff>", xml);
            Assert.Contains("<lengthMinutes>0</lengthMinutes>", xml);

            xml = Write(new ScheduleType { comment = "night", commentSpecified = true, tariff = 5m, tariffSpecified = true });
            Assert.Contains("<comment>night</comment>", xml);
            Assert.Contains("<tariff>5</tariff>", xml);

            // Reading sets tariffSpecified when the element is present, even at 0, and leaves it
            // false when the element is absent.
            ScheduleType read = (ScheduleType)serializer.Deserialize(new StringReader("<ScheduleType><tariff>0</tariff></ScheduleType>"));
            Assert.True(read.tariffSpecified);
            Assert.False(((ScheduleType)serializer.Deserialize(new StringReader("<ScheduleType/>"))).tariffSpecified);
        }
    }
}
