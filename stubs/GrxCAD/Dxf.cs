// Stand-in for the host CAD's .NET API (Database.ReadDwgFile), written for the calls this plug-in
// makes. No package here reads DWG, so a drawing is read from ASCII DXF: the LAYER table and, in
// the ENTITIES section, LINE, LWPOLYLINE, CIRCLE and TEXT, into model space.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GrxCAD.Colors;
using GrxCAD.Geometry;

namespace GrxCAD.DatabaseServices
{
    public sealed partial class Database
    {
        /// <summary>
        /// fileSharing, allowCPConversion and password are ignored here; the host honours the share
        /// mode and uses the password to open an encrypted drawing.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password)
        {
            new DxfReader(this).Read(File.ReadAllText(fileName));
        }
    }

    internal sealed class DxfReader
    {
        private readonly Database database;

        internal DxfReader(Database database)
        {
            this.database = database;
        }

        internal void Read(string text)
        {
            string section = null;
            foreach (DxfRecord record in Records(text))
            {
                if (record.Type == "SECTION")
                {
                    section = record.Text(2);
                }
                else if (section == "TABLES" && record.Type == "LAYER")
                {
                    ReadLayer(record);
                }
                else if (section == "ENTITIES")
                {
                    Entity entity = ReadEntity(record);
                    if (entity != null)
                    {
                        entity.LayerId = database.GetOrCreateLayer(record.Text(8)).ObjectId;
                        database.ModelSpaceRecord.AppendEntity(entity);
                    }
                }
            }
        }

        private void ReadLayer(DxfRecord record)
        {
            LayerTableRecord layer = database.GetOrCreateLayer(record.Text(2));
            // A negative colour number marks a layer that is off; its size is the colour.
            layer.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)Math.Abs(record.Int(62, 7)));
            layer.LineWeight = (LineWeight)record.Int(370, -3);
        }

        private Entity ReadEntity(DxfRecord record)
        {
            switch (record.Type)
            {
                case "LINE":
                    return new Line(record.Point(10), record.Point(11));
                case "CIRCLE":
                    // The extrusion direction (group 210) is not read, so every circle gets the
                    // normal 0,0,1.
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
            double x = 0;
            foreach (KeyValuePair<int, string> group in record.Groups)
            {
                if (group.Key == 10)
                {
                    x = DxfRecord.ToDouble(group.Value);
                }
                else if (group.Key == 20)
                {
                    // Bulges (group 42) and widths (groups 40, 41, 43) are not read, so every
                    // vertex gets bulge and widths 0 and arc segments come in as straight ones.
                    polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(x, DxfRecord.ToDouble(group.Value)), 0, 0, 0);
                }
            }
            polyline.Closed = (record.Int(70, 0) & 1) != 0;
            return polyline;
        }

        /// <summary>The text's style is the database's "Standard" (the stand-in reads no STYLE table).</summary>
        private static DBText ReadText(DxfRecord record)
        {
            return new DBText
            {
                Position = record.Point(10),
                AlignmentPoint = record.Point(11),
                Height = record.Double(40, 0),
                TextString = record.Text(1),
                Rotation = record.Double(50, 0) * Math.PI / 180.0,
                Justify = Justification(record.Int(72, 0), record.Int(73, 0))
            };
        }

        /// <summary>DXF justification (72 horizontal, 73 vertical); bottom counts as baseline here.</summary>
        private static AttachmentPoint Justification(int horizontal, int vertical)
        {
            if (horizontal == 4)
            {
                return AttachmentPoint.MiddleCenter;
            }
            // Aligned (72 = 3) and fit (72 = 5) fall to the left column here, so for example 72 =
            // 3 with 73 = 0 gives BaseLeft and the text is placed by Position alone.
            int column = horizontal == 1 ? 1 : horizontal == 2 ? 2 : 0;
            int first = vertical == 3 ? (int)AttachmentPoint.TopLeft
                      : vertical == 2 ? (int)AttachmentPoint.MiddleLeft
                      : (int)AttachmentPoint.BaseLeft;
            return (AttachmentPoint)(first + column);
        }

        /// <summary>The objects of the file, each up to the next group 0 (so the closing EOF is left out).</summary>
        private static IEnumerable<DxfRecord> Records(string text)
        {
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            DxfRecord current = null;
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code = int.Parse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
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
                    current.Groups.Add(new KeyValuePair<int, string>(code, lines[i + 1]));
                }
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

        internal string Text(int code)
        {
            foreach (KeyValuePair<int, string> group in Groups)
            {
                if (group.Key == code)
                {
                    return group.Value;
                }
            }
            return null;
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
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
