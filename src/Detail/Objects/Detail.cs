using System.Collections.Generic;
using System.Xml.Serialization;

namespace acad_mivovo.Detail.Objects
{
    /// <summary>
    /// Seznam hladin detailu, které se převezmou do bloku
    /// </summary>
    public class Detail
    {
        [XmlArray("Layers")]
        [XmlArrayItem("Layer")]
        public List<string> Layers { get; set; }
    }
}
