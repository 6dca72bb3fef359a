/*
 * Reads and edits block attributes by ObjectId, comparing tags without regard to case.
 * GetAttributes turns an entity id into its reference's attribute objects, or none for any other
 * entity, and the read and SetAttribute methods all go through it. The string and fixed-value
 * SetAttribute overloads narrow down to the one that takes a change function. The two definition
 * methods change the block record and every reference of it, and adding a definition needs the
 * database to have a top transaction, with which the new objects are registered.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Block_Functions
{
    public static class Attribute_Handler
    {
        // None for an entity that is not a block reference.
        static IEnumerable<AttributeReference> GetAttributes(ObjectId id, OpenMode mode)
        {
            // The entity is opened for read only to test its type; each attribute is then opened
            // in the caller's mode, and lazily, as the sequence is enumerated.
            var br = id.GetObject(OpenMode.ForRead) as BlockReference;

            return br == null ? new AttributeReference[0] : br.AttributeCollection.Cast<ObjectId>().Select(x => (AttributeReference)x.GetObject(mode));
        }

        static AttributeDefinition GetAttributeDefinition(BlockTableRecord btr, string tag)
        {
            // Every entity of the block is opened for write even though this only searches; null
            // when no definition has the tag.
            return btr.Cast<ObjectId>().Select(x => x.GetObject(OpenMode.ForWrite) as AttributeDefinition).FirstOrDefault(x => x != null && string.Compare(x.Tag, tag, true) == 0);
        }

        public static bool TryGetAttribute(ObjectId id, string tag, out string value)
        {
            // If several attributes share the tag, the first in collection order wins.
            var attribute = GetAttributes(id, OpenMode.ForRead).FirstOrDefault(x => string.Compare(x.Tag, tag, true) == 0);
            value = attribute?.TextString;

            return attribute != null;
        }

        public static List<string> SetAttribute(ObjectId id, string tag, string value)
        {
            // Escaping makes the tag literal and the anchors demand the whole tag, so "REV"
            // becomes ^REV$ and does not match "REVISION".
            return SetAttribute(id, new Regex("^" + Regex.Escape(tag) + "$", RegexOptions.IgnoreCase), value);
        }

        public static List<string> SetAttribute(ObjectId id, Regex tag, string value)
        {
            return SetAttribute(id, tag, x => value);
        }

        // Changes every attribute whose tag the regex matches; a message for each changed value.
        public static List<string> SetAttribute(ObjectId id, Regex tag, Func<string, string> change)
        {
            var results = new List<string>();
            // The handle only labels the messages; for an entity that is not a block reference it
            // stays null, no attributes are found and the list comes back empty.
            Block_Handler.TryGetBlockRefHandle(id, out string handle);

            foreach (var attribute in GetAttributes(id, OpenMode.ForWrite).Where(x => tag.IsMatch(x.Tag)))
            {
                var oldValue = attribute.TextString;
                attribute.TextString = change(oldValue);

                // Compared after writing, so a change that gives the same value is not reported:
                // replacing "-" in "B20" still yields "B20" and adds no message.
                if (attribute.TextString != oldValue)
                {
                    results.Add(string.Format("{0} : '{1}' to '{2}' , handle : {3}", attribute.Tag, oldValue, attribute.TextString, handle));
                }
            }

            return results;
        }

        // A block definition without the tag gets its definition, and each reference the attribute.
        public static void AddAttributeFromBlockDefinition(Database db, ObjectId blockId, string tag, string value)
        {
            var btr = (BlockTableRecord)blockId.GetObject(OpenMode.ForWrite);

            // Model and paper space are layouts and are skipped, and so is a block that already
            // defines the tag, so adding the same tag twice adds it once.
            if (btr.IsLayout || GetAttributeDefinition(btr, tag) != null)
            {
                return;
            }

            // The new objects are registered with the current top transaction, so the caller must
            // have started one.
            var tr = db.TransactionManager.TopTransaction;
            var definition = new AttributeDefinition { Tag = tag, TextString = value };
            btr.AppendEntity(definition);
            tr.AddNewlyCreatedDBObject(definition, true);

            // Each reference gets its own attribute carrying the same initial value as the
            // definition.
            foreach (var id in btr.GetBlockReferenceIds(true, false))
            {
                var attribute = new AttributeReference { Tag = tag, TextString = value };
                ((BlockReference)id.GetObject(OpenMode.ForWrite)).AttributeCollection.AppendAttribute(attribute);
                tr.AddNewlyCreatedDBObject(attribute, true);
            }
        }

        public static void DeleteAttributeFromBlockDefinition(Database db, ObjectId blockId, string tag)
        {
            var btr = (BlockTableRecord)blockId.GetObject(OpenMode.ForWrite);
            // With no such definition nothing is erased here, but the references are still cleared
            // of the tag below.
            GetAttributeDefinition(btr, tag)?.Erase();

            foreach (var id in btr.GetBlockReferenceIds(true, false))
            {
                // Every attribute with the tag is erased, not only the first.
                GetAttributes(id, OpenMode.ForWrite).Where(x => string.Compare(x.Tag, tag, true) == 0).ToList().ForEach(x => x.Erase());
            }
        }
    }

    public static class Block_Handler
    {
        public static bool TryGetBlockRefHandle(ObjectId id, out string handle)
        {
            var br = id.GetObject(OpenMode.ForRead) as BlockReference;
            handle = br?.Handle.ToString();

            return br != null;
        }
    }
}
