/*
 * Defines the SVG cadastral map as classes for XmlSerializer. The root holds `<g>` groups, and
 * each group is one layer with its paths, text labels, symbols, symbol uses and lines. Some
 * attributes can't be mapped to fields directly: origin, path data `d` and transform. These are
 * kept as raw strings and parsed on demand: Numbers pulls every number out of a string, and
 * GetRotation reads the angle of rotate(...). A Path splits its data at each M: GetPoints reads
 * only the first subpath, and GetSubPaths returns the rest as new Paths that share the id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace acad_mivovo.Cadastre.Objects
{
    /// <summary>
    /// Mapa katastru ve formátu SVG; souřadnice jsou souřadnice výkresu (osa y nahoru)
    /// </summary>
    [XmlRoot("svg", Namespace = Ns)]
    public class Svg
    {
        /// <summary>
        /// Namespace of the root element; the document must declare it for XmlSerializer to accept
        /// the root.
        /// </summary>
        public const string Ns = "http://www.w3.org/2000/svg";
        /// <summary>
        /// The xlink namespace, used only by Use.Href, so href is read only as xlink:href.
        /// </summary>
        public const string XlinkNs = "http://www.w3.org/1999/xlink";

        /// <summary>
        /// Násobek souřadnic do jednotek výkresu (1 metry, 1000 milimetry)
        /// </summary>
        [XmlAttribute("units")]
        public double Units { get; set; } = 1;

        /// <summary>
        /// Počátek mapy "x,y", odečítá se od všech souřadnic
        /// </summary>
        [XmlAttribute("origin")]
        public string Origin { get; set; }

        /// <summary>
        /// Each `&lt;g&gt;` child of the root becomes one Group, in document order.
        /// </summary>
        [XmlElement("g")]
        public List<Group> Groups { get; set; } = new List<Group>();

        public Point GetOrigin()
        {
            // Takes the first two numbers found, so "12.5, -3" gives (12.5, -3) and further
            // numbers are ignored. A missing or short origin gives (0,0).
            double[] xy = Numbers(Origin).ToArray();
            return xy.Length < 2 ? new Point() : new Point() { X = xy[0], Y = xy[1] };
        }

        /// <summary>
        /// Returns a lazy sequence; null text counts as empty and yields no numbers.
        /// </summary>
        internal static IEnumerable<double> Numbers(string text)
        {
            // Matches signed decimals with an optional exponent whatever separates them, so "M 1,2
            // L3 4" yields 1, 2, 3, 4 and skips the letters. Parsing with the invariant culture
            // keeps the dot as the decimal point.
            return Regex.Matches(text ?? string.Empty, @"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?")
                .Cast<Match>().Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Úhel z transform="rotate(stupně)" v radiánech, proti směru hodinových ručiček
        /// </summary>
        internal static double GetRotation(string transform)
        {
            // Captures the first argument of rotate up to whitespace, a comma or ")", so rotate(90
            // 10 20) uses only 90 and the pivot is dropped.
            Match m = Regex.Match(transform ?? string.Empty, @"rotate\(\s*([^\s,)]+)");
            // Converts degrees to radians: rotate(90) gives 90·π/180 ≈ 1.5708. Without rotate the
            // angle is 0; a captured text that is not a number makes double.Parse throw.
            return m.Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * Math.PI / 180.0 : 0.0;
        }
    }

    /// <summary>
    /// Skupina g: jedna hladina s barvou, tloušťkou čáry a stylem textu
    /// </summary>
    public class Group
    {
        [XmlAttribute("layer")]
        public string Layer { get; set; }

        /// <summary>
        /// Barva hladiny "r,g,b"
        /// </summary>
        [XmlAttribute("color")]
        public string Color { get; set; }

        /// <summary>
        /// Tloušťka čáry v setinách milimetru, -3 výchozí
        /// </summary>
        [XmlAttribute("line-weight")]
        public int LineWeight { get; set; } = -3;

        [XmlAttribute("text-style")]
        public string TextStyle { get; set; }

        [XmlAttribute("font-size")]
        public double FontSize { get; set; }

        [XmlAttribute("bold")]
        public bool IsBold { get; set; }

        [XmlAttribute("italic")]
        public bool IsItalic { get; set; }

        /// <summary>
        /// Every Group list starts out empty, so a group missing one kind of element still gives an
        /// empty list.
        /// </summary>
        [XmlElement("path")]
        public List<Path> Paths { get; set; } = new List<Path>();

        [XmlElement("text")]
        public List<Label> Labels { get; set; } = new List<Label>();

        [XmlElement("symbol")]
        public List<Symbol> Symbols { get; set; } = new List<Symbol>();

        [XmlElement("use")]
        public List<Use> Uses { get; set; } = new List<Use>();

        [XmlElement("line")]
        public List<Line> Lines { get; set; } = new List<Line>();
    }

    /// <summary>
    /// Lomená čára path: d="M x y L x y … Z", každé další M začíná podcestu
    /// </summary>
    public class Path
    {
        /// <summary>
        /// Id parcely
        /// </summary>
        [XmlAttribute("id")]
        public string Id { get; set; }

        /// <summary>
        /// Raw path data; the code uses only its numbers and the positions of M and Z.
        /// </summary>
        [XmlAttribute("d")]
        public string D { get; set; }

        private IEnumerable<string> Segments
        {
            // Splitting at 'M' drops the letter and removes the empty piece before the first M. "M
            // 0 0 L 1 1 M 5 5 L 6 6" gives " 0 0 L 1 1 " and " 5 5 L 6 6 ". A lower-case m does
            // not split.
            get { return (D ?? string.Empty).Split('M').Where(s => s.Trim().Length > 0); }
        }

        /// <summary>
        /// Z uzavírá první podcestu
        /// </summary>
        [XmlIgnore]
        public bool Closed
        {
            // Only a Z in the first subpath counts; a Z in a later subpath leaves this path open.
            get { return Segments.Take(1).Any(s => s.Contains("Z")); }
        }

        public IEnumerable<Point> GetPoints()
        {
            // Pairs the first subpath's numbers in order as x,y. An odd trailing number is
            // dropped, and null D yields no points.
            double[] xy = Svg.Numbers(Segments.FirstOrDefault()).ToArray();
            for (int i = 0; i + 1 < xy.Length; i += 2)
            {
                yield return new Point() { X = xy[i], Y = xy[i + 1] };
            }
        }

        public IEnumerable<Path> GetSubPaths()
        {
            // Puts M back in front of each later subpath so it parses as a path of its own, e.g.
            // "M 5 5 L 6 6". The copied id keeps every piece tied to the same parcel. A subpath
            // made here has no subpaths of its own.
            return Segments.Skip(1).Select(s => new Path() { Id = Id, D = "M" + s });
        }
    }

    /// <summary>
    /// Text: text-anchor start/middle/end, dominant-baseline baseline/middle/hanging
    /// </summary>
    public class Label
    {
        /// <summary>
        /// Id parcely
        /// </summary>
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("x")]
        public double X { get; set; }

        [XmlAttribute("y")]
        public double Y { get; set; }

        [XmlAttribute("font-size")]
        public double FontSize { get; set; }

        /// <summary>
        /// These defaults apply when the attribute is absent.
        /// </summary>
        [XmlAttribute("text-anchor")]
        public string HorizontalAnchor { get; set; } = "start";

        [XmlAttribute("dominant-baseline")]
        public string VerticalAnchor { get; set; } = "baseline";

        [XmlAttribute("transform")]
        public string Transform { get; set; }

        [XmlText]
        public string Text { get; set; }

        public double GetRotation()
        {
            return Svg.GetRotation(Transform);
        }
    }

    /// <summary>
    /// Značka symbol, vkládá se jako blok
    /// </summary>
    public class Symbol
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlElement("desc")]
        public string Description { get; set; }

        [XmlElement("path")]
        public List<Path> Paths { get; set; }

        [XmlElement("circle")]
        public List<Circle> Circles { get; set; }

        [XmlElement("line")]
        public List<Line> Lines { get; set; }
    }

    /// <summary>
    /// Vložení značky use xlink:href="#id"
    /// </summary>
    public class Use
    {
        [XmlAttribute("href", Namespace = Svg.XlinkNs)]
        public string Href { get; set; }

        [XmlAttribute("x")]
        public double X { get; set; }

        [XmlAttribute("y")]
        public double Y { get; set; }

        [XmlAttribute("transform")]
        public string Transform { get; set; }

        public string GetSymbolId()
        {
            // "#mark" gives "mark", every leading '#' is removed, and a null Href gives an empty
            // id.
            return (Href ?? string.Empty).TrimStart('#');
        }

        public Point GetPosition()
        {
            // Map coordinates as read; the Svg origin is not subtracted here.
            return new Point() { X = X, Y = Y };
        }

        public double GetRotation()
        {
            return Svg.GetRotation(Transform);
        }
    }

    public class Line
    {
        [XmlAttribute("x1")]
        public double X1 { get; set; }

        [XmlAttribute("y1")]
        public double Y1 { get; set; }

        [XmlAttribute("x2")]
        public double X2 { get; set; }

        [XmlAttribute("y2")]
        public double Y2 { get; set; }

        public Point GetPoint1()
        {
            return new Point() { X = X1, Y = Y1 };
        }

        public Point GetPoint2()
        {
            return new Point() { X = X2, Y = Y2 };
        }
    }

    public class Circle
    {
        [XmlAttribute("cx")]
        public double Cx { get; set; }

        [XmlAttribute("cy")]
        public double Cy { get; set; }

        [XmlAttribute("r")]
        public double R { get; set; }

        public Point GetCenter()
        {
            return new Point() { X = Cx, Y = Cy };
        }
    }

    /// <summary>
    /// Mutable coordinate pair; a new Point is (0,0).
    /// </summary>
    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
