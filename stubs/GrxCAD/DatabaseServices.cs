// Stand-in for the host CAD's .NET API (GrxCAD.DatabaseServices), written for the calls this
// plug-in makes: an in-memory drawing database with ids, handles, symbol tables, dictionaries and
// transactions that take back what they added when they end without Commit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using GrxCAD.Colors;
using GrxCAD.Geometry;
using GrxCAD.GraphicsInterface;

namespace GrxCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1
    }

    public enum DuplicateRecordCloning
    {
        /// <summary>A record whose name is already in the destination is not copied; the existing one is used.</summary>
        Ignore = 1
    }

    public enum AnnotativeStates
    {
        False = 0,
        True = 1,
        NotApplicable = 2
    }

    public enum UnitsValue
    {
        Undefined = 0
    }

    public enum DxfCode
    {
        Int64 = 160
    }

    /// <summary>Line weights in hundredths of a millimetre.</summary>
    public enum LineWeight
    {
        ByLineWeightDefault = -3,
        ByBlock = -2,
        ByLayer = -1,
        LineWeight000 = 0,
        LineWeight005 = 5,
        LineWeight009 = 9,
        LineWeight013 = 13,
        LineWeight015 = 15,
        LineWeight018 = 18,
        LineWeight020 = 20,
        LineWeight025 = 25,
        LineWeight030 = 30,
        LineWeight035 = 35,
        LineWeight040 = 40,
        LineWeight050 = 50,
        LineWeight053 = 53,
        LineWeight060 = 60,
        LineWeight070 = 70,
        LineWeight080 = 80,
        LineWeight090 = 90,
        LineWeight100 = 100,
        LineWeight106 = 106,
        LineWeight120 = 120,
        LineWeight140 = 140,
        LineWeight158 = 158,
        LineWeight200 = 200,
        LineWeight211 = 211
    }

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        /// <summary>Upper-case hex, as the host shows handles ("1A").</summary>
        public override string ToString()
        {
            return Value.ToString("X", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Refers to one database-resident object.</summary>
    public struct ObjectId : IEquatable<ObjectId>
    {
        private readonly DBObject target;

        internal ObjectId(DBObject target)
        {
            this.target = target;
        }

        public static ObjectId Null => default(ObjectId);

        public bool IsNull => target == null;

        /// <summary>A number unique to the object, as field codes use it (_ObjId).</summary>
        public IntPtr OldIdPtr => target == null ? IntPtr.Zero : target.idPtr;

        internal DBObject Target => target;

        public DBObject GetObject(OpenMode mode)
        {
            return Open(false);
        }

        internal DBObject Open(bool openErased)
        {
            if (target == null)
            {
                throw new Exception("eNullObjectId");
            }
            if (target.erased && !openErased)
            {
                throw new Exception("eWasErased");
            }
            return target;
        }

        public static bool operator ==(ObjectId a, ObjectId b)
        {
            return ReferenceEquals(a.target, b.target);
        }

        public static bool operator !=(ObjectId a, ObjectId b)
        {
            return !ReferenceEquals(a.target, b.target);
        }

        public bool Equals(ObjectId other)
        {
            return ReferenceEquals(target, other.target);
        }

        public override bool Equals(object obj)
        {
            return obj is ObjectId other && Equals(other);
        }

        public override int GetHashCode()
        {
            return target == null ? 0 : target.idPtr.GetHashCode();
        }

        public override string ToString()
        {
            return "(" + OldIdPtr.ToInt64().ToString(CultureInfo.InvariantCulture) + ")";
        }
    }

    public sealed class ObjectIdCollection : IEnumerable<ObjectId>, IDisposable
    {
        private readonly List<ObjectId> ids = new List<ObjectId>();

        public int Count => ids.Count;

        public ObjectId this[int index] => ids[index];

        public int Add(ObjectId value)
        {
            ids.Add(value);
            return ids.Count - 1;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return ids.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Source id to destination id, filled by WblockCloneObjects.</summary>
    public sealed class IdMapping : IDisposable
    {
        internal readonly Dictionary<ObjectId, ObjectId> Map = new Dictionary<ObjectId, ObjectId>();

        public void Dispose()
        {
        }
    }

    public abstract class DBObject : IDisposable
    {
        private static long lastIdPtr = 0x7A000000;

        internal Database database;
        internal DBObject owner;
        internal long handle;
        internal IntPtr idPtr;
        internal bool erased;
        private DBDictionary extensionDictionary;
        internal List<ObjectContext> contexts = new List<ObjectContext>();

        internal DBObject()
        {
        }

        public ObjectId ObjectId => database == null ? ObjectId.Null : new ObjectId(this);

        public ObjectId Id => ObjectId;

        public Handle Handle => new Handle(handle);

        public Database Database => database;

        public ObjectId ExtensionDictionary =>
            extensionDictionary == null || extensionDictionary.erased ? ObjectId.Null : extensionDictionary.ObjectId;

        public void CreateExtensionDictionary()
        {
            RequireDatabase();
            if (ExtensionDictionary.IsNull)
            {
                var dictionary = new DBDictionary();
                extensionDictionary = dictionary;
                database.AddObject(dictionary, this);
            }
        }

        public void UpgradeOpen()
        {
        }

        public void DowngradeOpen()
        {
        }

        public void Erase(bool erasing)
        {
            RequireDatabase();
            erased = erasing;
        }

        public void AddContext(ObjectContext context)
        {
            if (context != null && !contexts.Contains(context))
            {
                contexts.Add(context);
            }
        }

        /// <summary>Nothing to free: the object stays in (or out of) its database as it is.</summary>
        public void Dispose()
        {
        }

        internal void RequireDatabase()
        {
            if (database == null)
            {
                throw new Exception("eNoDatabase: the object is not in a database");
            }
        }

        internal void Attach(Database db, DBObject newOwner, long newHandle)
        {
            database = db;
            owner = newOwner;
            handle = newHandle;
            idPtr = new IntPtr(Interlocked.Add(ref lastIdPtr, 16));
            erased = false;
        }

        /// <summary>Makes a memberwise copy a non-resident object of its own.</summary>
        internal void Detach()
        {
            database = null;
            owner = null;
            handle = 0;
            idPtr = IntPtr.Zero;
            erased = false;
            extensionDictionary = null;
            contexts = new List<ObjectContext>(contexts);
        }

        /// <summary>Called once the object has its id, so it can add the objects it holds.</summary>
        internal virtual void OnAddedToDatabase()
        {
        }

        /// <summary>Called when an object this one holds leaves the database.</summary>
        internal virtual void RemoveChild(DBObject child)
        {
            if (ReferenceEquals(extensionDictionary, child))
            {
                extensionDictionary = null;
            }
        }
    }

    public sealed class TransactionManager
    {
        private readonly List<Transaction> open = new List<Transaction>();

        internal TransactionManager()
        {
        }

        public Transaction StartTransaction()
        {
            var transaction = new Transaction(this);
            open.Add(transaction);
            return transaction;
        }

        internal Transaction Top => open.Count == 0 ? null : open[open.Count - 1];

        internal bool IsTracked(DBObject obj)
        {
            return open.Any(t => t.Tracks(obj));
        }

        /// <summary>Removes the transaction from the open ones; returns the one it was nested in.</summary>
        internal Transaction Close(Transaction transaction)
        {
            int index = open.IndexOf(transaction);
            if (index < 0)
            {
                return null;
            }
            open.RemoveAt(index);
            return index > 0 ? open[index - 1] : null;
        }
    }

    /// <summary>
    /// Keeps the objects added to the database while it is the innermost open transaction. Commit
    /// hands them to the enclosing transaction (so an outer abort still takes them back, as in the
    /// host); Abort, or Dispose without Commit, removes them from the database.
    /// </summary>
    public sealed class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        private readonly List<DBObject> added = new List<DBObject>();
        private readonly HashSet<DBObject> addedSet = new HashSet<DBObject>();
        private bool ended;

        internal Transaction(TransactionManager manager)
        {
            this.manager = manager;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return id.Open(false);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            return id.Open(openErased);
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }
            obj.RequireDatabase();
            if (add && !manager.IsTracked(obj))
            {
                Track(obj);
            }
        }

        public void Commit()
        {
            if (ended)
            {
                throw new Exception("eNoActiveTransactions: the transaction has already ended");
            }
            ended = true;
            Transaction parent = manager.Close(this);
            if (parent != null)
            {
                foreach (DBObject obj in added)
                {
                    parent.Track(obj);
                }
            }
        }

        public void Abort()
        {
            if (ended)
            {
                return;
            }
            ended = true;
            manager.Close(this);
            for (int i = added.Count - 1; i >= 0; i--)
            {
                DBObject obj = added[i];
                obj.database?.RemoveObject(obj);
            }
        }

        public void Dispose()
        {
            Abort();
        }

        internal void Track(DBObject obj)
        {
            if (addedSet.Add(obj))
            {
                added.Add(obj);
            }
        }

        internal bool Tracks(DBObject obj)
        {
            return addedSet.Contains(obj);
        }
    }

    public sealed partial class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long lastHandle;
        private readonly BlockTable blockTable;
        private readonly LayerTable layerTable;
        private readonly TextStyleTable textStyleTable;
        private readonly DBDictionary tableStyleDictionary;
        private readonly BlockTableRecord modelSpace;
        private readonly LayerTableRecord layerZero;
        private readonly TextStyleTableRecord standardStyle;

        /// <summary>
        /// Every database starts with the tables, model and paper space, layer "0" and style
        /// "Standard" that any drawing has; ReadDwgFile adds a file's contents to them.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager();
            ObjectContextManager = new ObjectContextManager();

            blockTable = new BlockTable();
            AddObject(blockTable, null);
            layerTable = new LayerTable();
            AddObject(layerTable, null);
            textStyleTable = new TextStyleTable();
            AddObject(textStyleTable, null);
            tableStyleDictionary = new DBDictionary();
            AddObject(tableStyleDictionary, null);

            modelSpace = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            blockTable.Add(modelSpace);
            blockTable.Add(new BlockTableRecord { Name = "*Paper_Space" });
            layerZero = new LayerTableRecord { Name = "0" };
            layerTable.Add(layerZero);
            standardStyle = new TextStyleTableRecord { Name = "Standard", TextSize = 0 };
            textStyleTable.Add(standardStyle);
            tableStyleDictionary.SetAt("Standard", new TableStyle());
        }

        public TransactionManager TransactionManager { get; }

        public ObjectContextManager ObjectContextManager { get; }

        public ObjectId BlockTableId => blockTable.ObjectId;

        public ObjectId LayerTableId => layerTable.ObjectId;

        public ObjectId TextStyleTableId => textStyleTable.ObjectId;

        public ObjectId TableStyleDictionaryId => tableStyleDictionary.ObjectId;

        /// <summary>The current layer: "0".</summary>
        public ObjectId Clayer => layerZero.ObjectId;

        /// <summary>The current space: model space.</summary>
        public ObjectId CurrentSpaceId => modelSpace.ObjectId;

        internal ObjectId Textstyle => standardStyle.ObjectId;

        internal BlockTableRecord ModelSpaceRecord => modelSpace;

        internal LayerTable Layers => layerTable;

        internal TextStyleTable TextStyles => textStyleTable;

        public void Dispose()
        {
        }

        /// <summary>Gives the object its handle and id, and hands it to the innermost open transaction.</summary>
        internal ObjectId AddObject(DBObject obj, DBObject owner)
        {
            if (obj.database != null)
            {
                throw new Exception("eAlreadyInDb");
            }
            obj.Attach(this, owner, ++lastHandle);
            objects.Add(obj.handle, obj);
            TransactionManager.Top?.Track(obj);
            obj.OnAddedToDatabase();
            return obj.ObjectId;
        }

        /// <summary>Takes an object back out: its holder lets go of it and it counts as erased.</summary>
        internal void RemoveObject(DBObject obj)
        {
            obj.owner?.RemoveChild(obj);
            obj.erased = true;
        }

        /// <summary>The object with the handle, or null when there is none or it is erased.</summary>
        internal DBObject FindByHandle(long value)
        {
            return objects.TryGetValue(value, out DBObject obj) && !obj.erased ? obj : null;
        }

        internal IEnumerable<BlockTableRecord> BlockRecords => blockTable.Records.Cast<BlockTableRecord>();

        internal LayerTableRecord GetOrCreateLayer(string name)
        {
            if (layerTable.Find(name) is LayerTableRecord layer)
            {
                return layer;
            }
            layer = new LayerTableRecord { Name = name };
            layerTable.Add(layer);
            return layer;
        }

        /// <summary>
        /// Copies the objects named by ids (of the ids' own database) into the database of ownerId:
        /// block records with clones of their entities, and the layers, text styles and blocks those
        /// entities use. Under Ignore a record of the same name already there is kept and used.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            if (identifiers == null)
            {
                throw new ArgumentNullException(nameof(identifiers));
            }
            DBObject owner = id.Open(false);
            var cloner = new Cloner(owner.database, mapping ?? new IdMapping());
            foreach (ObjectId sourceId in identifiers)
            {
                DBObject source = sourceId.Open(false);
                if (source is Entity entity)
                {
                    if (!(owner is BlockTableRecord space))
                    {
                        throw new Exception("eInvalidOwnerObject: entities are cloned into a block table record");
                    }
                    cloner.CloneEntity(entity, space);
                }
                else if (cloner.Map(sourceId).IsNull)
                {
                    throw new Exception("eNotApplicable: the stand-in clones entities, blocks, layers and text styles");
                }
            }
        }

        private sealed class Cloner
        {
            private readonly Database destination;
            private readonly IdMapping mapping;

            internal Cloner(Database destination, IdMapping mapping)
            {
                this.destination = destination;
                this.mapping = mapping;
            }

            /// <summary>The destination id for an id an entity refers to; records are copied by name.</summary>
            internal ObjectId Map(ObjectId sourceId)
            {
                DBObject source = sourceId.Target;
                if (source == null || source.database == destination)
                {
                    return sourceId;
                }
                if (mapping.Map.TryGetValue(sourceId, out ObjectId done))
                {
                    return done;
                }
                switch (source)
                {
                    case BlockTableRecord block:
                        return CloneBlock(block);
                    case LayerTableRecord layer:
                        return CloneRecord(layer, destination.layerTable, () => new LayerTableRecord
                        {
                            Name = layer.Name,
                            Color = layer.Color,
                            LineWeight = layer.LineWeight,
                            IsHidden = layer.IsHidden,
                            IsOff = layer.IsOff
                        });
                    case TextStyleTableRecord style:
                        return CloneRecord(style, destination.textStyleTable, () => new TextStyleTableRecord
                        {
                            Name = style.Name,
                            TextSize = style.TextSize,
                            XScale = style.XScale,
                            Font = style.Font
                        });
                    default:
                        return ObjectId.Null;
                }
            }

            internal void CloneEntity(Entity source, BlockTableRecord target)
            {
                var copy = (Entity)source.Clone();
                copy.RemapIds(Map);
                target.AppendEntity(copy);
                mapping.Map[source.ObjectId] = copy.ObjectId;
            }

            private ObjectId CloneRecord(SymbolTableRecord source, SymbolTable table, Func<SymbolTableRecord> copy)
            {
                SymbolTableRecord existing = table.Find(source.Name);
                ObjectId result = existing != null ? existing.ObjectId : table.AddRecord(copy());
                mapping.Map[source.ObjectId] = result;
                return result;
            }

            private ObjectId CloneBlock(BlockTableRecord source)
            {
                if (destination.blockTable.Find(source.Name) is BlockTableRecord existing)
                {
                    mapping.Map[source.ObjectId] = existing.ObjectId;
                    return existing.ObjectId;
                }
                var copy = new BlockTableRecord
                {
                    Name = source.Name,
                    Comments = source.Comments,
                    Units = source.Units,
                    Origin = source.Origin,
                    Annotative = source.Annotative
                };
                ObjectId result = destination.blockTable.Add(copy);
                // Mapped before the entities, so a reference inside the block finds it.
                mapping.Map[source.ObjectId] = result;
                foreach (Entity entity in source.Entities.ToList())
                {
                    CloneEntity(entity, copy);
                }
                return result;
            }
        }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<SymbolTableRecord> records = new List<SymbolTableRecord>();

        internal SymbolTable()
        {
        }

        internal IEnumerable<SymbolTableRecord> Records => records.Where(r => !r.erased);

        /// <summary>Looks a record up by its current name, ignoring case.</summary>
        public bool Has(string key)
        {
            return Find(key) != null;
        }

        public ObjectId this[string key]
        {
            get
            {
                SymbolTableRecord record = Find(key);
                if (record == null)
                {
                    throw new Exception("eKeyNotFound: " + key);
                }
                return record.ObjectId;
            }
        }

        internal SymbolTableRecord Find(string name)
        {
            return Records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal ObjectId AddRecord(SymbolTableRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }
            RequireDatabase();
            if (string.IsNullOrEmpty(record.Name))
            {
                throw new Exception("eInvalidInput: a record needs a name");
            }
            if (Has(record.Name))
            {
                throw new Exception("eDuplicateRecordName: " + record.Name);
            }
            ObjectId id = database.AddObject(record, this);
            records.Add(record);
            return id;
        }

        internal override void RemoveChild(DBObject child)
        {
            records.Remove(child as SymbolTableRecord);
            base.RemoveChild(child);
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return Records.Select(r => r.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class BlockTable : SymbolTable
    {
        public ObjectId Add(BlockTableRecord value)
        {
            return AddRecord(value);
        }
    }

    public sealed class LayerTable : SymbolTable
    {
        public ObjectId Add(LayerTableRecord value)
        {
            return AddRecord(value);
        }
    }

    public sealed class TextStyleTable : SymbolTable
    {
        public ObjectId Add(TextStyleTableRecord value)
        {
            return AddRecord(value);
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        internal SymbolTableRecord()
        {
        }

        public string Name { get; set; }
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        private readonly List<Entity> entities = new List<Entity>();

        public static string ModelSpace => "*Model_Space";

        public string Comments { get; set; } = "";

        public UnitsValue Units { get; set; } = UnitsValue.Undefined;

        public Point3d Origin { get; set; }

        public AnnotativeStates Annotative { get; set; } = AnnotativeStates.NotApplicable;

        public bool HasAttributeDefinitions => Entities.Any(e => e is AttributeDefinition);

        public bool IsLayout =>
            Name != null && (Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase)
                             || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase));

        internal IEnumerable<Entity> Entities => entities.Where(e => !e.erased);

        public ObjectId AppendEntity(Entity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }
            RequireDatabase();
            ObjectId id = database.AddObject(entity, this);
            entities.Add(entity);
            return id;
        }

        /// <summary>The block references to this record anywhere in the database.</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var ids = new ObjectIdCollection();
            if (database == null)
            {
                return ids;
            }
            foreach (BlockTableRecord record in database.BlockRecords)
            {
                foreach (Entity entity in record.Entities)
                {
                    if (entity is BlockReference reference && ReferenceEquals(reference.BlockTableRecord.Target, this))
                    {
                        ids.Add(reference.ObjectId);
                    }
                }
            }
            return ids;
        }

        internal override void RemoveChild(DBObject child)
        {
            entities.Remove(child as Entity);
            base.RemoveChild(child);
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return Entities.Select(e => e.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "BLOCK {0} {1} origin={2} entities={3}",
                Handle, Name, Format.Point(Origin.X, Origin.Y), Entities.Count());
        }
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);

        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;

        public bool IsHidden { get; set; }

        public bool IsOff { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "LAYER {0} {1} color={2} lineweight={3}{4}{5}",
                Handle, Name, Color, LineWeight, IsOff ? " off" : "", IsHidden ? " hidden" : "");
        }
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public double TextSize { get; set; }

        public double XScale { get; set; } = 1.0;

        public FontDescriptor Font { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "STYLE {0} {1} font={2} size={3} xscale={4}",
                Handle, Name, Font.TypeFace, Format.Number(TextSize), Format.Number(XScale));
        }
    }

    public sealed class DBDictionary : DBObject
    {
        private readonly Dictionary<string, DBObject> entries = new Dictionary<string, DBObject>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string entryName)
        {
            return entries.TryGetValue(entryName, out DBObject value) && !value.erased;
        }

        public ObjectId GetAt(string entryName)
        {
            if (!Contains(entryName))
            {
                throw new Exception("eKeyNotFound: " + entryName);
            }
            return entries[entryName].ObjectId;
        }

        /// <summary>Adds the object to the database under the key, replacing (erasing) an earlier entry.</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (newValue == null)
            {
                throw new ArgumentNullException(nameof(newValue));
            }
            RequireDatabase();
            if (entries.TryGetValue(searchKey, out DBObject old) && !ReferenceEquals(old, newValue))
            {
                entries.Remove(searchKey);
                old.erased = true;
            }
            if (newValue.database == null)
            {
                database.AddObject(newValue, this);
            }
            entries[searchKey] = newValue;
            return newValue.ObjectId;
        }

        internal override void RemoveChild(DBObject child)
        {
            foreach (string key in entries.Where(e => ReferenceEquals(e.Value, child)).Select(e => e.Key).ToList())
            {
                entries.Remove(key);
            }
            base.RemoveChild(child);
        }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }

        public object Value { get; }

        public override string ToString()
        {
            return "(" + TypeCode.ToString(CultureInfo.InvariantCulture) + "," + Convert.ToString(Value, CultureInfo.InvariantCulture) + ")";
        }
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> values = new List<TypedValue>();

        public void Add(TypedValue value)
        {
            values.Add(value);
        }

        public IEnumerator<TypedValue> GetEnumerator()
        {
            return values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public sealed class Xrecord : DBObject
    {
        private List<TypedValue> data = new List<TypedValue>();

        /// <summary>A copy of the stored values, in and out.</summary>
        public ResultBuffer Data
        {
            get
            {
                var buffer = new ResultBuffer();
                data.ForEach(buffer.Add);
                return buffer;
            }
            set
            {
                data = value == null ? new List<TypedValue>() : value.ToList();
            }
        }
    }

    /// <summary>A field keeps its code; evaluating it is the host's (not done here).</summary>
    public sealed class Field : DBObject
    {
        private readonly string code;

        public Field(string code)
        {
            this.code = code ?? "";
        }

        public string GetFieldCode()
        {
            return code;
        }

        public void Evaluate()
        {
        }
    }

    public sealed class TableStyle : DBObject
    {
        public double HorizontalCellMargin { get; set; }

        public double VerticalCellMargin { get; set; }

        /// <summary>Adds the style to the database's table style dictionary under the name.</summary>
        public ObjectId PostTableStyleToDatabase(Database database, string styleName)
        {
            var dictionary = (DBDictionary)database.TableStyleDictionaryId.Open(false);
            return dictionary.SetAt(styleName, this);
        }
    }

    public sealed class ObjectContextManager
    {
        private readonly ObjectContextCollection annotationScales = new ObjectContextCollection(new ObjectContext("1:1"));

        internal ObjectContextManager()
        {
        }

        /// <summary>The annotation scales ("ACDB_ANNOTATIONSCALES"); null for other names.</summary>
        public ObjectContextCollection GetContextCollection(string collectionName)
        {
            return string.Equals(collectionName, "ACDB_ANNOTATIONSCALES", StringComparison.OrdinalIgnoreCase) ? annotationScales : null;
        }
    }

    public sealed class ObjectContextCollection
    {
        internal ObjectContextCollection(ObjectContext current)
        {
            CurrentContext = current;
        }

        public ObjectContext CurrentContext { get; }
    }

    public sealed class ObjectContext
    {
        internal ObjectContext(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
