using System.Xml.Serialization;
namespace BuildSampleConsole
{
    /// <summary>
    /// One Sample element of SampleDetails.xml.
    /// </summary>
    [XmlType("Sample")]
    public class SampleInfo
    {
        public string SampleName { get; set; }
        public string SampleLink { get; set; }
    }
}
