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
    public struct ObjectId
    {
        private readonly DBObject target;

        internal ObjectId(DBObject target)
        {
            this.target = target;
        }

        public static ObjectId Null => default(ObjectId);

        public bool IsNull => target == null;

        /// <summary>A number unique to the object, as field codes use it (_ObjId).</summary>
        public IntPtr OldIdPtr => target.idPtr;

        internal DBObject Target => target;

        public DBObject GetObject(OpenMode mode)
        {
            return target?.Open(mode);
        }

        public static bool operator ==(ObjectId a, ObjectId b)
        {
            return ReferenceEquals(a.target, b.target);
        }

        public static bool operator !=(ObjectId a, ObjectId b)
        {
            return !ReferenceEquals(a.target, b.target);
        }

        public override bool Equals(object obj)
        {
            return obj is ObjectId other && this == other;
        }

        public override int GetHashCode()
        {
            return target.idPtr.GetHashCode();
        }
    }

    public sealed class ObjectIdCollection : IEnumerable<ObjectId>, IDisposable
    {
        private readonly List<ObjectId> ids = new List<ObjectId>();

        public int Count => ids.Count;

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

    /// <summary>Source id to destination id; no caller reads it, so the stand-in keeps none.</summary>
    public sealed class IdMapping : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public abstract class DBObject : IDisposable
    {
        private static long lastIdPtr = 0x7A000000;

        internal Database database;
        internal long handle;
        internal IntPtr idPtr;
        internal bool erased;
        private DBDictionary extensionDictionary;

        internal DBObject()
        {
        }

        public ObjectId ObjectId => new ObjectId(this);

        public ObjectId Id => ObjectId;

        public Handle Handle => new Handle(handle);

        public Database Database => database;

        public ObjectId ExtensionDictionary => extensionDictionary == null ? ObjectId.Null : extensionDictionary.ObjectId;

        public void CreateExtensionDictionary()
        {
            extensionDictionary = new DBDictionary();
            database.AddObject(extensionDictionary);
        }

        /// <summary>
        /// Set by GetObject(ForWrite) or UpgradeOpen; cleared by DowngradeOpen or when the outermost
        /// transaction that opened it ends.
        /// </summary>
        public bool IsWriteEnabled { get; internal set; }

        internal DBObject Open(OpenMode mode)
        {
            if (mode == OpenMode.ForWrite && !IsWriteEnabled)
            {
                IsWriteEnabled = true;
                database?.TransactionManager.Top?.TrackOpened(this);
            }
            return this;
        }

        public void UpgradeOpen()
        {
            Open(OpenMode.ForWrite);
        }

        public void DowngradeOpen()
        {
            IsWriteEnabled = false;
        }

        public void Erase(bool erasing)
        {
            erased = erasing;
        }

        /// <summary>The stand-in draws nothing, so annotation scales change nothing.</summary>
        public void AddContext(ObjectContext context)
        {
        }

        /// <summary>Nothing to free: the object stays in (or out of) its database as it is.</summary>
        public void Dispose()
        {
        }

        internal void Attach(Database db, long newHandle)
        {
            database = db;
            handle = newHandle;
            idPtr = new IntPtr(Interlocked.Add(ref lastIdPtr, 16));
        }

        /// <summary>Called once the object has its id, so it can add the objects it holds.</summary>
        internal virtual void OnAddedToDatabase()
        {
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

        /// <summary>Removes the transaction from the open ones; returns the one it was nested in.</summary>
        internal Transaction Close(Transaction transaction)
        {
            open.Remove(transaction);
            return Top;
        }
    }

    /// <summary>
    /// Keeps the objects added to the database (and those opened for write) while it is the
    /// innermost open transaction; an outermost Commit or an Abort closes the opened ones. Commit
    /// hands them to the enclosing transaction (so an outer abort still takes them back, as in the
    /// host); Abort, or Dispose without Commit, erases them.
    /// </summary>
    public sealed class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        private readonly List<DBObject> added = new List<DBObject>();
        private readonly List<DBObject> opened = new List<DBObject>();
        private bool ended;

        internal Transaction(TransactionManager manager)
        {
            this.manager = manager;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return id.Target?.Open(mode);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            return id.Target?.Open(mode);
        }

        /// <summary>Nothing to do: the object was taken on when it was added to the database.</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        public void Commit()
        {
            ended = true;
            Transaction parent = manager.Close(this);
            if (parent != null)
            {
                foreach (DBObject obj in added)
                {
                    parent.Track(obj);
                }
                opened.ForEach(parent.TrackOpened);
            }
            else
            {
                opened.ForEach(obj => obj.IsWriteEnabled = false);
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
            foreach (DBObject obj in added)
            {
                obj.erased = true;
            }
            opened.ForEach(obj => obj.IsWriteEnabled = false);
        }

        public void Dispose()
        {
            Abort();
        }

        internal void Track(DBObject obj)
        {
            added.Add(obj);
        }

        internal void TrackOpened(DBObject obj)
        {
            opened.Add(obj);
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
        /// Every database starts with the tables, model space, layer "0" and style "Standard" that
        /// any drawing has; ReadDwgFile adds a file's contents to them.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager();
            ObjectContextManager = new ObjectContextManager();

            blockTable = new BlockTable();
            AddObject(blockTable);
            layerTable = new LayerTable();
            AddObject(layerTable);
            textStyleTable = new TextStyleTable();
            AddObject(textStyleTable);
            tableStyleDictionary = new DBDictionary();
            AddObject(tableStyleDictionary);

            modelSpace = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            blockTable.Add(modelSpace);
            layerZero = new LayerTableRecord { Name = "0" };
            layerTable.Add(layerZero);
            standardStyle = new TextStyleTableRecord { Name = "Standard" };
            textStyleTable.Add(standardStyle);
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

        public void Dispose()
        {
        }

        /// <summary>Gives the object its handle and id, and hands it to the innermost open transaction.</summary>
        internal ObjectId AddObject(DBObject obj)
        {
            obj.Attach(this, ++lastHandle);
            objects.Add(obj.handle, obj);
            TransactionManager.Top?.Track(obj);
            obj.OnAddedToDatabase();
            return obj.ObjectId;
        }

        /// <summary>The object with the handle, or null when there is none.</summary>
        internal DBObject FindByHandle(long value)
        {
            return objects.TryGetValue(value, out DBObject obj) ? obj : null;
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
        /// Copies the block records named by ids (of the ids' own database) into the database of
        /// ownerId, with clones of their entities and the layers those use (their texts' style is
        /// "Standard", which every database has). Under Ignore a block of the same name already
        /// there is kept.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            Database destination = id.Target.database;
            foreach (ObjectId sourceId in identifiers)
            {
                destination.CloneBlock((BlockTableRecord)sourceId.Target);
            }
        }

        private void CloneBlock(BlockTableRecord source)
        {
            if (blockTable.Has(source.Name))
            {
                return;
            }
            var copy = new BlockTableRecord
            {
                Name = source.Name,
                Origin = source.Origin
            };
            blockTable.Add(copy);
            foreach (Entity entity in source.Entities)
            {
                var clone = (Entity)entity.Clone();
                clone.RemapIds(MapRecord);
                copy.AppendEntity(clone);
            }
        }

        /// <summary>The record here of the name of another database's layer (copied when missing) or text style.</summary>
        private ObjectId MapRecord(ObjectId sourceId)
        {
            if (sourceId.Target is TextStyleTableRecord style)
            {
                return textStyleTable[style.Name];
            }
            var layer = (LayerTableRecord)sourceId.Target;
            return layerTable.Has(layer.Name)
                ? layerTable[layer.Name]
                : layerTable.Add(new LayerTableRecord { Name = layer.Name, Color = layer.Color, LineWeight = layer.LineWeight });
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

        public ObjectId this[string key] => Find(key).ObjectId;

        internal SymbolTableRecord Find(string name)
        {
            return Records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal ObjectId AddRecord(SymbolTableRecord record)
        {
            ObjectId id = database.AddObject(record);
            records.Add(record);
            return id;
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

        public bool IsLayout => Name == ModelSpace;

        internal IEnumerable<Entity> Entities => entities.Where(e => !e.erased);

        public ObjectId AppendEntity(Entity entity)
        {
            ObjectId id = database.AddObject(entity);
            entities.Add(entity);
            return id;
        }

        /// <summary>The block references to this record anywhere in the database.</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var ids = new ObjectIdCollection();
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

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return Entities.Select(e => e.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);

        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;

        public bool IsHidden { get; set; }

        public bool IsOff { get; set; }
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public double TextSize { get; set; }

        public double XScale { get; set; } = 1.0;

        public FontDescriptor Font { get; set; }
    }

    public sealed class DBDictionary : DBObject
    {
        private readonly Dictionary<string, DBObject> entries = new Dictionary<string, DBObject>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string entryName)
        {
            return entries.ContainsKey(entryName);
        }

        public ObjectId GetAt(string entryName)
        {
            return entries[entryName].ObjectId;
        }

        /// <summary>Adds the object to the database under the key.</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            database.AddObject(newValue);
            entries[searchKey] = newValue;
            return newValue.ObjectId;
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
        public ResultBuffer Data { get; set; }
    }

    /// <summary>A field keeps its code; evaluating it is the host's (not done here).</summary>
    public sealed class Field : DBObject
    {
        private readonly string code;

        public Field(string code)
        {
            this.code = code;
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
            var dictionary = (DBDictionary)database.TableStyleDictionaryId.Target;
            return dictionary.SetAt(styleName, this);
        }
    }

    public sealed class ObjectContextManager
    {
        private readonly ObjectContextCollection annotationScales = new ObjectContextCollection(new ObjectContext());

        internal ObjectContextManager()
        {
        }

        /// <summary>The annotation scales ("ACDB_ANNOTATIONSCALES", the one collection asked for).</summary>
        public ObjectContextCollection GetContextCollection(string collectionName)
        {
            return annotationScales;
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
        internal ObjectContext()
        {
        }
    }
}
