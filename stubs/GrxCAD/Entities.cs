// Stand-in for the host CAD's .NET API (GrxCAD.DatabaseServices entities), written for the calls
// this plug-in makes. Each entity's ToString is one line for the example host's _list command.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GrxCAD.ApplicationServices;
using GrxCAD.Geometry;

namespace GrxCAD.DatabaseServices
{
    public enum AttachmentPoint
    {
        TopLeft = 1,
        TopCenter = 2,
        TopRight = 3,
        MiddleLeft = 4,
        MiddleCenter = 5,
        MiddleRight = 6,
        BaseLeft = 10,
        BaseCenter = 11,
        BaseRight = 12
    }

    public enum HatchPatternType
    {
        CustomDefined = 2
    }

    [Flags]
    public enum HatchLoopTypes
    {
        Default = 0
    }

    public abstract class Entity : DBObject
    {
        internal Entity()
        {
        }

        public ObjectId LayerId { get; set; }

        /// <summary>The name of the entity's layer.</summary>
        public string Layer => LayerId.Target is LayerTableRecord layer ? layer.Name : "";

        public bool Visible { get; set; } = true;

        /// <summary>The bounding box of the entity's points (texts: an estimate of their box).</summary>
        public Extents3d GeometricExtents
        {
            get
            {
                Extents3d? extents = null;
                foreach (Point3d point in ExtentPoints())
                {
                    extents = extents.HasValue ? extents.Value.Add(point) : new Extents3d(point, point);
                }
                if (!extents.HasValue)
                {
                    throw new Exception("eInvalidExtents");
                }
                return extents.Value;
            }
        }

        /// <summary>A copy that is in no database.</summary>
        public object Clone()
        {
            var copy = (Entity)MemberwiseClone();
            copy.Detach();
            copy.OnCloned();
            return copy;
        }

        /// <summary>The database's current layer, and for texts its current style ("Standard").</summary>
        public void SetDatabaseDefaults(Database database)
        {
            LayerId = database.Clayer;
            SetStyleDefault(database);
        }

        public void TransformBy(Matrix3d transform)
        {
            Transform(transform);
        }

        internal abstract IEnumerable<Point3d> ExtentPoints();

        internal abstract void Transform(Matrix3d m);

        internal virtual void SetStyleDefault(Database database)
        {
        }

        /// <summary>Lets a clone make its own copies of the parts it holds.</summary>
        internal virtual void OnCloned()
        {
        }

        /// <summary>Points the ids the entity refers to at another database's records.</summary>
        internal virtual void RemapIds(Func<ObjectId, ObjectId> map)
        {
            LayerId = map(LayerId);
        }

        internal override void OnAddedToDatabase()
        {
            if (LayerId.IsNull)
            {
                LayerId = database.Clayer;
            }
        }

        /// <summary>"TYPE handle layer=name" followed by the entity's values.</summary>
        internal string Describe(string values)
        {
            return GetType().Name.ToUpperInvariant() + " " + Handle + " layer=" + Layer + (values.Length > 0 ? " " + values : "");
        }

        internal static string Xy(Point3d p)
        {
            return Format.Point(p.X, p.Y);
        }

        internal static string Degrees(double radians)
        {
            return Format.Number(radians * 180.0 / Math.PI);
        }

        internal static string StyleName(ObjectId styleId)
        {
            return styleId.Target is TextStyleTableRecord style ? style.Name : "";
        }

        /// <summary>Corners of an estimated text box: 0.6 height per character, times the width factor.</summary>
        internal static IEnumerable<Point3d> TextBox(Point3d anchor, AttachmentPoint attachment, string text, double height, double widthFactor, double rotation)
        {
            double width = (text ?? "").Length * height * 0.6 * (widthFactor == 0 ? 1 : widthFactor);
            int column = ((int)attachment - 1) % 3;
            double left = column == 0 ? 0 : column == 1 ? -width / 2 : -width;
            double bottom;
            switch (attachment)
            {
                case AttachmentPoint.TopLeft:
                case AttachmentPoint.TopCenter:
                case AttachmentPoint.TopRight:
                    bottom = -height;
                    break;
                case AttachmentPoint.MiddleLeft:
                case AttachmentPoint.MiddleCenter:
                case AttachmentPoint.MiddleRight:
                    bottom = -height / 2;
                    break;
                default:
                    bottom = 0;
                    break;
            }
            Matrix3d place = Matrix3d.Displacement(anchor.GetAsVector()) * Matrix3d.Rotation(rotation, new Vector3d(0, 0, 1), Point3d.Origin);
            yield return new Point3d(left, bottom, 0).TransformBy(place);
            yield return new Point3d(left + width, bottom, 0).TransformBy(place);
            yield return new Point3d(left + width, bottom + height, 0).TransformBy(place);
            yield return new Point3d(left, bottom + height, 0).TransformBy(place);
        }
    }

