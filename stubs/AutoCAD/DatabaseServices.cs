// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.DatabaseServices): a drawing's objects held in memory.
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite
    }

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId
    {
        readonly DBObject target;

        internal ObjectId(DBObject target)
        {
            this.target = target;
        }

        /// <summary>
        /// The open mode is ignored and the object is always writable, whereas AutoCAD rejects
        /// changes to an object opened for read.
        /// </summary>
        public DBObject GetObject(OpenMode mode) => target;
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        internal ObjectIdCollection(IEnumerable<ObjectId> ids) : base(ids)
        {
        }
    }

    public abstract class DBObject
    {
        static long lastHandle;

        public ObjectId ObjectId => new ObjectId(this);

        public Handle Handle { get; } = new Handle(++lastHandle);

        public bool IsErased { get; private set; }

        public void Erase() => IsErased = true;

        // The ids of the objects that are not erased, as AutoCAD's collections enumerate them.
        internal static IEnumerable<ObjectId> Ids(IEnumerable<DBObject> objects) => objects.Where(x => !x.IsErased).Select(x => x.ObjectId);
    }

    public class Database
    {
        internal Database()
        {
            var bt = new BlockTable();
            BlockTableId = bt.ObjectId;
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace, IsLayout = true });
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace, IsLayout = true });
        }

        public ObjectId BlockTableId { get; }

        public TransactionManager TransactionManager { get; } = new TransactionManager();
    }

    public class TransactionManager
    {
        public Transaction TopTransaction { get; private set; }

        public Transaction StartTransaction() => TopTransaction = new Transaction();
    }

    // Edits apply at once: every caller commits.
    public class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode);

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        public void Commit()
        {
        }

        /// <summary>
        /// Disposing without Commit keeps every edit here, whereas AutoCAD aborts a transaction
        /// that is disposed uncommitted.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        readonly List<SymbolTableRecord> records = new List<SymbolTableRecord>();

        public ObjectId this[string name] => Ids(records.Where(x => string.Compare(x.Name, name, true) == 0)).First();

        public ObjectId Add(SymbolTableRecord record)
        {
            records.Add(record);
            return record.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Ids(records).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable
    {
    }

    public class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        readonly List<Entity> entities = new List<Entity>();
        internal readonly List<BlockReference> References = new List<BlockReference>();

        public bool IsLayout { get; internal set; }

        public ObjectId AppendEntity(Entity entity)
        {
            entities.Add(entity);
            return entity.ObjectId;
        }

        /// <summary>
        /// Both arguments are ignored and only direct references are returned; in AutoCAD,
        /// directOnly false also gives references nested in other blocks.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) => new ObjectIdCollection(Ids(References));

        public IEnumerator<ObjectId> GetEnumerator() => Ids(entities).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Entity : DBObject
    {
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            ((BlockTableRecord)blockTableRecord.GetObject(OpenMode.ForWrite)).References.Add(this);
        }

        public AttributeCollection AttributeCollection { get; } = new AttributeCollection();
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        readonly List<AttributeReference> attributes = new List<AttributeReference>();

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            attributes.Add(attribute);
            return attribute.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => DBObject.Ids(attributes).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DBText : Entity
    {
        public string TextString { get; set; }
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; }
    }
}
