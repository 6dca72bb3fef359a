// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.ApplicationServices): drawings open in memory.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }

    public class DocumentCollection : IEnumerable
    {
        internal readonly List<Document> Documents = new List<Document>();

        public Document MdiActiveDocument { get; internal set; }

        // Opens a new empty drawing of that name and makes it active.
        public Document Add(string name)
        {
            var d = new Document(name);
            Documents.Add(d);
            MdiActiveDocument = d;
            return d;
        }

        public IEnumerator GetEnumerator() => Documents.GetEnumerator();
    }

    public class Document
    {
        internal Document(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Database Database { get; } = new Database();

        public Editor Editor { get; } = new Editor();

        /// <summary>
        /// The returned lock does nothing on disposal, so no document is actually locked here,
        /// whereas in AutoCAD it holds the document lock until disposal.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();

        public void CloseAndDiscard()
        {
            var documents = Application.DocumentManager.Documents;
            documents.Remove(this);
            Application.DocumentManager.MdiActiveDocument = documents.LastOrDefault();
        }
    }

    public class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
