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
    /// <summary>
    /// The host enum also has BottomLeft, BottomCenter and BottomRight (7 to 9) and aligned and fit
    /// members; this one does not.
    /// </summary>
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
        /// <summary>
        /// Only CustomDefined is declared; the host's enum also has UserDefined (0) and PreDefined
        /// (1).
        /// </summary>
        CustomDefined = 2
    }

    [Flags]
    public enum HatchLoopTypes
    {
        /// <summary>
        /// Only Default is declared of the host's loop type flags.
        /// </summary>
        Default = 0
    }

    public abstract class Entity : DBObject
    {
        internal Entity()
        {
        }

        public ObjectId LayerId { get; set; }

        /// <summary>The name of the entity's layer.</summary>
        public string Layer => ((LayerTableRecord)LayerId.Target).Name;

        public bool Visible { get; set; } = true;

        /// <summary>The bounding box of the entity's points (lines and polylines; other entities have none here).</summary>
        public Extents3d GeometricExtents
        {
            get
            {
                Extents3d? extents = null;
                foreach (Point3d point in ExtentPoints())
                {
                    extents = extents.HasValue ? extents.Value.Add(point) : new Extents3d(point, point);
                }
                // For an entity with no extent points, such as a circle or a text, extents stays
                // null and Value throws InvalidOperationException, where the host returns the
                // entity's box.
                return extents.Value;
            }
        }

        /// <summary>A copy for a database to take: memberwise, as no caller changes what a clone shares (vertices).</summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>The database's current layer, and for texts its current style ("Standard").</summary>
        public void SetDatabaseDefaults(Database database)
        {
            LayerId = database.Clayer;
            SetStyleDefault(database);
        }

        internal virtual IEnumerable<Point3d> ExtentPoints()
        {
            return Enumerable.Empty<Point3d>();
        }

        internal virtual void SetStyleDefault(Database database)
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
            return GetType().Name.ToUpperInvariant() + " " + Handle + " layer=" + Layer + " " + values;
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
            return ((TextStyleTableRecord)styleId.Target).Name;
        }
    }

    public sealed class Line : Entity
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

        public override string ToString()
        {
            return Describe("from " + Xy(StartPoint) + " to " + Xy(EndPoint));
        }
    }

    /// <summary>A lightweight polyline of straight segments (bulges are kept but not drawn as arcs).</summary>
    public sealed class Polyline : Entity
    {
        private List<Point2d> vertices;

        public Polyline()
        {
            vertices = new List<Point2d>();
        }

        public Polyline(int vertices)
        {
            this.vertices = new List<Point2d>(vertices);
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
            // bulge, startWidth and endWidth are dropped, where the host stores them with the
            // vertex; Area, extents and ToString here see straight segments only.
            vertices.Insert(index, pt);
        }

        public Point2d GetPoint2dAt(int value)
        {
            return vertices[value];
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            return vertices.Select(v => new Point3d(v.X, v.Y, 0));
        }

        public override string ToString()
        {
            string points = string.Join(" ", vertices.Select(v => Format.Point(v.X, v.Y)));
            return Describe((Closed ? "closed" : "open") + " vertices=" + vertices.Count + " " + points
                            + (Closed ? " area=" + Format.Number(Area) : ""));
        }
    }

    public sealed class Circle : Entity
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

        public bool HasFields => attachedField != null;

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

        /// <summary>Keeps the field (in the database once the attribute is).</summary>
        public void SetField(Field field)
        {
            attachedField = field;
            if (database != null)
            {
                database.AddObject(field);
            }
        }

        public ObjectId GetField()
        {
            return attachedField.ObjectId;
        }

        internal override void OnAddedToDatabase()
        {
            base.OnAddedToDatabase();
            if (attachedField != null)
            {
                database.AddObject(attachedField);
            }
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

        public int Count => Items.Count;

        /// <summary>Adds the attribute to the reference and to its database.</summary>
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            Items.Add(attribute);
            return owner.database.AddObject(attribute);
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return Items.Select(a => a.ObjectId).ToList().GetEnumerator();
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

        public string Name => ((BlockTableRecord)BlockTableRecord.Target).Name;

        /// <summary>Insertion units to drawing units: the stand-in's blocks carry no units.</summary>
        public double UnitFactor => 1.0;

        public AttributeCollection AttributeCollection => attributes;

        /// <summary>Block coordinates to world: the block's origin goes to Position, then scale and rotation.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                Point3d origin = ((BlockTableRecord)BlockTableRecord.Target).Origin;
                return Matrix3d.Displacement(Position.GetAsVector())
                       * Matrix3d.Rotation(Rotation, new Vector3d(0, 0, 1), Point3d.Origin)
                       * Matrix3d.Scaling(ScaleFactors)
                       * Matrix3d.Displacement(new Vector3d(-origin.X, -origin.Y, -origin.Z));
            }
        }

        /// <summary>Moves, turns and scales the reference (the plug-in does so before it has attributes).</summary>
        public void TransformBy(Matrix3d transform)
        {
            Position = Position.TransformBy(transform);
            Rotation += transform.RotationAngle;
            ScaleFactors = new Scale3d(ScaleFactors.X * transform.ScaleFactor, ScaleFactors.Y * transform.ScaleFactorY, ScaleFactors.Z * transform.ScaleFactorZ);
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

    /// <summary>A hatch keeps its pattern and counts its loops.</summary>
    public sealed class Hatch : Entity
    {
        private int loops;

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
            if (!File.Exists(path))
            {
                throw new Exception("eInvalidInput: hatch pattern file not found: " + path);
            }
            PatternName = patternName;
        }

        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjectIds)
        {
            // loopType and dbObjectIds are ignored, so no boundary is kept and only the count
            // reaches ToString; the host builds the loop from the given objects.
            loops++;
        }

        /// <summary>The host computes the pattern lines here; the stand-in draws nothing.</summary>
        public void EvaluateHatch(bool underEstimateNumLines)
        {
        }

        public override string ToString()
        {
            return Describe("pattern=" + PatternName + " scale=" + Format.Number(PatternScale) + " loops=" + loops
                            + (Associative ? " associative" : ""));
        }
    }
}