    public abstract class Curve : Entity
    {
        internal Curve()
        {
        }
    }

    public sealed class Line : Curve
    {
        public Line()
        {
        }

        public Line(Point3d pointer1, Point3d pointer2)
        {
            StartPoint = pointer1;
            EndPoint = pointer2;
        }

        public Point3d StartPoint { get; set; }

        public Point3d EndPoint { get; set; }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            return new[] { StartPoint, EndPoint };
        }

        internal override void Transform(Matrix3d m)
        {
            StartPoint = StartPoint.TransformBy(m);
            EndPoint = EndPoint.TransformBy(m);
        }

        public override string ToString()
        {
            return Describe("from " + Xy(StartPoint) + " to " + Xy(EndPoint));
        }
    }

    /// <summary>A lightweight polyline of straight segments (bulges are kept but not drawn as arcs).</summary>
    public sealed class Polyline : Curve
    {
        private List<Point2d> vertices;

        public Polyline()
        {
            vertices = new List<Point2d>();
        }

        public Polyline(int vertices)
        {
            this.vertices = new List<Point2d>(Math.Max(0, vertices));
        }

        public bool Closed { get; set; }

        public int NumberOfVertices => vertices.Count;

        /// <summary>The enclosed area (shoelace formula), as if the polyline were closed.</summary>
        public double Area
        {
            get
            {
                double twice = 0;
                for (int i = 0; i < vertices.Count; i++)
                {
                    Point2d a = vertices[i], b = vertices[(i + 1) % vertices.Count];
                    twice += a.X * b.Y - b.X * a.Y;
                }
                return Math.Abs(twice) / 2.0;
            }
        }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > vertices.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            vertices.Insert(index, pt);
        }

        public Point2d GetPoint2dAt(int value)
        {
            if (value < 0 || value >= vertices.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            return vertices[value];
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            return vertices.Select(v => new Point3d(v.X, v.Y, 0));
        }

        internal override void Transform(Matrix3d m)
        {
            vertices = vertices.Select(v => new Point3d(v.X, v.Y, 0).TransformBy(m)).Select(p => new Point2d(p.X, p.Y)).ToList();
        }

        internal override void OnCloned()
        {
            vertices = new List<Point2d>(vertices);
        }

        public override string ToString()
        {
            string points = string.Join(" ", vertices.Select(v => Format.Point(v.X, v.Y)));
            return Describe((Closed ? "closed" : "open") + " vertices=" + vertices.Count + " " + points
                            + (Closed ? " area=" + Format.Number(Area) : ""));
        }
    }

    public sealed class Circle : Curve
    {
        public Circle()
        {
        }

        public Circle(Point3d center, Vector3d normal, double radius)
        {
            Center = center;
            Normal = normal;
            Radius = radius;
        }

        public Point3d Center { get; set; }

        public double Radius { get; set; }

        public Vector3d Normal { get; set; } = new Vector3d(0, 0, 1);

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            yield return new Point3d(Center.X - Radius, Center.Y - Radius, Center.Z);
            yield return new Point3d(Center.X + Radius, Center.Y + Radius, Center.Z);
        }

        internal override void Transform(Matrix3d m)
        {
            Center = Center.TransformBy(m);
            Radius *= m.ScaleFactor;
        }

        public override string ToString()
        {
            return Describe("center=" + Xy(Center) + " radius=" + Format.Number(Radius));
        }
    }

    public class DBText : Entity
    {
        public DBText()
        {
        }

        public Point3d Position { get; set; }

        public Point3d AlignmentPoint { get; set; }

        public AttachmentPoint Justify { get; set; } = AttachmentPoint.BaseLeft;

        public bool IsDefaultAlignment => Justify == AttachmentPoint.BaseLeft;

        /// <summary>Radians.</summary>
        public double Rotation { get; set; }

        public double Height { get; set; }

        public double WidthFactor { get; set; } = 1.0;

        public string TextString { get; set; } = "";

        public ObjectId TextStyleId { get; set; }

        /// <summary>The host recomputes the text's geometry here; nothing to do in the stand-in.</summary>
        public void AdjustAlignment(Database alignmentDatabase)
        {
        }

        /// <summary>The point that places the text: Position for base-left, else AlignmentPoint.</summary>
        internal Point3d Anchor => IsDefaultAlignment ? Position : AlignmentPoint;

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            return TextBox(Anchor, Justify, TextString, Height, WidthFactor, Rotation);
        }

        internal override void Transform(Matrix3d m)
        {
            Position = Position.TransformBy(m);
            AlignmentPoint = AlignmentPoint.TransformBy(m);
            Rotation += m.RotationAngle;
            Height *= m.ScaleFactorY;
        }

        internal override void SetStyleDefault(Database database)
        {
            TextStyleId = database.Textstyle;
        }

        internal override void OnAddedToDatabase()
        {
            base.OnAddedToDatabase();
            if (TextStyleId.IsNull)
            {
                TextStyleId = database.Textstyle;
            }
        }

        internal override void RemapIds(Func<ObjectId, ObjectId> map)
        {
            base.RemapIds(map);
            TextStyleId = map(TextStyleId);
        }

        internal string TextValues()
        {
            return "text=\"" + TextString + "\" at " + Xy(Anchor) + " height=" + Format.Number(Height)
                   + (Rotation != 0 ? " rotation=" + Degrees(Rotation) : "") + " style=" + StyleName(TextStyleId);
        }

        public override string ToString()
        {
            return Describe(TextValues());
        }
    }

    public sealed class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";

        public string Prompt { get; set; } = "";

        public bool Constant { get; set; }

        public bool Invisible { get; set; }

        public bool Verifiable { get; set; }

        public bool Preset { get; set; }

        public bool LockPositionInBlock { get; set; }

        public override string ToString()
        {
            return Describe("tag=" + Tag + " " + TextValues() + (Invisible ? " invisible" : "") + (Visible ? "" : " hidden"));
        }
    }

    public sealed class AttributeReference : DBText
    {
        private Field attachedField;

        public string Tag { get; set; } = "";

        public bool Invisible { get; set; }

        public bool HasFields => attachedField != null && !attachedField.erased;

        /// <summary>Takes tag, text, height, width, style, layer and visibility from the definition and places it by the block's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition attributeDefinition, Matrix3d blockTransform)
        {
            AttributeDefinition d = attributeDefinition;
            Tag = d.Tag;
            TextString = d.TextString;
            Height = d.Height * blockTransform.ScaleFactorY;
            WidthFactor = d.WidthFactor;
            TextStyleId = d.TextStyleId;
            LayerId = d.LayerId;
            Invisible = d.Invisible;
            Visible = d.Visible;
            Justify = d.Justify;
            Rotation = d.Rotation + blockTransform.RotationAngle;
            Position = d.Position.TransformBy(blockTransform);
            AlignmentPoint = d.AlignmentPoint.TransformBy(blockTransform);
        }

        /// <summary>Keeps the field (in the database once the attribute is), replacing an earlier one.</summary>
        public void SetField(Field field)
        {
            if (field == null)
            {
                throw new ArgumentNullException(nameof(field));
            }
            if (attachedField != null && !ReferenceEquals(attachedField, field))
            {
                Field old = attachedField;
                attachedField = null;
                if (old.database != null)
                {
                    old.database.RemoveObject(old);
                }
            }
            attachedField = field;
            if (database != null && field.database == null)
            {
                database.AddObject(field, this);
            }
        }

        /// <summary>The id of the attribute's field; Null when it has none.</summary>
        public ObjectId GetField()
        {
            return HasFields ? attachedField.ObjectId : ObjectId.Null;
        }

        internal override void OnAddedToDatabase()
        {
            base.OnAddedToDatabase();
            if (attachedField != null && attachedField.database == null)
            {
                database.AddObject(attachedField, this);
            }
        }

        internal override void OnCloned()
        {
            attachedField = attachedField == null ? null : new Field(attachedField.GetFieldCode());
        }

        internal override void RemoveChild(DBObject child)
        {
            if (ReferenceEquals(attachedField, child))
            {
                attachedField = null;
            }
            base.RemoveChild(child);
        }

        public override string ToString()
        {
            return Describe(Tag + "=" + TextString + (HasFields ? " field=" + attachedField.GetFieldCode() : "")
                            + " at " + Xy(Anchor) + (Invisible ? " invisible" : "") + (Visible ? "" : " hidden"));
        }
    }

    public sealed class MText : Entity
    {
        public string Contents { get; set; } = "";

        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;

        public Point3d Location { get; set; }

        public ObjectId TextStyleId { get; set; }

        public double TextHeight { get; set; }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            return TextBox(Location, Attachment, Contents, TextHeight, 1.0, 0);
        }

        internal override void Transform(Matrix3d m)
        {
            Location = Location.TransformBy(m);
            TextHeight *= m.ScaleFactorY;
        }

        internal override void SetStyleDefault(Database database)
        {
            TextStyleId = database.Textstyle;
        }

        internal override void OnAddedToDatabase()
        {
            base.OnAddedToDatabase();
            if (TextStyleId.IsNull)
            {
                TextStyleId = database.Textstyle;
            }
        }

        internal override void RemapIds(Func<ObjectId, ObjectId> map)
        {
            base.RemapIds(map);
            TextStyleId = map(TextStyleId);
        }

        public override string ToString()
        {
            return Describe("text=\"" + Contents + "\" at " + Xy(Location) + " height=" + Format.Number(TextHeight)
                            + " attachment=" + Attachment + " style=" + StyleName(TextStyleId));
        }
    }

    /// <summary>The attribute references of one block reference.</summary>
    public sealed class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference owner;
        internal readonly List<AttributeReference> Items = new List<AttributeReference>();

        internal AttributeCollection(BlockReference owner)
        {
            this.owner = owner;
        }

        internal IEnumerable<AttributeReference> Live => Items.Where(a => !a.erased);

        public int Count => Live.Count(a => a.database != null);

        /// <summary>Adds the attribute to the reference (and to its database once the reference is there).</summary>
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            if (attribute == null)
            {
                throw new ArgumentNullException(nameof(attribute));
            }
            Items.Add(attribute);
            if (owner.database != null)
            {
                owner.database.AddObject(attribute, owner);
            }
            return attribute.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return Live.Where(a => a.database != null).Select(a => a.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class BlockReference : Entity
    {
        private AttributeCollection attributes;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            attributes = new AttributeCollection(this);
        }

        public Point3d Position { get; set; }

        /// <summary>Radians.</summary>
        public double Rotation { get; set; }

        public Scale3d ScaleFactors { get; set; } = new Scale3d(1.0);

        public ObjectId BlockTableRecord { get; set; }

        public string Name => BlockTableRecord.Target is BlockTableRecord record ? record.Name : "";

        /// <summary>Insertion units to drawing units: the stand-in's blocks carry no units.</summary>
        public double UnitFactor => 1.0;

        public AttributeCollection AttributeCollection => attributes;

        /// <summary>Block coordinates to world: the block's origin goes to Position, then scale and rotation.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                Point3d origin = BlockTableRecord.Target is BlockTableRecord record ? record.Origin : Point3d.Origin;
                return Matrix3d.Displacement(Position.GetAsVector())
                       * Matrix3d.Rotation(Rotation, new Vector3d(0, 0, 1), Point3d.Origin)
                       * Matrix3d.Scaling(ScaleFactors)
                       * Matrix3d.Displacement(new Vector3d(-origin.X, -origin.Y, -origin.Z));
            }
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var points = new List<Point3d>();
            if (BlockTableRecord.Target is BlockTableRecord record)
            {
                Matrix3d transform = BlockTransform;
                foreach (Entity entity in record.Entities.Where(e => !(e is AttributeDefinition)))
                {
                    if (entity is BlockReference nested && ReferenceEquals(nested.BlockTableRecord.Target, record))
                    {
                        continue;
                    }
                    points.AddRange(entity.ExtentPoints().Select(p => p.TransformBy(transform)));
                }
            }
            foreach (AttributeReference attribute in attributes.Live)
            {
                points.AddRange(attribute.ExtentPoints());
            }
            return points;
        }

        internal override void Transform(Matrix3d m)
        {
            Position = Position.TransformBy(m);
            Rotation += m.RotationAngle;
            ScaleFactors = new Scale3d(ScaleFactors.X * m.ScaleFactor, ScaleFactors.Y * m.ScaleFactorY, ScaleFactors.Z * m.ScaleFactorZ);
            foreach (AttributeReference attribute in attributes.Live)
            {
                attribute.Transform(m);
            }
        }

        internal override void OnAddedToDatabase()
        {
            base.OnAddedToDatabase();
            foreach (AttributeReference attribute in attributes.Live.Where(a => a.database == null).ToList())
            {
                database.AddObject(attribute, this);
            }
        }

        internal override void OnCloned()
        {
            var copy = new AttributeCollection(this);
            foreach (AttributeReference attribute in attributes.Live)
            {
                copy.Items.Add((AttributeReference)attribute.Clone());
            }
            attributes = copy;
        }

        internal override void RemapIds(Func<ObjectId, ObjectId> map)
        {
            base.RemapIds(map);
            BlockTableRecord = map(BlockTableRecord);
            foreach (AttributeReference attribute in attributes.Live)
            {
                attribute.RemapIds(map);
            }
        }

        internal override void RemoveChild(DBObject child)
        {
            attributes.Items.Remove(child as AttributeReference);
            base.RemoveChild(child);
        }

        public override string ToString()
        {
            string scale = ScaleFactors.X == 1 && ScaleFactors.Y == 1 && ScaleFactors.Z == 1
                ? ""
                : " scale=" + Format.Point(ScaleFactors.X, ScaleFactors.Y, ScaleFactors.Z);
            return Describe("block=" + Name + " at " + Xy(Position) + (Rotation != 0 ? " rotation=" + Degrees(Rotation) : "")
                            + scale + " attributes=" + AttributeCollection.Count);
        }
    }

    /// <summary>A hatch keeps its pattern and the outline of each loop (taken when the loop is appended).</summary>
    public sealed class Hatch : Entity
    {
        private List<List<Point3d>> loops = new List<List<Point3d>>();

        public Vector3d Normal { get; set; } = new Vector3d(0, 0, 1);

        public double Elevation { get; set; }

        public double PatternScale { get; set; } = 1.0;

        public string PatternName { get; private set; } = "";

        public bool Associative { get; set; }

        /// <summary>
        /// Like the host, a custom pattern must be in a file "name.pat" in the Support folder under
        /// ROAMABLEROOTPREFIX; otherwise this throws.
        /// </summary>
        public void SetHatchPattern(HatchPatternType patternType, string patternName)
        {
            string path = Convert.ToString(Application.GetSystemVariable("ROAMABLEROOTPREFIX")) + "\\Support\\" + patternName + ".pat";
            bool found = File.Exists(path) || (Path.DirectorySeparatorChar != '\\' && File.Exists(path.Replace('\\', '/')));
            if (string.IsNullOrEmpty(patternName) || !found)
            {
                throw new Exception("eInvalidInput: hatch pattern file not found: " + path);
            }
            PatternName = patternName;
        }

        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjectIds)
        {
            var outline = new List<Point3d>();
            foreach (ObjectId id in dbObjectIds)
            {
                if (id.Open(false) is Entity boundary)
                {
                    outline.AddRange(boundary.ExtentPoints());
                }
            }
            loops.Add(outline);
        }

        /// <summary>The host computes the pattern lines here; the stand-in draws nothing.</summary>
        public void EvaluateHatch(bool underEstimateNumLines)
        {
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            return loops.SelectMany(l => l);
        }

        internal override void Transform(Matrix3d m)
        {
            loops = loops.Select(l => l.Select(p => p.TransformBy(m)).ToList()).ToList();
            PatternScale *= m.ScaleFactor;
        }

        internal override void OnCloned()
        {
            loops = loops.Select(l => new List<Point3d>(l)).ToList();
        }

        public override string ToString()
        {
            return Describe("pattern=" + PatternName + " scale=" + Format.Number(PatternScale) + " loops=" + loops.Count
                            + (Associative ? " associative" : ""));
        }
    }
}
