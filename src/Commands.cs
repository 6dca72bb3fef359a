/*
 * Registers the ATTSCRIPT command, which builds a clause compiler for five sentence forms
 * (replace, clear, keep, add, delete) and hands it, together with an AttributeScriptProcessor, to
 * the scripting framework. For each parsed clause, the processor picks a handler by the clause
 * name. It reads the arguments from fixed token positions and edits block attributes in the
 * document's database inside one transaction per clause. Messages gathered during a clause are
 * released through PopMessages when it finishes. The token indexes read in ExecuteClauseOnDocument
 * follow the order of the token rules in CompilerSettings, so the two must change together.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Block_Functions;
using Compiler_Functions;
using Scripting_Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Attribute_Script
{
    public class Commands
    {
        [CommandMethod("ATTSCRIPT")]
        public void CmdAttributeScript()
        {
            // A new compiler is built on each run of the command, so rule changes need no extra
            // state.
            var ce = CompilerSettings.SetupCompiler();

            var scriptingProcessor = new AttributeScriptProcessor();

            // Set before ExecuteScript so that this run picks up the flag.
            ScriptingFramework.ExecuteOnlyOnCurrentDocument = false;

            ScriptingFramework.ExecuteScript(ce, scriptingProcessor);
        }
    }

    static class CompilerSettings
    {
        /// <summary>
        /// Matches "add attribute &lt;name&gt;" with the keywords compared case-insensitively; the
        /// last rule has a null predicate and accepts any string, which the processor reads as
        /// Tokens[2].
        /// </summary>
        static ClauseRule GetRuleForAdd()
        {
            var rule = new ClauseRule("add");

            rule.AddTokenRule(new TokenRule(typeof(string), x => string.Compare(x, "add", true) == 0));
            rule.AddTokenRule(new TokenRule(typeof(string), x => string.Compare(x, "attribute", true) == 0));
            rule.AddTokenRule(new TokenRule(typeof(string), null));

            return rule;
        }

        static ClauseRule GetRuleForDelete()
        {
            var rule = new ClauseRule("delete");

            rule.AddTokenRule(new TokenRule(typeof(string), x => string.Compare(x, "delete", true) == 0));
            rule.AddTokenRule(new TokenRule(typeof(string), x => string.Compare(x, "attribute", true) == 0));
            rule.AddTokenRule(new TokenRule(typeof(string), null));

            return rule;
        }

        /// <summary>
        /// Matches "replace &lt;old&gt; with &lt;new&gt; for &lt;attribute&gt;"; the free strings
        /// at positions 1, 3 and 5 become the pattern, the replacement and the attribute name, e.g.
        /// "replace -0 with _ for TAG".
        /// </summary>
        static ClauseRule GetRuleForReplace()
        {
            var rule = new ClauseRule("replace");

            rule.AddTokenRule(new TokenRule(typeof(string), x => string.Compare(x, "replace", true) == 0));
            rule.AddTokenRule(new TokenRule(typeof(string), null));
            rule.AddTokenRule(new TokenRule(typeof(string), x => string.Compare(x, "with", true) == 0));
            rule.AddTokenRule(new TokenRule(typeof(string), null));
            rule.AddTokenRule(new TokenRule(typeof(string), x => string.Compare(x, "for", true) == 0));
            rule.AddTokenRule(new TokenRule(typeof(string), null));

            return rule;
        }

        static ClauseRule GetRuleForClear()
        {
            var rule = new ClauseRule("clear");

            rule.AddTokenRule(new TokenRule(typeof(string), x => string.Compare(x, "clear", true) == 0));
            rule.AddTokenRule(new TokenRule(typeof(string), x => string.Compare(x, "attribute", true) == 0));
            rule.AddTokenRule(new TokenRule(typeof(string), null));

            return rule;
        }

        static ClauseRule GetRuleForKeep()
        {
            var rule = new ClauseRule("keep");

            rule.AddTokenRule(new TokenRule(typeof(string), x => string.Compare(x, "keep", true) == 0));
            // Either direction word is accepted in any letter case; KeepAttribute treats anything
            // other than "left" as right.
            rule.AddTokenRule(new TokenRule(typeof(string), x => string.Compare(x, "left", true) == 0 || string.Compare(x, "right", true) == 0));
            // An int-typed token, yet the processor receives it as a string and converts it with
            // int.Parse.
            rule.AddTokenRule(new TokenRule(typeof(int), null));
            rule.AddTokenRule(new TokenRule(typeof(string), x => string.Compare(x, "for", true) == 0));
            rule.AddTokenRule(new TokenRule(typeof(string), null));
            
            return rule;
        }

        static public ClauseCompiler SetupCompiler()
        {
            var cc = new ClauseCompiler(true);

            cc.AddClauseRule(GetRuleForReplace());
            cc.AddClauseRule(GetRuleForClear());
            cc.AddClauseRule(GetRuleForKeep());
            cc.AddClauseRule(GetRuleForAdd());
            cc.AddClauseRule(GetRuleForDelete());

            return cc;
        }
    }

    public class AttributeScriptProcessor : ScriptingProcessor
    {
        /// <summary>
        /// Clause names are compared case-insensitively; a name that matches no branch edits
        /// nothing, but pending messages are still popped.
        /// </summary>
        protected override void ExecuteClauseOnDocument(Document d, Clause clause)
        {
            if(string.Compare(clause.Name, "replace", true) == 0)
            {
                var oldString = clause.Tokens[1];
                var newString = clause.Tokens[3];
                var attribute = clause.Tokens[5];

                ReplaceStringInAttribute(d.Database, oldString, newString, attribute);
            }
            else if (string.Compare(clause.Name, "clear", true) == 0)
            {
                var attribute = clause.Tokens[2];

                ClearAttribute(d.Database, attribute);
            }
            else if(string.Compare(clause.Name, "keep", true) == 0)
            {
                var direction = clause.Tokens[1];
                // For "keep right 4 for TAG", Tokens[2] is "4", so digits is 4 and the attribute
                // is Tokens[4], "TAG".
                var digits = int.Parse(clause.Tokens[2]);
                var attribute = clause.Tokens[4];

                KeepAttribute(d.Database, attribute, digits, direction);
            }
            else if (string.Compare(clause.Name, "add", true) == 0)
            {
                var attribute = clause.Tokens[2];

                AddAttribute(d.Database, attribute);
            }
            else if (string.Compare(clause.Name, "delete", true) == 0)
            {
                var attribute = clause.Tokens[2];

                DeleteAttribute(d.Database, attribute);
            }

            this.PopMessages();
        }

        private void KeepAttribute(Database db, string attribute, int digits, string direction)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The attribute argument is used as a case-insensitive regular expression, so
                // characters such as "." or "(" in a tag name take on their regex meaning.
                var regex = new Regex(attribute, RegexOptions.IgnoreCase);

                var results = new List<string>();

                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                var msbtr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                // Only entities in model space are visited; paper-space layouts are left
                // untouched.
                foreach (var id in msbtr)
                {
                    // The try sits inside the loop, so a failing entity is reported and the
                    // remaining entities are still processed.
                    try
                    {
                        if (direction.Equals("left", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Example: value "ABCDE" with digits 3 becomes "ABC"; values of 3
                            // characters or fewer are left as they are.
                            results = Attribute_Handler.SetAttribute(id, regex, x => x.Length > digits ? x.Substring(0, digits) : x);
                        }
                        else
                        {
                            results = Attribute_Handler.SetAttribute(id, regex, x =>
                            {
                                // Example: value "ABCDE" with digits 3 gives Substring(2, 3),
                                // which is "CDE"; Count() over the characters equals Length.
                                if (x.Count() > digits)
                                {
                                    return x.Substring(x.Count() - digits, digits);
                                }
                                else
                                {
                                    return x;
                                }
                            });
                        }

                        results.ForEach(x => AddMessage(x));
                    }
                    catch (System.Exception ex)
                    {
                        // The block reference handle is added so that the error message points to
                        // the entity that failed.
                        Block_Handler.TryGetBlockRefHandle(id, out string handle);

                        AddMessage(ex.Message + string.Format(" , handle : {0}", handle));
                    }
                }

                // Committing after the loop keeps the edits to every entity that did not throw.
                tr.Commit();
            }
        }

        private void ClearAttribute(Database db, string attribute)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Unlike KeepAttribute, one try wraps the whole loop, so the first exception stops
                // the remaining entities while the finally still commits the edits already made.
                try
                {
                    var regex = new Regex(attribute, RegexOptions.IgnoreCase);

                    var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                    var msbtr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                    foreach (var id in msbtr)
                    {
                        // Matching attributes are set to the empty string; each string returned by
                        // the handler becomes a message.
                        var results = Attribute_Handler.SetAttribute(id, regex, "");
                        results.ForEach(e => {
                            AddMessage(e);
                        });
                    }
                }
                catch (System.Exception ex)
                {
                    AddMessage(ex.Message);
                }
                finally
                {
                    tr.Commit();
                }
            }
        }

        private void ReplaceStringInAttribute(Database db, string oldString, string newString, string attribute)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                    var msbtr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                    foreach (var id in msbtr)
                    {
                        // Entities that do not carry the attribute are skipped.
                        var found = Attribute_Handler.TryGetAttribute(id, attribute, out var attVal);

                        if (!found)
                        {
                            continue;
                        }

                        // oldString is a case-sensitive regex pattern here, unlike the ignore-case
                        // matching in clear and keep; e.g. value "A-01" with old "-0" and new "_"
                        // gives "A_1".
                        var newText = Regex.Replace(attVal, oldString, newString);

                        // Unchanged values are not written back and produce no message.
                        if (newText.Equals(attVal))
                        {
                            continue;
                        }

                        Attribute_Handler.SetAttribute(id, attribute, newText);

                        // One message is added for each entity whose value changed.
                        AddMessage(string.Format("replace '{0}' with '{1}' for attribute '{2}'", oldString, newString, attribute));
                    }
                }
                catch (System.Exception ex)
                {
                    AddMessage(ex.Message);
                }
                finally
                {
                    tr.Commit();
                }
            }
        }

        private void AddAttribute(Database db, string attribute)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                    // Walks every record in the block table, including the layout blocks, rather
                    // than the model-space entities that the other commands visit.
                    foreach (var blockId in bt)
                    {
                        // The new attribute is added with the default value "0".
                        Attribute_Handler.AddAttributeFromBlockDefinition(db, blockId, attribute, "0");
                    }
                }
                catch (System.Exception ex)
                {
                    AddMessage(ex.Message);
                }
                finally
                {
                    // Commits in finally, so definitions already changed before an exception are
                    // kept.
                    tr.Commit();
                }
            }
        }

        private void DeleteAttribute(Database db, string attribute)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                    foreach (var blockId in bt)
                    {
                        // The attribute is removed from each block definition; an exception stops
                        // the loop, but the earlier deletions are still committed.
                        Attribute_Handler.DeleteAttributeFromBlockDefinition(db, blockId, attribute);
                    }
                }
                catch (System.Exception ex)
                {
                    AddMessage(ex.Message);
                }
                finally
                {
                    tr.Commit();
                }
            }
        }
    }
}
