// Stand-in for the CAD host's API, written for this project: a document on a typed command line,
// and the application's active document and system variables.
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    // Made by the host, or a test, on the user's typed replies and the command line's output.
    public class Document
    {
        public Document(TextReader input, TextWriter output)
        {
            Database = new Database();
            Editor = new Editor(input, output, Database);
        }

        public Database Database { get; }

        public Editor Editor { get; }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        static readonly Dictionary<string, object> variables = new() { ["CMDECHO"] = 1 };

        public static DocumentCollection DocumentManager { get; } = new();

        public static void SetSystemVariable(string name, object value) => variables[name] = value;

        public static object GetSystemVariable(string name) => variables[name];
    }
}
