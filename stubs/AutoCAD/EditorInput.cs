// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.EditorInput): the command line is the console.
using System;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Cancel
    }

    public class PromptResult
    {
        public PromptStatus Status { get; internal set; }

        public string StringResult { get; internal set; }
    }

    public class Editor
    {
        // Reads one line of standard input; the end of input cancels.
        public PromptResult GetString(string message)
        {
            Console.Write(message);
            var line = Console.ReadLine();
            return new PromptResult { Status = line == null ? PromptStatus.Cancel : PromptStatus.OK, StringResult = line };
        }

        public void WriteMessage(string message) => Console.Write(message);
    }
}
