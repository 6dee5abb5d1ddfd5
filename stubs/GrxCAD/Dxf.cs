// Stand-in for the host CAD's .NET API (Database.ReadDwgFile), written for the calls this plug-in
// makes. No package here reads DWG, so a drawing is read from ASCII DXF: the LAYER table and, in
// the ENTITIES section, LINE, LWPOLYLINE, CIRCLE and TEXT, into model space.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GrxCAD.Colors;
using GrxCAD.Geometry;

namespace GrxCAD.DatabaseServices
{
    public sealed partial class Database
    {
        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                throw new Exception("eFileNotFound: " + fileName);
            }
            byte[] bytes;
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, fileSharing))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                bytes = memory.ToArray();
            }
            string start = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 22));
            if (start.StartsWith("AC10", StringComparison.Ordinal) || start.StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
            {
                throw new Exception("eBadDwgHeader: " + fileName + " is not ASCII DXF, the only drawing format the stand-in host reads");
            }
            new DxfReader(this, fileName).Read(DxfReader.Decode(bytes));
        }
    }

    internal sealed class DxfReader
    {
        private readonly Database database;
        private readonly string fileName;

        internal DxfReader(Database database, string fileName)
        {
            this.database = database;
            this.fileName = fileName;
        }

        /// <summary>UTF-8 (R2007 and later); else the code page named by $DWGCODEPAGE; else Latin-1.</summary>
        internal static string Decode(byte[] bytes)
        {
            if (bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF)
            {
                return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
            }
            try
            {
                return new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
            }
            Encoding latin = Encoding.GetEncoding(28591);
            string text = latin.GetString(bytes);
            Match codePage = Regex.Match(text, @"\$DWGCODEPAGE\s*\r?\n\s*3\s*\r?\n\s*ANSI_(\d+)");
            if (codePage.Success)
            {
                try
                {
                    return Encoding.GetEncoding(int.Parse(codePage.Groups[1].Value, CultureInfo.InvariantCulture)).GetString(bytes);
                }
                catch (Exception)
                {
                    // An unknown code page: Latin-1 keeps every byte.
                }
            }
            return text;
        }

        internal void Read(string text)
        {
            string section = null;
            foreach (DxfRecord record in Records(text))
            {
                switch (record.Type)
                {
                    case "SECTION":
                        section = record.Text(2);
                        continue;
                    case "ENDSEC":
                        section = null;
                        continue;
                    case "EOF":
                        return;
                }
                if (section == "TABLES" && record.Type == "LAYER")
                {
                    ReadLayer(record);
                }
                else if (section == "ENTITIES")
                {
                    Entity entity = ReadEntity(record);
                    if (entity != null)
                    {
                        entity.LayerId = database.GetOrCreateLayer(record.Text(8, "0")).ObjectId;
                        database.ModelSpaceRecord.AppendEntity(entity);
                    }
                }
            }
        }

        private void ReadLayer(DxfRecord record)
        {
            string name = record.Text(2);
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            LayerTableRecord layer = database.GetOrCreateLayer(name);
            int color = record.Int(62, 7);
            int index = Math.Abs(color);
            layer.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)(index >= 1 && index <= 255 ? index : 7));
            // A negative colour number marks a layer that is off.
            layer.IsOff = color < 0;
            if (record.Has(370))
            {
                layer.LineWeight = (LineWeight)record.Int(370, -3);
            }
        }

        private Entity ReadEntity(DxfRecord record)
        {
            switch (record.Type)
            {
                case "LINE":
                    return new Line(record.Point(10), record.Point(11));
                case "CIRCLE":
                    return new Circle(record.Point(10), new Vector3d(0, 0, 1), record.Double(40, 0));
                case "LWPOLYLINE":
                    return ReadPolyline(record);
                case "TEXT":
                    return ReadText(record);
                default:
                    return null;
            }
        }

        private static Polyline ReadPolyline(DxfRecord record)
        {
            var polyline = new Polyline();
            double? x = null;
            foreach (KeyValuePair<int, string> group in record.Groups)
            {
                if (group.Key == 10)
                {
                    x = DxfRecord.ToDouble(group.Value);
                }
                else if (group.Key == 20 && x.HasValue)
                {
                    polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(x.Value, DxfRecord.ToDouble(group.Value)), 0, 0, 0);
                    x = null;
                }
            }
            polyline.Closed = (record.Int(70, 0) & 1) != 0;
            return polyline;
        }

        private DBText ReadText(DxfRecord record)
        {
            var text = new DBText
            {
                Position = record.Point(10),
                Height = record.Double(40, 0),
                TextString = Unescape(record.Text(1)),
                Rotation = record.Double(50, 0) * Math.PI / 180.0,
                WidthFactor = record.Double(41, 1.0),
                Justify = Justification(record.Int(72, 0), record.Int(73, 0))
            };
            text.AlignmentPoint = record.Has(11) ? record.Point(11) : text.Position;
            string style = record.Text(7);
            SymbolTableRecord styleRecord = string.IsNullOrEmpty(style) ? null : database.TextStyles.Find(style);
            text.TextStyleId = styleRecord != null ? styleRecord.ObjectId : database.Textstyle;
            return text;
        }

        /// <summary>DXF justification (72 horizontal, 73 vertical); bottom counts as baseline here.</summary>
        private static AttachmentPoint Justification(int horizontal, int vertical)
        {
            if (horizontal == 4)
            {
                return AttachmentPoint.MiddleCenter;
            }
            int column = horizontal == 1 ? 1 : horizontal == 2 ? 2 : 0;
            int first = vertical == 3 ? (int)AttachmentPoint.TopLeft
                      : vertical == 2 ? (int)AttachmentPoint.MiddleLeft
                      : (int)AttachmentPoint.BaseLeft;
            return (AttachmentPoint)(first + column);
        }

        /// <summary>Turns the \U+XXXX escapes of older DXF files into characters.</summary>
        private static string Unescape(string text)
        {
            return Regex.Replace(text ?? "", @"\\U\+([0-9A-Fa-f]{4})",
                m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString());
        }

        private IEnumerable<DxfRecord> Records(string text)
        {
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            DxfRecord current = null;
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                string codeText = lines[i].Trim();
                if (codeText.Length == 0 && lines.Skip(i).All(l => l.Trim().Length == 0))
                {
                    break;
                }
                if (!int.TryParse(codeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                {
                    throw new Exception("eBadDxfSequence: " + fileName + ", line " + (i + 1) + " is no group code");
                }
                if (code == 0)
                {
                    if (current != null)
                    {
                        yield return current;
                    }
                    current = new DxfRecord(lines[i + 1].Trim());
                }
                else
                {
                    current?.Groups.Add(new KeyValuePair<int, string>(code, lines[i + 1]));
                }
            }
            if (current != null)
            {
                yield return current;
            }
        }
    }

    /// <summary>One DXF object: its type (group 0) and its other groups in file order.</summary>
    internal sealed class DxfRecord
    {
        internal DxfRecord(string type)
        {
            Type = type;
        }

        internal string Type { get; }

        internal List<KeyValuePair<int, string>> Groups { get; } = new List<KeyValuePair<int, string>>();

        internal bool Has(int code)
        {
            return Groups.Any(g => g.Key == code);
        }

        internal string Text(int code, string fallback = null)
        {
            foreach (KeyValuePair<int, string> group in Groups)
            {
                if (group.Key == code)
                {
                    // Text (group 1) keeps its spaces; names lose the padding some writers add.
                    return code == 1 ? group.Value : group.Value.Trim();
                }
            }
            return fallback;
        }

        internal double Double(int code, double fallback)
        {
            string value = Text(code);
            return value == null ? fallback : ToDouble(value);
        }

        internal int Int(int code, int fallback)
        {
            string value = Text(code);
            return value == null ? fallback : (int)ToDouble(value);
        }

        internal Point3d Point(int xCode)
        {
            return new Point3d(Double(xCode, 0), Double(xCode + 10, 0), Double(xCode + 20, 0));
        }

        internal static double ToDouble(string value)
        {
            if (!double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
            {
                throw new Exception("eBadDxfSequence: \"" + value.Trim() + "\" is no number");
            }
            return result;
        }
    }
}
