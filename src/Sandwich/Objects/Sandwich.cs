using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace acad_mivovo.Sandwich.Objects
{
    /// <summary>
    /// Standard: vrstvy vedle sebe (stěna), Horizontal: vrstvy nad sebou (podlaha, strop)
    /// </summary>
    public enum SandwichType
    {
        Standard,
        Horizontal
    }

    /// <summary>
    /// Skladba konstrukce
    /// </summary>
    public class Sandwich
    {
        private double? totalWidth;

        public string Name { get; set; }
        public double Scale { get; set; }
        public SandwichType SandwichType { get; set; }
        public string UValue { get; set; }

        [XmlArrayItem("Material")]
        public List<Material> Materials { get; set; } = new List<Material>();

        /// <summary>
        /// Celková tloušťka v mm; bez hodnoty v xml součet tlouštěk vrstev
        /// </summary>
        public double TotalWidth
        {
            get { return totalWidth ?? Materials.Sum(x => x.Width); }
            set { totalWidth = value; }
        }
    }

    /// <summary>
    /// Vrstva skladby: pořadí, tloušťka v mm, název šrafy (soubor .pat) a název materiálu
    /// </summary>
    public class Material
    {
        public int Order { get; set; }
        public double Width { get; set; }
        public string Hatch { get; set; }
        public string Name { get; set; }
    }
}
