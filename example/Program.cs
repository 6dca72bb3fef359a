// Plays AutoCAD's part: opens two drawings and runs the plug-in's commands typed on standard input.
using Attribute_Script;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Linq;
using System.Reflection;

namespace Example
{
    public static class Host
    {
        // A drawing with a block TITLE (attributes DWG_NO and REV) and, in model space, a reference
        // of it for each pair of values.
        public static Document OpenDrawing(string name, params (string DwgNo, string Rev)[] references)
        {
            // Adding a drawing makes it the active one, so after Main's two calls Drawing2.dwg is
            // the active document.
            var d = Application.DocumentManager.Add(name);
            var bt = (BlockTable)d.Database.BlockTableId.GetObject(OpenMode.ForWrite);
            var title = new BlockTableRecord { Name = "TITLE" };
            bt.Add(title);
            // The definitions only give the block's tags; nothing copies them to references, so
            // each reference gets its own two attributes below.
            title.AppendEntity(new AttributeDefinition { Tag = "DWG_NO" });
            title.AppendEntity(new AttributeDefinition { Tag = "REV" });
            var ms = (BlockTableRecord)bt[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForWrite);

            foreach (var (dwgNo, rev) in references)
            {
                // Constructing the reference records it in TITLE's reference list, which
                // GetBlockReferenceIds later returns.
                var br = new BlockReference(new Point3d(), title.ObjectId);
                ms.AppendEntity(br);
                br.AttributeCollection.AppendAttribute(new AttributeReference { Tag = "DWG_NO", TextString = dwgNo });
                br.AttributeCollection.AppendAttribute(new AttributeReference { Tag = "REV", TextString = rev });
            }

            return d;
        }

        // Each block of the drawing with its attribute definitions' tags and its references' attributes.
        public static string Describe(Document d)
        {
            // Recursive: a block reference lists its attributes by calling Text on each, and the
            // Trim drops the leading space, giving for example "[DWG_NO=A-101 REV=1]"; any other
            // kind of entity gives nothing.
            string Text(ObjectId id) => id.GetObject(OpenMode.ForRead) switch
            {
                AttributeDefinition x => " " + x.Tag,
                AttributeReference x => " " + x.Tag + "=" + x.TextString,
                BlockReference x => " [" + string.Concat(x.AttributeCollection.Select(Text)).Trim() + "]",
                _ => ""
            };

            var text = d.Name + "\n";

            // Blocks come in the order they were added, model space and paper space first, then
            // TITLE, and erased objects are left out, so a deleted attribute simply disappears
            // from the text.
            foreach (var id in (BlockTable)d.Database.BlockTableId.GetObject(OpenMode.ForRead))
            {
                var btr = (BlockTableRecord)id.GetObject(OpenMode.ForRead);
                text += "  " + btr.Name + ":" + string.Concat(btr.Select(Text)) + "\n";
            }

            return text;
        }

        public static void Main()
        {
            OpenDrawing("Drawing1.dwg", ("A-101", "1"), ("B202", "2"));
            OpenDrawing("Drawing2.dwg", ("C-303", "3"), ("D4", "4"));
            string line;

            while ((line = Console.ReadLine()) != null)
            {
                // Matches the trimmed input, ignoring case, against the global name of each
                // command method in the assembly that holds Commands; methods with no such
                // attribute give a null name and never match, and the first match wins.
                var command = typeof(Commands).Assembly.GetTypes().SelectMany(x => x.GetMethods()).FirstOrDefault(x => string.Compare(x.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName, line.Trim(), true) == 0);

                if (command == null)
                {
                    Console.WriteLine("Unknown command");
                    continue;
                }

                try
                {
                    // The command runs on a fresh instance of its class, and its own prompts, such
                    // as the script path, read the next lines of standard input.
                    command.Invoke(Activator.CreateInstance(command.DeclaringType), null);
                }
                catch (TargetInvocationException ex)
                {
                    // An exception thrown inside the command arrives wrapped; only its message is
                    // printed and the loop goes on to the next command.
                    Console.Write("\n" + ex.InnerException.Message);
                }

                Console.WriteLine();

                // After every command, every open drawing is printed so that the effect can be
                // seen.
                foreach (Document d in Application.DocumentManager)
                {
                    Console.Write(Describe(d));
                }
            }
        }
    }
}
