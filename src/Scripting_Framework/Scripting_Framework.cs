/*
 * Runs a compiled script against the active drawing or against every open drawing. ExecuteScript
 * asks for a file path, compiles the file with the given compiler, prints the errors, then passes
 * each clause in turn to the processor for each document, holding a lock on that document
 * meanwhile. Subclasses implement ExecuteClauseOnDocument, collect output with AddMessage and
 * write it out with PopMessages.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Compiler_Functions;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Scripting_Framework
{
    public static class ScriptingFramework
    {
        /// <summary>
        /// Static, so the setting is shared by every script run; when false, every open drawing is
        /// processed in the document manager's order.
        /// </summary>
        public static bool ExecuteOnlyOnCurrentDocument = true;

        public static void ExecuteScript(ClauseCompiler compiler, ScriptingProcessor processor)
        {
            var dm = Application.DocumentManager;
            var ed = dm.MdiActiveDocument.Editor;
            var answer = ed.GetString("\nScript file: ");

            if (answer.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(answer.StringResult))
            {
                return;
            }

            var path = answer.StringResult.Trim();

            if (!File.Exists(path))
            {
                ed.WriteMessage(string.Format("\nNo script file at {0}", path));
                return;
            }

            var clauses = compiler.Compile(File.ReadAllText(path), out var errors);
            errors.ForEach(x => ed.WriteMessage("\n" + x));

            // An empty list means either no clause lines at all or, for a compiler that stops on
            // errors, any error; in both cases no document is locked or changed.
            if (clauses.Count == 0)
            {
                return;
            }

            var documents = ExecuteOnlyOnCurrentDocument ? new List<Document> { dm.MdiActiveDocument } : dm.Cast<Document>().ToList();

            foreach (var d in documents)
            {
                using (d.LockDocument())
                {
                    // Output goes to the editor taken from the active document before the loop,
                    // even while other drawings are processed.
                    ed.WriteMessage("\n" + d.Name);
                    // Every clause runs on one document before the next document starts.
                    clauses.ForEach(x => processor.ExecuteClause(d, x));
                }
            }
        }
    }

    public abstract class ScriptingProcessor
    {
        readonly List<string> messages = new List<string>();

        protected abstract void ExecuteClauseOnDocument(Document d, Clause clause);

        internal void ExecuteClause(Document d, Clause clause)
        {
            ExecuteClauseOnDocument(d, clause);
        }

        protected void AddMessage(string message)
        {
            messages.Add(message);
        }

        // Writes the kept messages to the active document's editor and forgets them.
        protected void PopMessages()
        {
            // Messages that are never popped stay queued and are written by a later call.
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            messages.ForEach(x => ed.WriteMessage("\n" + x));
            messages.Clear();
        }
    }
}
