// Stand-in for the host CAD's .NET API (GrxCAD.Colors, GrxCAD.GraphicsInterface), written for the
// calls this plug-in makes.
using System.Globalization;

namespace GrxCAD.Colors
{
    public enum ColorMethod
    {
        ByColor = 194,
        ByAci = 195
    }

    public sealed class Color
    {
        private readonly ColorMethod method;
        private readonly short index;
        private readonly byte red, green, blue;

        private Color(ColorMethod method, short index, byte red, byte green, byte blue)
        {
            this.method = method;
            this.index = index;
            this.red = red;
            this.green = green;
            this.blue = blue;
        }

        public static Color FromRgb(byte red, byte green, byte blue)
        {
            return new Color(ColorMethod.ByColor, 0, red, green, blue);
        }

        /// <summary>
        /// The colorMethod argument is ignored and ByAci is always kept, whereas the host API's
        /// FromColorIndex keeps the method it is given, such as ByLayer.
        /// </summary>
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            return new Color(ColorMethod.ByAci, colorIndex, 0, 0, 0);
        }

        public override string ToString()
        {
            switch (method)
            {
                case ColorMethod.ByColor:
                    return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", red, green, blue);
                default:
                    return "aci " + index.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}

namespace GrxCAD.GraphicsInterface
{
    public struct FontDescriptor
    {
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
        }
    }
}
