/*
 * Tests Commands.CmdAttributeScript end to end on in-memory drawings built by Host. xUnit creates
 * a new instance for each test, so the fields open Drawing1.dwg with two TITLE references and
 * create an empty temporary script file beforehand. Dispose closes every open drawing and deletes
 * the file, leaving the shared document manager empty for the next test. Run writes the script,
 * answers the path prompt through standard input and captures standard output.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Example;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Attribute_Script.Tests
{
    // Each test runs ATTSCRIPT as AutoCAD would, on drawings that the example host opens.
    public class CommandsTests : IDisposable
    {
        readonly Document drawing = Host.OpenDrawing("Drawing1.dwg", ("A-101", "1"), ("B20", "2"));
        readonly string script = Path.GetTempFileName();

        public void Dispose()
        {
            Application.DocumentManager.Cast<Document>().ToList().ForEach(x => x.CloseAndDiscard());
            File.Delete(script);
        }

        // Answers the prompt with the path and returns what the command wrote.
        string Run(string text, string path = null)
        {
            File.WriteAllText(script, text);
            var output = new StringWriter();
            // Only the path prompt gets an answer; any further read of standard input gets the end
            // of input.
            Console.SetIn(new StringReader((path ?? script) + "\n"));
            Console.SetOut(output);
            new Commands().CmdAttributeScript();

            return output.ToString();
        }

        [Fact]
        public void ClearEmptiesTheTagInEveryOpenDrawing()
        {
            // Opening this drawing makes it the active one, so the assertion on Drawing1 checks a
            // drawing that is not active.
            var second = Host.OpenDrawing("Drawing2.dwg", ("C-3", "3"));
            Run("clear attribute REV");
            Assert.Contains("[DWG_NO=A-101 REV=] [DWG_NO=B20 REV=]", Host.Describe(drawing));
            Assert.Contains("[DWG_NO=C-3 REV=]", Host.Describe(second));
        }

        [Fact]
        public void ALineThatMatchesNoClauseStopsTheWholeScript()
        {
            var before = Host.Describe(drawing);
            Assert.Contains("line 2: keep left x for REV matches no clause", Run("clear attribute REV\nkeep left x for REV"));
            Assert.Equal(before, Host.Describe(drawing));
        }

        [Fact]
        public void APathWithNoFileChangesNothing()
        {
            var before = Host.Describe(drawing);
            Assert.Contains("missing.txt", Run("clear attribute REV", "missing.txt"));
            Assert.Equal(before, Host.Describe(drawing));
        }

        [Fact]
        public void ReplaceChangesTheTagOnlyWhereThePatternIs()
        {
            var output = Run("replace \"-\" with \"\" for DWG_NO");
            Assert.Contains("[DWG_NO=A101 REV=1] [DWG_NO=B20 REV=2]", Host.Describe(drawing));
            // Only A-101 contains "-"; B20 keeps its value, and exactly one output line may start
            // with "replace".
            Assert.Single(output.Split('\n'), x => x.StartsWith("replace"));
        }

        [Theory]
        [InlineData("left", "A-1")]
        [InlineData("right", "101")]
        public void KeepCutsOnlyLongerValues(string direction, string kept)
        {
            // Keeping three characters of "A-101" gives "A-1" from the left and "101" from the
            // right; "B20" is already three long and stays as it is.
            Run("keep " + direction + " 3 for DWG_NO");
            Assert.Contains("[DWG_NO=" + kept + " REV=1] [DWG_NO=B20 REV=2]", Host.Describe(drawing));
        }

        [Fact]
        public void AddGivesTheBlockAndItsReferencesTheTagOnce()
        {
            Run("add attribute CHECKED\nadd attribute CHECKED");
            // The second add finds the definition already there and changes nothing, so CHECKED
            // appears once in TITLE and once on each reference, and the two layouts get no
            // definition.
            Assert.Equal("Drawing1.dwg\n  *Model_Space: [DWG_NO=A-101 REV=1 CHECKED=0] [DWG_NO=B20 REV=2 CHECKED=0]\n  *Paper_Space:\n  TITLE: DWG_NO REV CHECKED\n", Host.Describe(drawing));
        }

        [Fact]
        public void DeleteErasesTheTagFromTheBlockAndItsReferences()
        {
            Run("delete attribute REV");
            // The erased definition and attributes drop out of the description, while DWG_NO
            // remains.
            Assert.Equal("Drawing1.dwg\n  *Model_Space: [DWG_NO=A-101] [DWG_NO=B20]\n  *Paper_Space:\n  TITLE: DWG_NO\n", Host.Describe(drawing));
        }
    }
}
